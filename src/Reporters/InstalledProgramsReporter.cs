/*
 * Gathers uninstall entries from the 32-bit and 64-bit registry views of both the machine hive and
 * the current-user hive into (name, version, scope) tuples. It sorts the tuples by name and emits
 * them as one table. It then asks RegistryOutput to dump the same uninstall keys and hands the
 * result to the base class's OutputDetails. The four reads differ only in hive and view, and each
 * one quietly skips a key that cannot be opened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Win32;
using Diagnostics.Models;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Installed Programs")]
    internal class InstalledProgramsReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            var installedPrograms = new List<Tuple<string, string, string>>();
            // Opening the base key with an explicit view reads the 32-bit branch even when the
            // process is 64-bit, so both branches are covered whatever the process bitness.
            using (var hklmKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                if (hklmKey32 != null)
                {
                    using (var registry = hklmKey32.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (registry != null)
                        {
                            // The last argument becomes the third tuple item, which later fills
                            // the scope column of the row.
                            FindInstalledProgramsInKey(context, installedPrograms, registry, "All users");
                        }
                    }
                }
            }

            using (var hklmKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                if (hklmKey64 != null)
                {
                    using (var registry = hklmKey64.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (registry != null)
                        {
                            FindInstalledProgramsInKey(context, installedPrograms, registry, "All users");
                        }
                    }
                }
            }

            using (var hkcuKey32 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                if (hkcuKey32 != null)
                {
                    using (var registry = hkcuKey32.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (registry != null)
                        {
                            // Entries from the current-user hive are tagged "Current user" so they
                            // can be told apart from machine-wide ones in the same sorted table.
                            FindInstalledProgramsInKey(context, installedPrograms, registry, "Current user");
                        }
                    }
                }
            }

            using (var hkcuKey64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                if (hkcuKey64 != null)
                {
                    using (var registry = hkcuKey64.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (registry != null)
                        {
                            FindInstalledProgramsInKey(context, installedPrograms, registry, "Current user");
                        }
                    }
                }
            }

            // Item1 is never null here, because FindInstalledProgramsInKey falls back to the
            // subkey name, so CompareTo cannot be called on null; the comparison is
            // culture-sensitive string order.
            installedPrograms.Sort((x, y) => x.Item1.CompareTo(y.Item1));

            var models = new List<IEntityTableModel>();
            foreach (var tuple in installedPrograms)
            {
                // The version is null when a subkey had neither DisplayVersion nor Version, and ??
                // "" turns that into an empty cell.
                models.Add(new InstalledProgramModel(tuple.Item1 ?? "", tuple.Item2 ?? "", tuple.Item3 ?? ""));
            }
            
            context.CreateEntityTableBuilder(models).Build();
            
            // Both uninstall paths are dumped with flags asking for key paths in the output and
            // for both registry views; the returned values feed OutputDetails below.
            var values = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeKeyPathsInOutput | RegistryOutput.OutputOptions.IncludeBoth32And64Bit, @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall",@"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall");

            OutputDetails(context, values, "DisplayName", "-bit");
        }

        /// <summary>
        /// Adds one tuple per subkey of key that has a DisplayName or an UninstallString; subkeys
        /// with neither are left out of the list entirely.
        /// </summary>
        private static void FindInstalledProgramsInKey(ReporterContext context, List<Tuple<string, string, string>> installedProgramsInfo, RegistryKey key, string suffix)
        {
            var subKeyNames = key.GetSubKeyNames();
            foreach (var subKeyName in subKeyNames)
            {
                // Each subkey has its own try, so one bad entry is logged and the loop goes on;
                // for example, a DisplayName stored as a non-string value makes the cast below
                // throw.
                try
                {
                    using (var subKey = key.OpenSubKey(subKeyName))
                    {
                        var displayName = subKey.GetValue("DisplayName");
                        var uninstallString = subKey.GetValue("UninstallString");
                        if (displayName != null || uninstallString != null)
                        {
                            // A subkey named "{X}" that has only an UninstallString is listed as
                            // "{X}"; DisplayVersion is preferred, and Version is read only when
                            // DisplayVersion is missing.
                            var appDisplayName = (string)displayName ?? subKeyName;
                            var appVersion = (string)subKey.GetValue("DisplayVersion") ?? (string)subKey.GetValue("Version");
                            installedProgramsInfo.Add(new Tuple<string, string, string>(appDisplayName, appVersion, suffix));
                        }
                    }
                }
                catch (Exception e)
                {
                    context.Log("Error: " + e.Message);
                }
            }
        }
    }
}
