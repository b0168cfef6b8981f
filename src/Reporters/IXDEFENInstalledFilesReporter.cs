/*
 * Builds one table of file details for the maker's installed files. It first lists everything
 * under the maker's folders in each Program Files and Common Files root, then a fixed list of
 * driver files in the system drivers folder. The roots are chosen by process bitness, so a 32-bit
 * process still reaches the 64-bit folders. Rows are added in visiting order through LogItem,
 * which skips any path that is not an existing file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Diagnostics.Models;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN Installed Files")]
    internal class IXDEFENInstalledFilesReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var models = new List<IEntityTableModel>();

            IEnumerable<string> possibleSoftwareFolders;

            // In a 64-bit process the special folders return both the native and the x86 paths
            // directly.
            if (Environment.Is64BitProcess)
            {
                possibleSoftwareFolders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                };
            }
            else
            {
                // In a 32-bit process the ProgramFiles special folders return the x86 paths, so
                // the native ones come from the W6432 environment variables; these are unset on
                // 32-bit Windows and give null.
                possibleSoftwareFolders = new[]
                {
                    Environment.GetEnvironmentVariable("CommonProgramW6432"),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                    Environment.GetEnvironmentVariable("ProgramW6432"),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                };
            }
            
            // Null roots are removed and repeated ones collapsed, so a root that two entries share
            // is scanned only once.
            possibleSoftwareFolders = possibleSoftwareFolders.Where(path => path != null).Distinct().ToList();
            
            foreach (var possibleSoftwareFolder in possibleSoftwareFolders)
            {
                LogInstalledFiles(ref models, possibleSoftwareFolder);
            }
            
            string [] expectedDrivers =
            {
                "MDFSYSNT.SYS",
                "MDPMGRNT.SYS",
                "MDRAID.SYS",
                "MDMOUNT.SYS",
                "MDDISK.SYS",
                "MDAPFS.SYS",
                "MDHFS.SYS",
                "SOFTRAID.SYS",
                "SRDISK.SYS",
                "IXDEFENVirtualDisk.sys",
            };
            string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Every expected driver is passed to LogItem, which drops those not present, so the
            // table lists only the drivers actually found.
            foreach (var driverName in expectedDrivers)
            {
                var fullPath = Path.Combine(systemFolder, "drivers", driverName);
                LogItem(ref models, fullPath);
            }

            context.CreateEntityTableBuilder(models).Build();
        }

        private void LogInstalledFiles(ref List<IEntityTableModel> models, string baseFolderPath)
        {
            string folderPath = Path.Combine(baseFolderPath, "Sollaza");
            if (Directory.Exists(folderPath))
                LogFolderContents(ref models, folderPath);

            folderPath = Path.Combine(baseFolderPath, "SoftRAID");
            if (Directory.Exists(folderPath))
                LogFolderContents(ref models, folderPath);

            // Besides the two named folders, every subfolder of the root that matches the name
            // pattern is scanned as well.
            foreach (var ixdefenSubDir in Directory.EnumerateDirectories(baseFolderPath, "IXDEFEN *"))
            {
                LogFolderContents(ref models, ixdefenSubDir);
            }
        }

        private void LogFolderContents(ref List<IEntityTableModel> models, string folderPath)
        {
            // GetFileSystemEntries also returns folders, recursively; LogItem drops these because
            // File.Exists is false for a directory.
            var files = Directory.GetFileSystemEntries(folderPath, "*", SearchOption.AllDirectories);
            foreach (var filePath in files)
            {
                LogItem(ref models, filePath);
            }
        }

        /// <summary>
        /// Records the last segment after '\' as the name, along with the size in bytes, the UTC
        /// creation and write times formatted in the current culture, the file version or "", and
        /// the full path.
        /// </summary>
        private static void LogItem(ref List<IEntityTableModel> models, string fullPath)
        {
            if (File.Exists(fullPath))
            {
                var fileInfo = new FileInfo(fullPath);

                models.Add(new IXDEFENInstalledFileModel(fullPath.Split('\\').Last(), fileInfo.Length.ToString(), fileInfo.CreationTimeUtc.ToString(), fileInfo.LastWriteTimeUtc.ToString(), FileVersionInfo.GetVersionInfo(fullPath)?.FileVersion ?? "", fullPath));
            }
        }
    }
}
