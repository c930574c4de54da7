using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BraraNex.Aves.ArchiviaDoc
{
    /// <summary>
    /// Used by MainForm for a request to the terminal side: puts the rows of NomeFile on the
    /// clipboard and waits, modal, until the other side answers @AVES=ARCHIVIA or @AVES=ANNULLAT,
    /// or for 5 minutes at most. NomeFile stays in place.
    /// </summary>
    public class ProgressForm : Form
    {
        private const int TIMEOUT_MINUTES = 5;

        private readonly Timer waitTimer;
        private DateTime startTime;

        public ProgressForm()
        {
            waitTimer = new Timer { Interval = 500 };
            waitTimer.Tick += new EventHandler(this.waitTimer_Tick);
            this.Controls.Add(new Label { Location = new Point(12, 12), Size = new Size(276, 20), Text = "Trasmissione in corso, in attesa del client..." });
            this.ClientSize = new Size(300, 44);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = MyApp.FullAppTitle;
            this.Load += new EventHandler(this.ProgressForm_Load);
        }

        public string NomeFile { get; set; }

        private void ProgressForm_Load(object sender, EventArgs e)
        {
            Clipboard.SetText(File.ReadAllText(NomeFile).TrimEnd());
            startTime = DateTime.Now;
            waitTimer.Start();
        }

        private void waitTimer_Tick(object sender, EventArgs e)
        {
            string clipboardData = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
            if (clipboardData.StartsWith("@AVES=ARCHIVIA") || clipboardData.StartsWith("@AVES=ANNULLAT") ||
                DateTime.Now.Subtract(startTime).TotalMinutes > TIMEOUT_MINUTES)
            {
                waitTimer.Stop();
                this.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                waitTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
