using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace BraraNex.Aves.ArchiviaDoc
{
    [DesignerGenerated()]
    public partial class MainForm : System.Windows.Forms.Form
    {

        public MainForm()
        {
            Load += Form_Load;
            clipManager = new AvesClipboard.Manager();

            // Questa chiamata è richiesta dalla finestra di progettazione.
            InitializeComponent();
        }

        // Attenzione: la procedura seguente è richiesta da Progettazione Windows Form
        // Può essere modificata in Progettazione Windows Form.
        // Non modificarla nell'editor del codice.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(121, 49);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "MainForm";
            this.Text = "MainForm";
            this.ResumeLayout(false);
        }

        // Metodo di override di Dispose per rimuovere l'elenco componenti.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // Necessario per la finestra di progettazione.
        private System.ComponentModel.IContainer components;
    }
}
