/*
 * Copies installer logs from the temp folder into a SetupLogs subfolder of the report output. It
 * searches for each name prefix in turn and takes at most the ten most recently written files per
 * prefix. Copy failures are logged and skipped.
 */
using Diagnostics.Reporters.Helpers;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Diagnostics.Reporters
{
    [DisplayName("Setup Logs")]
    class SetupLogsReporter : IReporter
    {
        /// <summary>
        /// These are file name prefixes searched in the temp folder. Each prefix gets its own
        /// ten-file limit, so adding a prefix can add up to ten more copies.
        /// </summary>
        private static readonly string[] _prefixes = new[]
        {
            // One Click™ Services v4
            "Disk_Aware",
            // MacDrive
            "MacDrive",
            // v3.x product
            "IXDEFEN_Disk_Performance",
            // SoftRAID
            "SoftRAID"
        };

        public void Report(ReporterContext context)
        {
            var outputPath = Path.Combine(context.OutputPath, "SetupLogs");
            Directory.CreateDirectory(outputPath);

            foreach (var prefix in _prefixes)
            {
                // Sorting by LastWriteTimeUtc, newest first, before Take(10) keeps the latest
                // runs. For example, 14 matching files yield the 10 newest, and the 4 oldest are
                // dropped.
                var files = Directory.EnumerateFiles(Path.GetTempPath(), $"{prefix}*.log").Select(file => new FileInfo(file)).OrderByDescending(fileInfo => fileInfo.LastWriteTimeUtc).Take(10).Select(fileInfo => fileInfo.FullName);
                foreach (var path in files)
                {
                    try
                    {
                        var destPath = Path.Combine(outputPath, Path.GetFileName(path));
                        FileHelper.CopyFile(path, destPath);
                    }
                    catch (Exception e)
                    {
                        context.Log($"Error: {e.Message}");
                        continue;
                    }
                }
            }
        }
    }
}
