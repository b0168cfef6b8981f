/*
 * Reads each version subkey under the .NET Framework setup key in the local machine registry. It
 * collects the Version value of the subkey itself and the Version values of its Client and Full
 * children. It then sorts all collected strings as numeric versions and builds
 * a one-column table with one row per string. The same release can therefore appear on more than
 * one row when several of those values are set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;
using System.Linq;
using Diagnostics.Attributes;
using Diagnostics.Models;

namespace Diagnostics.Reporters
{
    [DisplayName(".NET versions")]
    internal class DotNetVersionsReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var items = new List<string>();

            using (var ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            {
                foreach (var versionKeyName in ndpKey.GetSubKeyNames())
                {
                    using (var versionKey = ndpKey.OpenSubKey(versionKeyName))
                    {
                        var version = (string)versionKey.GetValue("Version");
                        // A missing value casts to null, so version?.Length is null and the
                        // comparison is false; empty strings are skipped the same way.
                        if (version?.Length > 0)
                        {
                            items.Add(version);
                        }

                        using (var clientKey = versionKey.OpenSubKey("Client"))
                        {
                            if (clientKey != null)
                            {
                                // The same variable is reused for each child key, and it is
                                // overwritten before each check, so an earlier value never leaks
                                // into the Client or Full row.
                                version = (string)clientKey.GetValue("Version");
                                if (version?.Length > 0)
                                {
                                    items.Add(version);
                                }
                            }
                        }

                        using (var fullKey = versionKey.OpenSubKey("Full"))
                        {
                            if (fullKey != null)
                            {
                                version = (string)fullKey.GetValue("Version");
                                if (version?.Length > 0)
                                {
                                    items.Add(version);
                                }
                            }
                        }
                    }
                }
            }

            var models = new List<DotNetModel>();
            // Sorting through new Version(v) compares each part as a number, so "4.8" comes before
            // "10.0" even though plain string order would put "10.0" first; a string that Version
            // cannot parse throws and ends this report.
            foreach (var version in items.OrderBy(v => new Version(v)))
            {
                models.Add(new DotNetModel(version));
            }
            
            context.CreateEntityTableBuilder(models).Build();
        }
    }

    /// <summary>
    /// Row model for the table built in Report, holding one collected version string per instance.
    /// </summary>
    class DotNetModel: BaseTableModel, IEntityTableModel
    {
        [Header("Version")]
        public string Version { get; }
        public bool bUseHeaders { get; } = true;

        public DotNetModel(string version)
        {
            Version = version;
        }
    }
}
