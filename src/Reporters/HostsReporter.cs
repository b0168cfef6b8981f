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
                // Lines that begin with '#' or hold only whitespace are skipped, and so is a line
                // with nothing but spaces or tabs before its '#'.
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
                    continue;
                
                // Text from '#' on is a comment; spaces and tabs both separate the fields.
                var parts = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                builder.AddRow(new object[]
                {
                    parts.First(),
                    parts.Last()
                });
            }

            builder.Build();

            FileHelper.CopyFile(sourcePath, Path.Combine(outputPath, "hosts"));
        }
    }
}
