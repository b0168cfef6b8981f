/*
 * Copies every setupapi*.log file from the Windows INF folder into a SetupApiLogs subfolder of the
 * report output. A file that fails to copy is logged and skipped, so one locked log does not stop
 * the rest.
 */
using Diagnostics.Reporters.Helpers;
using System;
using System.ComponentModel;
using System.IO;
using static System.Environment;

namespace Diagnostics.Reporters
{
    [DisplayName("Setup API Logs")]
    class SetupApiLogsReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var outputPath = Path.Combine(context.OutputPath, "SetupApiLogs");
            Directory.CreateDirectory(outputPath);

            var infFolder = Path.Combine(GetFolderPath(SpecialFolder.Windows), "INF");
            foreach (var path in Directory.EnumerateFiles(infFolder, "setupapi*.log"))
            {
                // Only the file name is kept, so the copies sit flat in the output folder under
                // their original names.
                var destPath = Path.Combine(outputPath, Path.GetFileName(path));
                try
                {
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
