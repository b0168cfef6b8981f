/*
 * For every ready drive with a Backups.backupdb folder at its root, reads the CLSID entry under
 * .ShellClassInfo in that folder's desktop.ini and reports whether it matches the expected
 * namespace class ID. DetermineMacDriveVersion picks the expected ID first, by checking which of
 * two class IDs are registered under HKEY_CLASSES_ROOT\CLSID. Mismatches and read errors are also
 * written to the log.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Time Machine Folder Registration")]
    class TimeMachineFolderRegistrationReporter : IReporter
    {

        /// <summary>
        /// This is the class ID that desktop.ini must hold. It starts equal to the _MacDrive10
        /// value, and only DetermineMacDriveVersion switches it, to the _MacDrive9 value.
        /// </summary>
        private string _timeMachineNamespaceCLSID = _timeMachineNamespaceCLSID_MacDrive10;
        private const string _timeMachineNamespaceCLSID_MacDrive9 = "{10357FC2-5463-402F-AEF0-988155CCC3D2}";
        private const string _timeMachineNamespaceCLSID_MacDrive10 = "{55AE37AE-5B1D-46E9-8250-6DA1886800D5}";

        /// <summary>
        /// The older ID is chosen only when its class is registered and the newer one is not. When
        /// both, neither or only the newer one is registered, the field keeps its current value.
        /// </summary>
        private void DetermineMacDriveVersion()
        {
            var foundMacDrive9 = false;
            var macDrive9CLSIDKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey($@"CLSID\{_timeMachineNamespaceCLSID_MacDrive9}");
            if (macDrive9CLSIDKey != null)
            {
                foundMacDrive9 = true;
                macDrive9CLSIDKey.Close();
            }

            var foundMacDrive10 = false;
            var macDrive10CLSIDKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey($@"CLSID\{_timeMachineNamespaceCLSID_MacDrive10}");
            if (macDrive10CLSIDKey != null)
            {
                foundMacDrive10 = true;
                macDrive10CLSIDKey.Close();
            }

            if (foundMacDrive9 && (foundMacDrive10 == false))
            {
                _timeMachineNamespaceCLSID = _timeMachineNamespaceCLSID_MacDrive9;
            }
        }

        public void Report(ReporterContext context)
        {
            DetermineMacDriveVersion();

            // Drives that are not ready, such as empty removable drives, are skipped.
            var backupVolumes = from drive in DriveInfo.GetDrives() where (drive.IsReady) && (drive?.RootDirectory?.FullName != null) select drive;

            foreach (var drive in backupVolumes)
            {
                var possibleBackupsPath = Path.Combine(drive.RootDirectory.FullName, "Backups.backupdb");
                // A table is built only for drives with this folder; drives without it add no rows
                // at all.
                if (Directory.Exists(possibleBackupsPath))
                {
                    var builder = context.CreatePropertyTableBuilder()
                                  .SetCaption(drive.RootDirectory.FullName);

                    var desktopIniFilePath = Path.Combine(possibleBackupsPath, "desktop.ini");
                    if (ValidateDesktopIni(context, desktopIniFilePath))
                    {
                        builder.AddRow("Namespace", "Correctly assigned");
                    }
                    else
                    {
                        builder.AddRow("Namespace", "Not correctly assigned");
                        // Logs the drive root together with the class ID that was expected, so
                        // each mismatch can be traced to its drive.
                        context.Log($"{drive.RootDirectory.FullName}, {_timeMachineNamespaceCLSID}");
                    }

                    builder.Build();
                }
            }
        }

        private bool ValidateDesktopIni(ReporterContext context, string desktopIniFilePath)
        {
            try
            {
                var value = IniFile.GetString(".ShellClassInfo", "CLSID", desktopIniFilePath);
                // The comparison ignores case, so a lowercase ID in desktop.ini still matches. A
                // null value counts as not correctly assigned.
                if ((value != null) && value.Equals(_timeMachineNamespaceCLSID, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
                return false;
            }
            catch (System.Exception e)
            {
                // Any exception while reading the file is logged and treated as not correctly
                // assigned, so one unreadable drive does not stop the check on the others.
                context.Log($"Error validating \"{desktopIniFilePath}\": {e.Message}");
                return false;
            }
        }
    }
}
