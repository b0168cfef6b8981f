/*
 * Dumps the Session Manager key's own values without descending into its subkeys, then dumps
 * several update and servicing keys recursively. Each result is passed to the base class's
 * OutputDetails with its default arguments. Key paths are included in both dumps.
 */
using System.ComponentModel;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Restart Actions")]
    internal class RestartActionsReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            // The NonRecursive flag limits this dump to the values of the key itself.
            var sessionManagerValues = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeKeyPathsInOutput | RegistryOutput.OutputOptions.NonRecursive, @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager");
            OutputDetails(context, sessionManagerValues);

            // These four keys are dumped without NonRecursive, so their subkeys are included, and
            // the paths are listed in the order given.
            var pendingValues = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeKeyPathsInOutput,
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Updates\UpdateExeVolatile",
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
                @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\FileRenameOperations");
            OutputDetails(context, pendingValues);
        }
    }
}
