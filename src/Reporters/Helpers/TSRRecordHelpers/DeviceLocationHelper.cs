/*
 * Looks up how a physical disk is connected (for example IDE, SCSI or USB) through WMI: the
 * InterfaceType of the Win32_DiskDrive whose Index equals the disk's device number.
 */
using System.Globalization;
using System.Management;

namespace Diagnostics.Reporters.Helpers.TSRRecordHelpers
{
	internal static class DeviceLocationHelper
	{
		/// <summary>
		/// Returns "" when no drive has that index or its InterfaceType is empty.
		/// </summary>
		internal static string GetConnectionTypeForDisk(int deviceNumber)
		{
			// WQL takes no parameters, so the number is written into the text; an int, formatted
			// invariantly, cannot carry anything but digits and a sign.
			string query = "SELECT InterfaceType FROM Win32_DiskDrive WHERE Index = " + deviceNumber.ToString(CultureInfo.InvariantCulture);
			using (var searcher = new ManagementObjectSearcher(query))
			{
				using (var drives = searcher.Get())
				{
					foreach (ManagementBaseObject drive in drives)
					{
						return drive["InterfaceType"]?.ToString() ?? "";
					}
				}
			}
			return "";
		}
	}
}
