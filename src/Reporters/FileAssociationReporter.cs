/*
 * Runs cmd's assoc command without a window, captures all of its output, and turns each output
 * line into a two-column row of extension and file type.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Diagnostics.Reporters
{
    [DisplayName("File Associations")]
    internal class FileAssociationReporter: IReporter
    {
        public void Report(ReporterContext context)
        {
            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo()
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    FileName = "cmd",
                    Arguments = "/c assoc"
                };
                p.Start();
                // To avoid deadlocks, always read the output stream first and then wait.
                var associations = p.StandardOutput.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                p.WaitForExit();
                
                var builder = context.CreatePropertyTableBuilder();
                foreach (var association in associations)
                {
                    // The line is split at every '=' and only the first two pieces are shown:
                    // ".txt=txtfile" gives ".txt" and "txtfile", and a line without '=' gets an
                    // empty second cell.
                    var parts = association.Split('=');
                    if(parts.Length > 1)
                        builder.AddRow(parts[0], parts[1]);
                    else
                        builder.AddRow(parts[0], "");
                }
                builder.Build();
            }
        }
    }
}
