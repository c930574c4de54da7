using System.IO;

namespace BraraNex.Aves.ArchiviaDoc
{
    public static class Utils
    {
        /// <summary>The program's file name as it stands on a command line.</summary>
        public static string GetAssemblyName()
        {
            return Path.GetFileName(typeof(Utils).Assembly.Location);
        }
    }
}
