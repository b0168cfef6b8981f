/*
 * Stand-in for the maker's device library (IXDEFEN.Devices), which no package registry serves; a
 * plain model, not the maker's. A block device or one of its partitions: its name, its path and its
 * size in bytes. A partition has no partitions of its own.
 */
using System.Collections.Generic;

namespace IXDEFEN.Devices
{
	public class Device
	{
		public Device(string name, string path, long size, IList<Device> partitions)
		{
			Name = name;
			Path = path;
			Size = size;
			Partitions = new List<Device>(partitions ?? new Device[0]).AsReadOnly();
		}

		public string Name { get; }

		public string Path { get; }

		public long Size { get; }

		public IReadOnlyList<Device> Partitions { get; }
	}
}
