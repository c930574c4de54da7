/*
 * A plain holder for one settable input file path.
 */
namespace BraraNex.Aves.ArchiviaDoc
{
    public class AppInputParameters
    {
        public string InputFilePath { get; set; }
    }
}
