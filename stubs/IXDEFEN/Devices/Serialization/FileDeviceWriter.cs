/*
 * Stand-in for the maker's device library (IXDEFEN.Devices.Serialization), which no package
 * registry serves; a plain writer, not the maker's format. Writes a started provider's devices to
 * an XML file: a Devices root with one Device element per device (Name, Path and Size in bytes as
 * attributes) holding one Partition element per partition, described the same way.
 */
using System.Linq;
using System.Xml.Linq;

namespace IXDEFEN.Devices.Serialization
{
	public static class FileDeviceWriter
	{
		public static void Write(IDeviceProvider provider, string path)
		{
			var root = new XElement("Devices",
				provider.Devices.Select(device => new XElement("Device",
					Describe(device),
					device.Partitions.Select(partition => new XElement("Partition", Describe(partition))))));
			new XDocument(root).Save(path);
		}

		static XAttribute[] Describe(Device device)
		{
			return new[]
			{
				new XAttribute("Name", device.Name),
				new XAttribute("Path", device.Path),
				new XAttribute("Size", device.Size)
			};
		}
	}
}
