/*
 * Copies two log folders into the report output. The first comes from the user's local application
 * data and goes to a Trace folder; the second comes from the machine-wide application data and
 * goes to a Common folder. Each target folder is created before the copy, even when its source
 * does not exist.
 */
using System;
using System.ComponentModel;
using System.IO;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Sollaza Logs")]
    internal class SollazaLogsReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            OutputTraceLogs(context);

            OutputCommonLogs(context);
        }

        private static void OutputTraceLogs(ReporterContext context)
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var subFolder = Path.Combine(context.OutputPath, "Sollaza Logs", "Trace");
            // The target folder is created first, so the report always has the folder, left empty
            // when there is nothing to copy.
            Directory.CreateDirectory(subFolder);

            var tracePath = Path.Combine(localAppData, "Sollaza", "Trace", "Logs");
            if (Directory.Exists(tracePath))
            {
                DirectoryHelper.CopyDirectory(tracePath, subFolder, true);
            }
        }

        private static void OutputCommonLogs(ReporterContext context)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var subFolder = Path.Combine(context.OutputPath, "Sollaza Logs", "Common");
            Directory.CreateDirectory(subFolder);

            var commonPath = Path.Combine(appData, "Sollaza", "Common", "Logs");
            // The copy runs only when the source folder exists, so a machine without these logs
            // adds no error.
            if (Directory.Exists(commonPath))
            {
                DirectoryHelper.CopyDirectory(commonPath, subFolder, true);
            }
        }
    }
}
