/*
 * Queries WMI for every Win32_StartupCommand, collects its Name and Command pairs, sorts them by
 * name and writes one row per command. The table is built even when the query returns nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;

namespace Diagnostics.Reporters
{
    [DisplayName("Startup Tasks")]
    class StartupTasksReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var table = context.CreatePropertyTableBuilder();
            using (var mos = new ManagementObjectSearcher("SELECT Name,Command FROM Win32_StartupCommand"))
            {
                using (var moc = mos.Get())
                {
                    var tuples = new List<(string Name, string Command)>();
                    foreach (var mo in moc)
                    {
                        tuples.Add((Name: mo["Name"].ToString(), Command: mo["Command"].ToString()));
                    }

                    // Entries are buffered and sorted before any row is added, so rows follow name
                    // order rather than WMI's return order. Duplicate names stay as separate rows.
                    var sortedTuples = tuples.OrderBy(x => x.Name).ToList();

                    foreach (var item in sortedTuples)
                    {
                        table.AddRow(item.Name, item.Command);
                    }
                }
            }
            table.Build();
        }
    }
}
