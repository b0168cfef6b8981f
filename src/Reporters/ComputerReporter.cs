/*
 * Writes one table about the computer: its name, the user and the processor count, then the
 * manufacturer, model and memory of each WMI Win32_ComputerSystem and the name of each
 * Win32_Processor.
 */
using System;
using System.ComponentModel;
using System.Management;
using IXDEFEN.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Computer")]
    internal class ComputerReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var table = context.CreatePropertyTableBuilder()
                .AddRow("Name", Environment.MachineName)
                .AddRow("User", Environment.UserName)
                .AddRow("Processors", Environment.ProcessorCount);

            using (var mos = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
            {
                foreach (ManagementObject mo in mos.Get())
                {
                    table.AddRow("Manufacturer", mo["Manufacturer"])
                         .AddRow("Model", mo["Model"])
                         .AddRow("Memory", ByteSize.ToString(Convert.ToInt64(mo["TotalPhysicalMemory"])));
                }
            }

            using (var mos = new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
            {
                foreach (ManagementObject mo in mos.Get())
                {
                    table.AddRow("Processor", mo["Name"]);
                }
            }
            table.Build();
        }
    }
}
