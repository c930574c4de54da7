using System.Collections.Specialized;
using System.IO;
using System.Windows.Forms;

namespace BraraNex.Aves.AvesClipboard
{
    public delegate void DroppedByteArrayAvailableHandler(object sender, string filename, byte[] bytes);

    public class Manager
    {
        public event DroppedByteArrayAvailableHandler DroppedByteArrayAvailable;

        /// <summary>
        /// Raises DroppedByteArrayAvailable with the name and bytes of each file copied to the
        /// clipboard and returns 1; returns 0 when the clipboard holds no file.
        /// </summary>
        public int GetClipboard()
        {
            if (!Clipboard.ContainsFileDropList())
            {
                return 0;
            }

            // Under Mono ContainsFileDropList can say true while the list is null.
            StringCollection files = Clipboard.GetFileDropList();
            if (files == null || files.Count == 0)
            {
                return 0;
            }

            foreach (string file in files)
            {
                DroppedByteArrayAvailableHandler handler = DroppedByteArrayAvailable;
                if (handler != null)
                {
                    handler(this, file, File.ReadAllBytes(file));
                }
            }
            return 1;
        }

        public static void Clear()
        {
            Clipboard.Clear();
        }
    }
}
