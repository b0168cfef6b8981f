/*
 * Stand-in for the maker's device library (IXDEFEN.Devices.Storage), which no package registry
 * serves; a plain provider, not the maker's. Presents a device provider's devices as disks, in the
 * same order: a disk's DeviceNumber is its index, its FilePath the device path and its related
 * volumes its partitions. Start starts the inner provider first.
 */
using System.Collections.Generic;
using System.Linq;
using IXDEFEN.Core;

namespace IXDEFEN.Devices.Storage
{
	public class StorageProvider : IStorageProvider, IStartable
	{
		readonly IDeviceProvider _deviceProvider;
		IReadOnlyList<IDisk> _disks = new IDisk[0];

		public StorageProvider(IDeviceProvider deviceProvider)
		{
			_deviceProvider = deviceProvider;
		}

		public IReadOnlyList<IDisk> Disks
		{
			get { return _disks; }
		}

		public void Start()
		{
			(_deviceProvider as IStartable)?.Start();
			_disks = _deviceProvider.Devices.Select((device, index) => (IDisk)new Disk(index, device)).ToList().AsReadOnly();
		}

		class Disk : IDisk, IDeviceInterface
		{
			readonly Device _device;

			public Disk(int deviceNumber, Device device)
			{
				DeviceNumber = deviceNumber;
				_device = device;
				RelatedVolumes = device.Partitions.Select(partition => (IVolume)new Volume()).ToList().AsReadOnly();
			}

			public int DeviceNumber { get; }

			public long Size
			{
				get { return _device.Size; }
			}

			public IDeviceInterface DeviceInterface
			{
				get { return this; }
			}

			public string FilePath
			{
				get { return _device.Path; }
			}

			public IEnumerable<IVolume> RelatedVolumes { get; }
		}

		class Volume : IVolume
		{
		}
	}
}
