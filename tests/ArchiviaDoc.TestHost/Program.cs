using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BraraNex.Aves.ArchiviaDoc;
using BraraNex.Aves.ArchiviaDoc.My;

namespace ArchiviaDoc.TestHost
{
    /// <summary>
    /// Test host: runs the program's own Main in this process with the same arguments and plays
    /// the user. It answers every message box with Yes and prints its text; once the progress
    /// dialog waits, it prints the clipboard's text and takes one step a second from
    /// ARCHIVIADOC_STEP1, ARCHIVIADOC_STEP2, ...:
    /// "text:..." puts text on the clipboard, "drop:PATH" a copied file, "close" clicks the
    /// progress dialog's close button. At the end it prints the clipboard's text and keeps it
    /// served for ARCHIVIADOC_LINGER seconds, for another process to read.
    /// </summary>
    internal static class Program
    {
        private static Stopwatch waiting;
        private static int stepNumber = 1;

        [STAThread]
        private static void Main(string[] args)
        {
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate { PlayUser(); };
            timer.Start();

            MyApplication.Main(args);

            PrintClipboard();
            Stopwatch linger = Stopwatch.StartNew();
            while (linger.Elapsed.TotalSeconds < int.Parse(Environment.GetEnvironmentVariable("ARCHIVIADOC_LINGER") ?? "0"))
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        private static void PrintClipboard()
        {
            Console.WriteLine("CLIPBOARD<<" + (Clipboard.ContainsText() ? Clipboard.GetText() : "") + ">>");
        }

        private static void PlayUser()
        {
            Form[] forms = Application.OpenForms.Cast<Form>().ToArray();
            foreach (Form messageBox in forms.Where(f => f.GetType().Name.Contains("MessageBox")))
            {
                FieldInfo textField = messageBox.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Console.WriteLine("MESSAGE<<" + (textField != null ? textField.GetValue(messageBox) : messageBox.Text) + ">>");
                messageBox.DialogResult = DialogResult.Yes;
                return;
            }

            ProgressDialog dialog = forms.OfType<ProgressDialog>().FirstOrDefault(f => f.Visible);
            if (waiting == null && dialog != null)
            {
                waiting = Stopwatch.StartNew();
            }
            if (waiting == null || waiting.Elapsed.TotalSeconds < stepNumber)
            {
                return;
            }

            string step = Environment.GetEnvironmentVariable("ARCHIVIADOC_STEP" + stepNumber++);
            if (step == null)
            {
                return;
            }
            PrintClipboard();
            if (step.StartsWith("text:"))
            {
                Clipboard.SetText(step.Substring(5));
            }
            else if (step.StartsWith("drop:"))
            {
                Clipboard.SetFileDropList(new StringCollection { step.Substring(5) });
            }
            else if (step == "close" && dialog != null)
            {
                dialog.Controls.OfType<Button>().First().PerformClick();
            }
        }
    }
}
