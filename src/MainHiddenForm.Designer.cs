using Microsoft.VisualBasic;
using System.Windows.Forms;

namespace BraraNex.Aves.ArchiviaDoc
{
	[Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
	public partial class MainHiddenForm : Form
	{
		private System.ComponentModel.IContainer components;
	}
}
