// Stand-in for the maker's Aves.Net.Tools.SDK.Core library: only the members ArchiviaDoc calls.
using System;
using System.IO;

namespace Aves.Net.Tools.SDK.Core
{
    public static class FilesUtils
    {
        public enum NotExistentFileNameIdentifiers
        {
            ByIndex
        }

        public static bool TryToDelete(string filePath)
        {
            return TryToDelete(filePath, false);
        }

        /// <summary>
        /// Deletes the file, first clearing its attributes (read-only) when asked. True when the
        /// file is gone.
        /// </summary>
        public static bool TryToDelete(string filePath, bool resetAttributes)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    if (resetAttributes)
                    {
                        File.SetAttributes(filePath, FileAttributes.Normal);
                    }
                    File.Delete(filePath);
                }
            }
            catch (Exception)
            {
                // The answer below tells the caller that the file is still there.
            }

            return !File.Exists(filePath);
        }

        /// <summary>
        /// A path in the folder of a file that does not exist yet: the name without its extension,
        /// the suffix, "_" and the first free index, then the extension.
        /// </summary>
        public static string GetNotExistentFileName(string directory, string fileName, string suffix, string extension, NotExistentFileNameIdentifiers identifier)
        {
            string baseName = fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - extension.Length)
                : fileName;

            for (int index = 1; ; index++)
            {
                string candidate = Path.Combine(directory, string.Format("{0}{1}_{2}{3}", baseName, suffix, index, extension));
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
