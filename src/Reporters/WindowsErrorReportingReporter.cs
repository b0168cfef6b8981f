/*
 * Copies the Windows Error Reporting folders ReportArchive and ReportQueue from the machine-wide
 * application data into a Windows Error Reporting folder of the output. Each target folder is
 * created first, and each copy is made only where its source exists.
 */
using System;
using System.ComponentModel;
using System.IO;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Windows Error Reporting")]
    internal class WindowsErrorReportingReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var werPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER");
            foreach (var folderName in new[] { "ReportArchive", "ReportQueue" })
            {
                var subFolder = Path.Combine(context.OutputPath, "Windows Error Reporting", folderName);
                Directory.CreateDirectory(subFolder);

                var sourcePath = Path.Combine(werPath, folderName);
                if (Directory.Exists(sourcePath))
                {
                    DirectoryHelper.CopyDirectory(sourcePath, subFolder, true);
                }
            }
        }
    }
}
