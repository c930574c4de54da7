using System;
using System.Windows.Forms;

namespace BraraNex.Aves.ArchiviaDoc
{
    /// <summary>The Clipboard's own calls, with a failure logged instead of thrown.</summary>
    public static class ClipboardError
    {
        public static void Clear()
        {
            Run(Clipboard.Clear);
        }

        public static void SetText(string text)
        {
            Run(() => Clipboard.SetText(text));
        }

        public static void SetDataObject(object data, bool copy, int retryTimes, int retryDelay)
        {
            Run(() => Clipboard.SetDataObject(data, copy, retryTimes, retryDelay));
        }

        private static void Run(Action clipboardCall)
        {
            try
            {
                clipboardCall();
            }
            catch (Exception ex)
            {
                MyApp.Logs.AppendError("Errore di accesso alla clipboard:", ex);
            }
        }
    }
}
