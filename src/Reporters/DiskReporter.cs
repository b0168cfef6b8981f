/*
 * Lists each WMI Win32_DiskDrive in index order with its write cache and removal policy settings,
 * each of its partitions below it and each partition's logical disks below that, in one table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using Diagnostics.Models;

namespace Diagnostics.Reporters
{
    [DisplayName("Disks")]
    internal class DiskReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var models = new List<IEntityTableModel>();
            using (var mos = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            {
                // Index is compared as an int, so disk 10 sorts after disk 2; a string sort would
                // put it first.
                foreach (var disk in mos.Get().Cast<ManagementObject>().OrderBy(d => Convert.ToInt32(d["Index"])))
                {
                    // Appending PNPDeviceID reaches the disk's own key under Enum.
                    // Registry.GetValue gives null here when the key or value is missing, and both
                    // mappers then return Default.
                    var enumPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\" + disk["PNPDeviceID"];
                    models.Add(new DiskEntityModel(Convert.ToString(disk["Index"]), Convert.ToString(disk["Size"]), Convert.ToString(disk["Caption"]), Convert.ToString(disk["Status"]),
                        GetWriteCache(Registry.GetValue(enumPath + @"\Device Parameters\Disk", "UserWriteCacheSetting", null)),
                        GetRemovalPolicy(Registry.GetValue(enumPath, "RemovalPolicy", null))));

                    // Rows go in as each disk, then each of its partitions followed by that
                    // partition's volumes, so the flat list keeps the tree's order.
                    foreach (var partition in GetAssociators("Win32_DiskDrive", disk["DeviceID"], "Win32_DiskDriveToDiskPartition"))
                    {
                        models.Add(new PartitionEntityModel(Convert.ToString(partition["Index"]), Convert.ToString(partition["Size"]), Convert.ToString(partition["Type"])));

                        foreach (var volume in GetAssociators("Win32_DiskPartition", partition["DeviceID"], "Win32_LogicalDiskToPartition"))
                        {
                            models.Add(new VolumeEntityModel(Convert.ToString(volume["DeviceID"]), Convert.ToString(volume["Size"]), Convert.ToString(volume["VolumeName"])));
                        }
                    }
                }
            }

            // One entity table holds all three row kinds together; with no disks the list is
            // empty.
            context.CreateEntityTableBuilder(models).Build();
        }

        /// <summary>
        /// WQL has no parameters, so the key value goes into the object path with its backslashes
        /// doubled, as WQL string literals want.
        /// </summary>
        private static List<ManagementObject> GetAssociators(string className, object deviceId, string assocClass)
        {
            // For a DeviceID of \\.\PHYSICALDRIVE0, the object path reads
            // DeviceID='\\\\.\\PHYSICALDRIVE0'.
            using (var mos = new ManagementObjectSearcher($"ASSOCIATORS OF {{{className}.DeviceID='{Convert.ToString(deviceId).Replace("\\", "\\\\")}'}} WHERE AssocClass = {assocClass}"))
            {
                // ToList runs before the searcher is disposed, so the results are read while it is
                // still open.
                return mos.Get().Cast<ManagementObject>().ToList();
            }
        }

        private static string GetWriteCache(object userWriteCacheSetting)
        {
            // The cases match a boxed int only. A DWORD comes back from the registry as int, and
            // any other value or type, null included, falls to Default.
            switch (userWriteCacheSetting)
            {
                case 1:
                    return "Enabled";
                case 0:
                    return "Disabled";
                default:
                    return "Default";
            }
        }

        private static string GetRemovalPolicy(object removalPolicy)
        {
            // A missing value, or any value other than 1 to 3, shows as Default.
            switch (removalPolicy)
            {
                case 1:
                    return "Expect no removal";
                case 2:
                    return "Better performance";
                case 3:
                    return "Quick removal";
                default:
                    return "Default";
            }
        }
    }
}
