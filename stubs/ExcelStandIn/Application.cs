// Stand-in for Excel's automation server, a host program that is not rebuilt here. Under Mono,
// Interaction.CreateObject("Excel.Application") creates this class from the program's folder.
// It holds only what importaXLS calls late-bound; SaveAs writes the opened workbook's content as text.
using System.IO;
using System.Runtime.InteropServices;

namespace ExcelStandIn
{
    [ProgId("Excel.Application")]
    public class Application
    {
        private readonly Workbooks workbooks;

        public Application()
        {
            workbooks = new Workbooks();
        }

        public Workbooks Workbooks
        {
            get { return workbooks; }
        }

        public Workbook ActiveWorkbook
        {
            get { return workbooks.Active; }
        }

        /// <summary>Excel ends its server process here; the stand-in runs in the caller's process, so nothing is left to end.</summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        internal Workbook Active;

        public Workbook Open(string fileName)
        {
            Active = new Workbook(File.ReadAllText(fileName));
            return Active;
        }
    }

    public class Workbook
    {
        private readonly string content;

        internal Workbook(string content)
        {
            this.content = content;
        }

        public void SaveAs(string fileName, object fileFormat)
        {
            File.WriteAllText(fileName, content);
        }

        public void Close(bool saveChanges)
        {
        }
    }
}
