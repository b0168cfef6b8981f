/*
 * Dumps the maker's key under HKLM from both registry views with key paths included. It then
 * passes the collected values to the base class's OutputDetails with an empty string and "-bit" as
 * extra arguments.
 */
using System.ComponentModel;
using Microsoft.Win32;
using Diagnostics.Models;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN Registry")]
    internal class IXDEFENRegistryReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            var values = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeBoth32And64Bit | RegistryOutput.OutputOptions.IncludeKeyPathsInOutput, @"HKLM\Software\IXDEFEN");

            OutputDetails(context, values, "", "-bit");
        }
    }
}
