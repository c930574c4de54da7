// Stand-in for the maker's Aves.Net.Tools.SDK.Core library: only the members ArchiviaDoc calls.
using System;

namespace Aves.Net.Tools.SDK.Core
{
    public static class ApplicationsUtils
    {
        /// <summary>The argument text that follows the program's own name on its command line.</summary>
        public static string GetFullCommandLine()
        {
            string[] args = Environment.GetCommandLineArgs();
            return string.Join(" ", args, 1, args.Length - 1);
        }
    }
}
