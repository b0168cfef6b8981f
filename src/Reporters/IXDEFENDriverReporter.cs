/*
 * For a fixed set of driver files, reports each file's version from the system drivers folder and
 * whether the driver's device can be opened, one table row per driver. Drivers whose file exists
 * also get a summary-table row that joins the version and the started state. The dictionary maps
 * each file name to its description and device path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXDEFEN.NativeIO;
using Diagnostics.Models;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN Drivers")]
    internal class IXDEFENDriverReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            OutputMacDriveDriverStatus(context);

        }

        private void OutputMacDriveDriverStatus(ReporterContext context)
        {
            var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            
            // Each value array holds the description at index 0 and the device path at index 1,
            // which are read in that order below.
            var files = new Dictionary<string, string[]>
            {
                {"MDHFS.SYS",new[] { "File system driver (HFS+)", @"\\.\MacDrive" } },
                {"MDDISK.SYS", new [] { "Disk filter", @"\\.\MacDriveDiskFilter" } },
                {"MDMOUNT.SYS", new [] { "Mount filter", @"\\.\MacDriveMountFilter" } },
                {"MDPMGRNT.SYS", new[] { "Partition driver (classic)", @"\\.\MacDrivePartitionDriver" } },
                {"MDRAID.SYS", new[] { "RAID driver (classic)", @"\\.\MacDriveRAIDBusDriver" } },
                { "SOFTRAID.SYS", new [] { "SoftRAID driver", @"\\.\SoftRAID" } }
            };
            
            var driverTableModels = new List<DriverTableModel>();

            foreach (var kvp in files)
            {
                var filePath = Path.Combine(systemFolder, "drivers", kvp.Key);

                // GetFileVersion returns null only for a missing file, which gives "Not found"; an
                // existing file without version information gives an empty string instead.
                var version = GetFileVersion(filePath) ?? "Not found";
                driverTableModels.Add(new DriverTableModel(kvp.Key, kvp.Value[0], version, IsDriverRunning(kvp.Value[1])));

                if (File.Exists(filePath))
                {
                    // The summary row reuses the model added just above, at the last index, so its
                    // Started value is not computed a second time; a null Started becomes "",
                    // which leaves "Version: x, " in the cell.
                    context.SummaryTable.AddRow(kvp.Key, string.Join(", ", new[] { "Version: " + version, driverTableModels[driverTableModels.Count-1].Started ?? "" }));
                }
            }

            context.CreateEntityTableBuilder(driverTableModels).Build();
        }

        /// <summary>
        /// A driver counts as running when its device opens for read and write; the handle is
        /// disposed at once, and a null return counts as not running.
        /// </summary>
        private static bool IsDriverRunning(string driverDeviceName)
        {
            var file = NativeFile.TryOpenDevice(driverDeviceName, NativeFile.DeviceAccessFlags.GenericRead | NativeFile.DeviceAccessFlags.GenericWrite);
            if (file != null)
            {
                file.Dispose();
                return true;
            }
            return false;
        }

        private static string GetFileVersion(string fullPath)
        {
            if (File.Exists(fullPath))
                return FileVersionInfo.GetVersionInfo(fullPath)?.FileVersion ?? "";

            return null;
        }
    }
}
