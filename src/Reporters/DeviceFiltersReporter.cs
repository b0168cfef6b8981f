/*
 * Shows the upper and lower filter drivers of the disk drive and volume device classes, one table
 * per class key, captioned with the class name and noted with the key's path.
 */
using System.ComponentModel;
using System.Linq;
using Diagnostics.Models;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Device Filters")]
    internal class DeviceFiltersReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            var models = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeKeyPathsInOutput | RegistryOutput.OutputOptions.NonRecursive,
                // Disk drives
                @"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e967-e325-11ce-bfc1-08002be10318}",
                // Volumes
                @"HKLM\SYSTEM\CurrentControlSet\Control\Class\{71a27cdd-812a-11d0-bec7-08002be2f30b}");

            foreach (var model in models)
            {
                context.CreatePropertyTableBuilder()
                    .SetCaption(GetValue(model, "Class") ?? model.Key)
                    .SetNote("Path: " + model.Path)
                    .AddRow("UpperFilters", GetValue(model, "UpperFilters") ?? "")
                    .AddRow("LowerFilters", GetValue(model, "LowerFilters") ?? "")
                    .Build();
            }
        }

        private static string GetValue(RegistryItemModel model, string name)
        {
            return model.Properties.Where(p => p.name == name).Select(p => p.value).FirstOrDefault();
        }
    }
}
