/*
 * Stand-in for the maker's device library (IXDEFEN.Devices.Storage), which no package registry
 * serves; plain interfaces, not the maker's. Only the members TSRRecordHelper reads: a storage
 * provider's disks, each with its number, size in bytes, device path and related volumes. Nothing
 * is read from a volume, so IVolume has no members.
 */
using System.Collections.Generic;

namespace IXDEFEN.Devices.Storage
{
	public interface IStorageProvider
	{
		IReadOnlyList<IDisk> Disks { get; }
	}

	public interface IDisk
	{
		int DeviceNumber { get; }

		long Size { get; }

		IDeviceInterface DeviceInterface { get; }

		IEnumerable<IVolume> RelatedVolumes { get; }
	}

	public interface IDeviceInterface
	{
		string FilePath { get; }
	}

	public interface IVolume
	{
	}
}
