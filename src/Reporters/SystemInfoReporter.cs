/*
 * Runs msinfo32 hidden to export a .nfo report into the output folder, then waits for the process
 * to exit and for the file size to settle. It converts the report to HTML with an XSLT stylesheet
 * embedded in the assembly, writing SystemInformation.html beside the report. The .nfo is deleted
 * whether or not the conversion succeeds.
 */
using System.ComponentModel;
using System.Reflection;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace Diagnostics.Reporters
{
    [DisplayName("System Info")]
    class SystemInfoReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var msinfo32Path = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.System),
                "MSINFO32.EXE"
            );

            var nfoPath = Path.Combine(context.OutputPath, "SystemInformation.nfo");

            var startInfo = new ProcessStartInfo
            {
                FileName = msinfo32Path,
                Arguments = $"/nfo \"{nfoPath}\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }

            // Wait for .NFO file to become stable
            WaitForFileStable(nfoPath, checkIntervalMs: 1000, maxWaitMs: 120000);

            var output = Path.ChangeExtension(nfoPath, ".html");

            try
            {
                var xslResourceName = "Diagnostics.Resources.nfo-to-html.xsl";
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(xslResourceName))
                using (var reader = XmlReader.Create(stream))
                {
                    var xsl = new XslCompiledTransform();
                    xsl.Load(reader);
                    xsl.Transform(nfoPath, output);
                }
            }
            finally
            {
                // Deletion runs even when loading or transforming throws, so the intermediate
                // report is removed in both cases, and any exception still propagates afterwards.
                File.Delete(nfoPath);
            }
        }
        /// <summary>
        /// Polls the file every checkIntervalMs and returns once two consecutive checks see the
        /// same non-zero length; after maxWaitMs it returns without error. With 1000 and 120000
        /// that is at most 120 checks, and a complete file returns on the second check, about one
        /// second in.
        /// </summary>
        private static void WaitForFileStable(string path, int checkIntervalMs, int maxWaitMs)
        {
            // Because -1 never equals a real length, the first sighting of the file never counts
            // as stable.
            long lastSize = -1;

            for (var totalWaited = 0; totalWaited < maxWaitMs; totalWaited += checkIntervalMs)
            {
                if (File.Exists(path))
                {
                    var currentSize = new FileInfo(path).Length;
                    if (currentSize > 0 && currentSize == lastSize)
                    {
                        return; // File is stable
                    }
                    lastSize = currentSize;
                }

                Thread.Sleep(checkIntervalMs);
            }
        }
    }
}
