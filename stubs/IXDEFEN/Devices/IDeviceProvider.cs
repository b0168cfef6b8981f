/*
 * Stand-in for the maker's device library (IXDEFEN.Devices), which no package registry serves; a
 * plain interface, not the maker's. A provider lists the devices it found once started; before that
 * the list is empty.
 */
using System.Collections.Generic;

namespace IXDEFEN.Devices
{
	public interface IDeviceProvider
	{
		IReadOnlyList<Device> Devices { get; }
	}
}
