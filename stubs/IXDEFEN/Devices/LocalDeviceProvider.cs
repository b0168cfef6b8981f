/*
 * Stand-in for the maker's device library (IXDEFEN.Devices), which no package registry serves; a
 * plain provider, not the maker's. Start lists this machine's block devices from /sys/block, in
 * name order: each as /dev/<name> with its size (the size file counts 512-byte sectors) and its
 * partitions, the subfolders holding a partition file. Where /sys/block does not exist, as on
 * Windows, there are no devices. Starting again lists the devices afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXDEFEN.Core;

namespace IXDEFEN.Devices
{
	public class LocalDeviceProvider : IDeviceProvider, IStartable
	{
		const string SysBlock = "/sys/block";

		IReadOnlyList<Device> _devices = new Device[0];

		public IReadOnlyList<Device> Devices
		{
			get { return _devices; }
		}

		public void Start()
		{
			var devices = new List<Device>();
			if (Directory.Exists(SysBlock))
			{
				foreach (string folder in Directory.GetFileSystemEntries(SysBlock).OrderBy(f => f, StringComparer.Ordinal))
				{
					var partitions = Directory.GetDirectories(folder)
						.Where(sub => File.Exists(Path.Combine(sub, "partition")))
						.OrderBy(sub => sub, StringComparer.Ordinal)
						.Select(sub => ReadDevice(sub, null))
						.ToList();
					devices.Add(ReadDevice(folder, partitions));
				}
			}
			_devices = devices.AsReadOnly();
		}

		static Device ReadDevice(string folder, IList<Device> partitions)
		{
			// Names such as cciss!c0d0 stand for /dev/cciss/c0d0.
			string name = Path.GetFileName(folder);
			return new Device(name, "/dev/" + name.Replace('!', '/'), ReadSectors(folder) * 512, partitions);
		}

		static long ReadSectors(string folder)
		{
			try
			{
				return long.TryParse(File.ReadAllText(Path.Combine(folder, "size")).Trim(), out long sectors) ? sectors : 0;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return 0;
			}
		}
	}
}
