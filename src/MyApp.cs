using System.IO;
using Aves.Net.Tools.SDK.Core.Logging;

namespace BraraNex.Aves.ArchiviaDoc
{
    public static class MyApp
    {
        private static ProgressDialog progressDialog;

        /// <summary>Set by a caller that wants no message box; nothing in the program sets it.</summary>
        public static bool ConsoleMode;

        /// <summary>Set by the progress dialog's close button; MainHiddenForm reads and resets it.</summary>
        public static bool CloseApplicationAsSoonAsPossible;

        public static readonly Logger Logs = new Logger(Path.Combine(AvesTempDirPath, "ArchiviaDoc.log"));

        public static string FullAppTitle
        {
            get { return "ArchiviaDoc " + typeof(MyApp).Assembly.GetName().Version; }
        }

        /// <summary>The program's temp folder, created whenever it is asked for.</summary>
        public static string AvesTempDirPath
        {
            get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ArchiviaDoc")).FullName; }
        }

        public static ProgressDialog ProgressDialog
        {
            get
            {
                if (progressDialog == null || progressDialog.IsDisposed)
                {
                    progressDialog = new ProgressDialog();
                }
                return progressDialog;
            }
        }
    }
}
