/*
 * Copies the Windows product name, version and build from the CurrentVersion key into the summary
 * table and adds whether the operating system is 64-bit. It then outputs the key's own values
 * through BaseRegistryReporter.OutputDetails.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Operating System")]
    internal class OSReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            var items = new[]
            {
                "ProductName",
                "DisplayVersion",
                "ReleaseId",
                "CurrentBuild",
                "UBR"
            };
            var models = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeKeyPathsInOutput | RegistryOutput.OutputOptions.NonRecursive, @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            foreach (var model in models)
            {
                foreach (var prop in model.Properties)
                {
                    if (items.Contains(prop.name))
                    {
                        context.SummaryTable.AddRow(prop.name, prop.value);
                    }
                }
            }
            context.SummaryTable.AddRow("64-bit", Environment.Is64BitOperatingSystem);

            OutputDetails(context, models);
        }
    }
}
