/*
 * Lists, in name order, the service registrations under the local machine's Services key whose
 * names appear in a fixed set. It passes their full key paths to RegistryOutput for a
 * non-recursive dump, and BaseRegistryReporter.OutputDetails renders the result. Names are matched
 * exactly and case-sensitively, so a service registered with different casing is not reported.
 */
using Diagnostics.Reporters.Helpers;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Diagnostics.Reporters
{
    [DisplayName("Service Registration")]
    class ServiceRegistrationReporter : BaseRegistryReporter, IReporter
    {
        /// <summary>
        /// These are the exact service key names to look for. Their order here does not matter,
        /// because output follows the sorted enumeration of subkey names.
        /// </summary>
        private readonly string[] _keysToOutput = new[]
        {
            // HFS+, OWCHFS
            "hfsplus",
            // Paragon APFS
            "ParagonAPFSMounter",
            // MacDrive
            "MDHFS", "MDAPFS", "MDMOUNT", "MDDISK", "MacDrive11Service",
            // IXDEFEN FSEvents
            "OWCFSEventsService",
            // SoftRAID 7 & 8
            "SoftRAID Service", "SoftRAID",
            // IXDEFEN VirtualDisk
            "IXDEFENVirtualDisk"
        };

        public void Report(ReporterContext context)
        {
            var keys = new List<string>();
            using var lmKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            var registrationSubKeyName = @"System\CurrentControlSet\Services";
            using var subKey = lmKey.OpenSubKey(registrationSubKeyName);
            foreach (var serviceSubKeyName in subKey.GetSubKeyNames().OrderBy(name => name))
            {
                if (_keysToOutput.Contains(serviceSubKeyName))
                {
                    try
                    {
                        // Joins the hive name, the Services path and the service name with
                        // backslashes, e.g.
                        // HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\hfsplus, which is
                        // the form handed to RegistryOutput.OutputKeys.
                        keys.Add(Path.Combine(lmKey.Name, registrationSubKeyName, serviceSubKeyName));
                    }
                    catch (System.Exception e)
                    {
                        context.Log($"Error outputting Key: {subKey}<br>{e.Message}");
                    }
                }
            }

            // If none of the listed services is installed, an empty array is passed.
            OutputDetails(context, RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.NonRecursive, keys.ToArray()));
        }
    }
}
