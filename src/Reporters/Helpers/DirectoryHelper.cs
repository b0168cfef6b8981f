/*
 * Copies a folder's files into a destination folder, which it creates, and with recursive set
 * each subfolder into a folder of the same name.
 */
using System.IO;

namespace Diagnostics.Reporters.Helpers
{
    internal static class DirectoryHelper
    {
        public static void CopyDirectory(string sourcePath, string destinationPath, bool recursive)
        {
            Directory.CreateDirectory(destinationPath);
            foreach (var filePath in Directory.GetFiles(sourcePath))
            {
                FileHelper.CopyFile(filePath, Path.Combine(destinationPath, Path.GetFileName(filePath)));
            }

            if (recursive)
            {
                foreach (var directoryPath in Directory.GetDirectories(sourcePath))
                {
                    CopyDirectory(directoryPath, Path.Combine(destinationPath, Path.GetFileName(directoryPath)), true);
                }
            }
        }
    }
}
