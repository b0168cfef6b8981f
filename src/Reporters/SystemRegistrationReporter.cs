/*
 * Adds BIOS version and release date values from the SystemInformation and OEMInformation keys to
 * the summary table. It then adds the baseboard manufacturer and product from WMI Win32_BaseBoard.
 * Finally, it outputs both keys in full, in the 32-bit and 64-bit views, through
 * BaseRegistryReporter.OutputDetails.
 */
using Diagnostics.Reporters.Helpers;
using System.ComponentModel;
using System.Linq;

namespace Diagnostics.Reporters
{
    [DisplayName("System Registration")]
    class SystemRegistrationReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            var items = new[]
            {
                "BIOSVersion",
                "BIOSReleaseDate"
            };
            // Only properties named exactly BIOSVersion or BIOSReleaseDate are copied, and a name
            // present under both keys gets one summary row per key.
            foreach (var model in RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeKeyPathsInOutput, @"HKLM\SYSTEM\CurrentControlSet\Control\SystemInformation", @"HKLM\Software\Microsoft\Windows\CurrentVersion\OEMInformation"))
            {
                foreach (var prop in model.Properties)
                {
                    if (items.Contains(prop.name))
                    {
                        context.SummaryTable.AddRow(prop.name, prop.value);
                    }
                }
            }

            using (var mos = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
            using (var boards = mos.Get())
            {
                foreach (System.Management.ManagementObject mo in boards)
                {
                    // Each board WMI returns adds its own pair of rows, so several boards produce
                    // repeated rows.
                    context.SummaryTable.AddRow("Manufacturer", mo["Manufacturer"])
                                        .AddRow("Model", mo["Product"]);
                }
            }

            var models = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeKeyPathsInOutput | RegistryOutput.OutputOptions.IncludeBoth32And64Bit, @"HKLM\SYSTEM\CurrentControlSet\Control\SystemInformation", @"HKLM\Software\Microsoft\Windows\CurrentVersion\OEMInformation");
            BaseRegistryReporter.OutputDetails(context, models, "", "-bit");
        }
    }
}
