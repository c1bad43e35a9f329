/*
 * Extracts every entry of an open zip archive under a folder, creating folders as needed and
 * replacing files already there when asked.
 */
using System.IO;
using System.IO.Compression;

namespace Common.Installer.Core.Helpers
{
    public static class ZipArchiveExtensions
    {
        /// <summary>
        /// ExtractToDirectory with overwrite, which .NET Framework 4.8 lacks.
        /// </summary>
        public static void ExtractToDirectory(this ZipArchive archive, string destinationDirectoryName, bool overwrite)
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string path = Path.Combine(destinationDirectoryName, entry.FullName);
                // An entry with an empty Name is a folder entry such as "docs/", so only its
                // directory is created.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(path);
                    continue;
                }
                // Archives need not contain folder entries, so each file's parent folder is
                // created here.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // With overwrite false, ExtractToFile throws an IOException when the file already
                // exists.
                entry.ExtractToFile(path, overwrite);
            }
        }
    }
}
