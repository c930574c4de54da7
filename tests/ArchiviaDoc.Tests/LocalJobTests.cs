/*
 * Each test makes its own ProgramRun folder, writes a request file whose @ rows steer the program,
 * and runs it. The test host is used when a message box must be answered or the clipboard fed by
 * steps. The plain program is used when the request needs neither. Results are checked from
 * outside only: the zip and its one entry read with the derived password, the MESSAGE and
 * CLIPBOARD lines the host printed, the log, and the files left in the temp folder.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ArchiviaDoc.Tests
{
    /// <summary>The requests archived on this side: a copied file or text, the request's own text, a named file, an import, a copy to @COPI, and bad starts.</summary>
    public class LocalJobTests
    {
        // passwordKEY("PROVA") by hand: P+34 'r', R+15 'a', O-4 'K', V-4 'R', A+15 'P'.
        private const string PROVA_PASSWORD = "raKRP";

        [Fact]
        public void ArchivesACopiedFileAndRemovesTheTempCopy()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string doc = run.Write("doc.pdf", "contenuto del documento");
                run.Write("REQ.AVE", "@PERC=" + run.Dir + "/out\n@DATA=2026\n@NOME=PROVA\n");

                // The drop step copies doc.pdf to the clipboard once the progress dialog waits,
                // and the host answers the message box that follows.
                string output = run.Run(true, "REQ.AVE", "drop:" + doc);

                // @PERC names the root and each @DATA row adds a folder below it, so the zip lands
                // in out/2026, named after @NOME.
                string zip = Path.Combine(run.Dir, "out", "2026", "PROVA.zip");
                Assert.Equal("contenuto del documento", ProgramRun.ReadZip(zip, "doc.pdf", PROVA_PASSWORD));
                // A password one letter off fails to open the entry, which shows the entry is
                // encrypted.
                Assert.Throws<ZipException>(() => ProgramRun.ReadZip(zip, "doc.pdf", "raKRQ"));
                Assert.Contains("MESSAGE<<Documento archiviato:\nFILE: " + doc, output);
                // The program works on a copy in its temp folder: the copy is deleted after
                // archiving, while the dropped original stays.
                Assert.False(File.Exists(Path.Combine(run.TempDir, "doc.pdf")));
                Assert.True(File.Exists(doc));
            }
        }

        [Fact]
        public void KeepsTheCopiedFileWhenTheZipCannotBeWritten()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string doc = run.Write("doc.pdf", "contenuto del documento");
                run.Write("REQ.AVE", "@PERC=" + run.Dir + "\n@NOME=PROVA\n");
                // A folder named PROVA.zip where the zip should go makes writing it fail.
                Directory.CreateDirectory(Path.Combine(run.Dir, "PROVA.zip"));

                string output = run.Run(true, "REQ.AVE", "drop:" + doc);

                Assert.Contains("MESSAGE<<Errore compressione file:", output);
                Assert.DoesNotContain("Documento archiviato", output);
                // The host prints the clipboard before each step and at the end, so no
                // @AVES=ARCHIVIA in its output means the program never put that answer there.
                Assert.DoesNotContain("@AVES=ARCHIVIA", output);
                // After the failure the temp copy is kept.
                Assert.True(File.Exists(Path.Combine(run.TempDir, "doc.pdf")));
            }
        }

        [Fact]
        public void ArchivesCopiedTextButNotAProtocolMessage()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Write("REQ.AVE", "@PERC=" + run.Dir + "\n@NOME=PROVA\n");

                // The first step puts a protocol answer on the clipboard, which must be passed
                // over; only the second, plain text is archived.
                string output = run.Run(true, "REQ.AVE", "text:@AVES=ARCHIVIA", "text:testo copiato");

                // Copied text goes in as one entry named after @NOME with .TXT.
                string text = ProgramRun.ReadZip(Path.Combine(run.Dir, "PROVA.zip"), "PROVA.TXT", PROVA_PASSWORD);
                Assert.Equal("testo copiato", text);
                Assert.Contains("MESSAGE<<Documento archiviato:\nTESTO", output);
            }
        }

        [Fact]
        public void ArchivesTheRequestsOwnTextFromATxtRequest()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Write("REQ.TXT", "@PERC=" + run.Dir + "\n@NOME=NOTA\n@AUTO=\n@TESTO\nriga uno\nriga due\n");

                // Runs without the host, so a message box or a clipboard wait would hang until
                // Finish kills the process and fails; the request must end on its own.
                run.Run(false, "REQ.TXT");

                // passwordKEY("NOTA"): N+34 'p', O+15 '^', T-4 'P', A-4 '='.
                string text = ProgramRun.ReadZip(Path.Combine(run.Dir, "NOTA.zip"), "NOTA.TXT", "p^P=");
                // Every row after @TESTO is kept, line ends included.
                Assert.Equal("riga uno\nriga due\n", text);
            }
        }

        [Fact]
        public void ArchivesANamedFileAtOnceUnderPercAndData()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string doc = run.Write("fattura.pdf", "fattura");
                run.Write("REQ.AVE", "@PERC=" + run.Dir + "/archivio\n@DATA=2026\n@DATA=12\n@NOME=PROVA\n@AUTO=" + doc + "\n");

                run.Run(false, "REQ.AVE");

                // Two @DATA rows nest in the order given, archivio/2026/12.
                string zip = Path.Combine(run.Dir, "archivio", "2026", "12", "PROVA.zip");
                Assert.Equal("fattura", ProgramRun.ReadZip(zip, "fattura.pdf", PROVA_PASSWORD));
                Assert.True(File.Exists(doc));
            }
        }

        [Fact]
        public void ImportsTheArchivedSpreadsheetThroughExcel()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string sheet = run.Write("dati.xls", "a\tb\n1\t2\n");
                run.Write("REQ.AVE", "@PERC=" + run.Dir + "\n@NOME=PROVA\n@AUTO=" + sheet + "\n@IMPOR\n");

                run.Run(false, "REQ.AVE");

                Assert.True(File.Exists(Path.Combine(run.Dir, "PROVA.zip")));
                // So the text file in the temp folder, the sheet's name with .TXT, must equal the
                // sheet's content.
                Assert.Equal("a\tb\n1\t2\n", File.ReadAllText(Path.Combine(run.TempDir, "dati.TXT")));
            }
        }

        [Fact]
        public void CopiesACopiedFileToThePathOfCopi()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string source = run.Write("origine.bin", "dati da copiare");
                string copy = Path.Combine(run.Dir, "copia.bin");
                run.Write("REQ.AVE", "@COPI=" + copy + "\n");

                // The request has only @COPI: no @PERC or @NOME is needed for the copy.
                string output = run.Run(true, "REQ.AVE", "drop:" + source);

                Assert.Contains("MESSAGE<<Copia il file che vuoi archiviare>>", output);
                Assert.Equal("dati da copiare", File.ReadAllText(copy));
            }
        }

        [Theory]
        [InlineData("", "ALERT] Percorso del file di input non specificato")]
        [InlineData("REQ.DOC", "ALERT] Il file di input specificato non ha un estensione valida.")]
        [InlineData("MANCA.AVE PAROLA", "ALERT] Il percorso del file specificato in input (MANCA.AVE) non è valido o non esiste.")]
        public void RefusesABadStart(string args, string logLine)
        {
            using (ProgramRun run = new ProgramRun())
            {
                // REQ.DOC holds a full request, so the second case is refused for its extension
                // alone; in the third, the word after MANCA.AVE stays out of the path the log
                // names.
                run.Write("REQ.DOC", "@PERC=" + run.Dir + "\n@NOME=PROVA\n@AUTO=\n@TESTO\nx\n");

                // The host answers any message box, so a refusal that shows one still lets the
                // program end.
                run.Run(true, args);

                Assert.Contains(logLine, run.Log);
                Assert.False(File.Exists(Path.Combine(run.Dir, "PROVA.zip")));
            }
        }

        [Fact]
        public void AnEmptyWaitCancelledFromTheProgressDialogLeavesNoZip()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Write("REQ.AVE", "@PERC=" + run.Dir + "\n@NOME=PROVA\n");

                // With nothing dropped, the close step clicks the dialog's button, and the host
                // answers Yes to the confirmation, which cancels the job.
                string output = run.Run(true, "REQ.AVE", "close");

                Assert.Contains("MESSAGE<<Annullare l'archiviazione del documento?>>", output);
                Assert.Contains("Archiviazione annullata dall'utente", run.Log);
                Assert.False(File.Exists(Path.Combine(run.Dir, "PROVA.zip")));
            }
        }

        [Fact]
        public void NoZipWhenTheFileToArchiveIsMissing()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Write("REQ.AVE", "@PERC=" + run.Dir + "\n@NOME=PROVA\n@AUTO=" + run.Dir + "/manca.pdf\n");

                run.Run(false, "REQ.AVE");

                // The log names both the missing file and the zip meant for it, and no empty zip
                // is left behind.
                Assert.Contains("manca.pdf' in '" + run.Dir + "/PROVA.zip' non esiste; archiviazione annullata.", run.Log);
                Assert.False(File.Exists(Path.Combine(run.Dir, "PROVA.zip")));
            }
        }
    }
}
