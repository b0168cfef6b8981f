/*
 * Copies one file, replacing a file already at the destination. The source is opened with read,
 * write and delete sharing, so a log or system file that its owner holds open is still copied.
 */
using System.IO;

namespace Diagnostics.Reporters.Helpers
{
    internal static class FileHelper
    {
        public static void CopyFile(string sourcePath, string destinationPath)
        {
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
            {
                source.CopyTo(destination);
            }
        }
    }
}
