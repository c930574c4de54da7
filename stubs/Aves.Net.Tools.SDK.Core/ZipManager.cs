// Stand-in for the maker's Aves.Net.Tools.SDK.Core library: only the members ArchiviaDoc calls.
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Aves.Net.Tools.SDK.Core
{
    public static class ZipManager
    {
        /// <summary>
        /// Writes a zip holding the one source file under its own name, encrypted with the password
        /// when it is not empty.
        /// </summary>
        public static void ZipFile(string sourceFile, string destinationFile, string password)
        {
            using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(destinationFile)))
            {
                if (!string.IsNullOrEmpty(password))
                {
                    zipStream.Password = password;
                }

                ZipEntry entry = new ZipEntry(Path.GetFileName(sourceFile));
                entry.DateTime = File.GetLastWriteTime(sourceFile);
                zipStream.PutNextEntry(entry);
                using (FileStream source = File.OpenRead(sourceFile))
                {
                    source.CopyTo(zipStream);
                }
                zipStream.CloseEntry();
            }
        }
    }
}
