// Stand-in for the maker's Aves.Net.Tools.SDK.Core library: only the members ArchiviaDoc calls.
using System.IO;

namespace Aves.Net.Tools.SDK.Core
{
    public static class PathsUtils
    {
        /// <summary>
        /// Joins two path parts with one separator. Backslashes become the platform's separator,
        /// so the result also works where MONO_IOMAP does not map paths (Image.Save).
        /// </summary>
        public static string CombineWinPath(string path1, string path2)
        {
            string combined = path1.TrimEnd('\\', '/') + "\\" + path2.TrimStart('\\', '/');
            return combined.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
