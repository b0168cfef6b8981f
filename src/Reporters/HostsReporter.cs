/*
 * Lists the host mappings from the system hosts file as two-column rows and then copies the file
 * unchanged into a HostsFile folder of the output.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Hosts")]
    internal class HostsReporter : IReporter
    {
        private const string HostsFolderName = "HostsFile";

        public void Report(ReporterContext context)
        {
            var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var sourcePath = Path.Combine(systemFolder, "drivers", "etc", "hosts");
            
            var outputPath = Path.Combine(context.OutputPath, HostsFolderName);
            Directory.CreateDirectory(outputPath);

            var builder = context.CreatePropertyTableBuilder();
            foreach (var line in File.ReadAllLines(sourcePath))
            {
                // Text from '#' on is a comment, and spaces and tabs both separate the fields; a line
                // that holds nothing else, blank or all comment, is skipped.
                var parts = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                builder.AddRow(parts.First(), parts.Last());
            }

            builder.Build();

            FileHelper.CopyFile(sourcePath, Path.Combine(outputPath, "hosts"));
        }
    }
}
