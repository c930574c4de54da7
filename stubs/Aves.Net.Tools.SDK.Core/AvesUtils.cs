// Stand-in for the maker's Aves.Net.Tools.SDK.Core library: only the members ArchiviaDoc calls.
using System;
using System.IO;

namespace Aves.Net.Tools.SDK.Core
{
    public static class AvesUtils
    {
        public static class App
        {
            /// <summary>The version text sent to the terminal side after @VERSIONE=.</summary>
            public static string GetAvesTerminalFormatVersion(Version version, bool includeBuild)
            {
                return version.ToString(includeBuild ? 3 : 2);
            }
        }

        /// <summary>
        /// A file's bytes as line-broken Base64 text, which survives the clipboard and the
        /// trimming of its rows, and that text back to the same bytes.
        /// </summary>
        public static class File
        {
            public static string ReadAllTerminalFile(string filePath)
            {
                return Convert.ToBase64String(System.IO.File.ReadAllBytes(filePath), Base64FormattingOptions.InsertLineBreaks);
            }

            public static void AppendAllTextOnTerminalFile(string filePath, string text)
            {
                byte[] bytes = Convert.FromBase64String(text);
                using (FileStream stream = new FileStream(filePath, FileMode.Append))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
