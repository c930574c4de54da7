/*
 * Builds, in code, a fixed-size dialog with two text rows, a bar and a close button, and updates
 * it while the caller's work runs on the UI thread. ReportProgress pumps pending window messages,
 * so the dialog repaints and a click on its button is handled inside that call, which leaves the
 * stopping to whoever reads the flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BraraNex.Aves.ArchiviaDoc
{
    /// <summary>
    /// A small modeless dialog that tells what the program is doing. Its close button asks the
    /// program to stop through MyApp.CloseApplicationAsSoonAsPossible.
    /// </summary>
    public class ProgressDialog : Form
    {
        private readonly Label messageLabel;
        private readonly Label detailLabel;
        private readonly ProgressBar progressBar;
        private readonly Button closeDialogButton;

        public ProgressDialog()
        {
            messageLabel = new Label { Location = new Point(12, 12), Size = new Size(316, 20) };
            detailLabel = new Label { Location = new Point(12, 34), Size = new Size(316, 20) };
            // The marquee shows activity with no known amount and stays until the overload with a
            // percentage is called.
            progressBar = new ProgressBar { Location = new Point(12, 58), Size = new Size(316, 18), Style = ProgressBarStyle.Marquee };
            closeDialogButton = new Button { Location = new Point(253, 84), Size = new Size(75, 23), Text = "Chiudi" };
            closeDialogButton.Click += new EventHandler(this.closeDialogButton_Click);

            this.ClientSize = new Size(340, 116);
            this.Controls.AddRange(new Control[] { messageLabel, detailLabel, progressBar, closeDialogButton });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            // With no control box the title bar offers no way to close the form, so the button is
            // the only way to ask to stop.
            this.ControlBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = MyApp.FullAppTitle;
        }

        public bool CloseDialogButtonVisible
        {
            get { return closeDialogButton.Visible; }
            set { closeDialogButton.Visible = value; }
        }

        public void Show(IWin32Window owner, bool topMost, bool closeDialogButtonVisible)
        {
            this.TopMost = topMost;
            this.CloseDialogButtonVisible = closeDialogButtonVisible;
            // TopMost and the button are set on every call, but Show(owner) runs only while the
            // form is hidden, so a repeated call just updates those two.
            if (!this.Visible)
            {
                this.Show(owner);
            }
        }

        /// <summary>Shows the texts; a null title keeps the current one.</summary>
        public void ReportProgress(string title, string message, string detail)
        {
            if (title != null)
            {
                this.Text = title;
            }
            messageLabel.Text = message;
            detailLabel.Text = detail;
            Application.DoEvents();
        }

        /// <summary>As above, with the progress bar at the given percentage.</summary>
        public void ReportProgress(string title, string message, string detail, int percentage)
        {
            // The bar turns continuous at the first percentage, and no method turns it back to
            // marquee.
            progressBar.Style = ProgressBarStyle.Continuous;
            // A Value outside Minimum to Maximum would throw, so it is clamped: with the default
            // range 0 to 100, 150 gives 100 and -5 gives 0.
            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, percentage));
            ReportProgress(title, message, detail);
        }

        private void closeDialogButton_Click(object sender, EventArgs e)
        {
            // The form stays open, and a second click changes nothing more.
            MyApp.CloseApplicationAsSoonAsPossible = true;
        }
    }
}
