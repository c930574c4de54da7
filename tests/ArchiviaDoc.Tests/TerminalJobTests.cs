/*
 * These tests drive the program through ProgramRun: each writes a request file into a run's
 * directory, runs the program on it with scripted steps ("text:", "close", "drop:"), and then
 * checks the printed output, the log and the files on disk. The copy test runs two instances at
 * once. The terminal side is started in the background and polled through its log until it reports
 * that its request is done. Only then is the client side run with a dropped file, and the terminal
 * side is finished last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ArchiviaDoc.Tests
{
    /// <summary>The requests that cross to the terminal side through the clipboard: sent, served on the client, and a file copied back.</summary>
    public class TerminalJobTests
    {
        [Fact]
        public void SendsTheRequestAndEndsOnArchivia()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string request = run.Write("REQ.AVE", "@AVES=LOCALE\n@PERC=C:\\ARCHIVIO\n@AVES=?\n@NOME=PROVA\n@DATA=2026");

                string output = run.Run(true, "REQ.AVE", "text:@AVES=ARCHIVIA");

                Assert.StartsWith("CLIPBOARD<<@AVES=LOCALE\n@AVES=ARCHIV\n@VERSIONE=1.0.0\n@PERC=C:\\ARCHIVIO\n@AVES=LOCALENC\n@NOMD=PROVA\n@DATA=2026>>\n", output);
                Assert.False(File.Exists(request));
                Assert.Contains("Dati correttamente trasmessi", run.Log);
            }
        }

        [Theory]
        [InlineData("text:@AVES=ANNULLAT", "MESSAGE<<Archiviazione anullata a causa dei seguenti problemi:\n\n- Il client ha annullato l'operazione")]
        [InlineData("close", "MESSAGE<<Operazione annullata dall'utente")]
        public void EndsWithoutArchiviaWhenCancelled(string step, string message)
        {
            using (ProgramRun run = new ProgramRun())
            {
                string request = run.Write("REQ.AVE", "@AVES=LOCALE\n@NOME=PROVA\n");

                string output = run.Run(true, "REQ.AVE", step);

                Assert.Contains(message, output);
                Assert.True(File.Exists(request));
            }
        }

        [Fact]
        public void ServesATerminalRequestAndAnswersArchivia()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // @PERC points at the run directory, so the archive PROVA.zip lands there, and the
                // text after @TESTO is expected back as PROVA.TXT inside it.
                run.Write("RECV.TMP", "@AVES=ARCHIV\n@VERSIONE=1.0.0\n@PERC=" + run.Dir + "\n@NOMD=PROVA\n@AUTO=\n@TESTO\ndal terminale\n");

                string output = run.Run(true, "RECV.TMP @LOCALE");

                Assert.EndsWith("CLIPBOARD<<@AVES=ARCHIVIA>>\n", output);
                Assert.Equal("dal terminale\n", ProgramRun.ReadZip(Path.Combine(run.Dir, "PROVA.zip"), "PROVA.TXT", "raKRP"));
            }
        }

        [Fact]
        public void CopiesAFileThroughTheTerminalToCopiOnly()
        {
            using (ProgramRun terminal = new ProgramRun())
            using (ProgramRun client = new ProgramRun())
            {
                // The fixed seed gives the same 5000 bytes on every run.
                byte[] content = new byte[5000];
                new Random(10).NextBytes(content);
                string source = Path.Combine(client.Dir, "origine.bin");
                File.WriteAllBytes(source, content);
                string copy = Path.Combine(terminal.Dir, "copia.bin");
                terminal.Write("REQ.AVE", "@AVES=LOCALE\n@COPI=" + copy + "\n");
                client.Write("RECV.TMP", "@AVES=ARCHIV\n@COPI=" + copy + "\n");
                client.LingerSeconds = 4;

                Process terminalSide = terminal.Start(true, "REQ.AVE");
                // The client side must run only after the terminal side has logged this line, so
                // the two steps happen in order.
                WaitForLog(terminal, "Archiviazione in T.S. => Terminata");
                client.Run(true, "RECV.TMP @LOCALE", "drop:" + source);
                ProgramRun.Finish(terminalSide);

                Assert.Equal(content, File.ReadAllBytes(copy));
                // The copy must appear only at the @COPI path on the terminal side, not in the
                // client's own directory.
                Assert.False(File.Exists(Path.Combine(client.Dir, "copia.bin")));
            }
        }

        [Fact]
        public void RefusesAReplyForAnotherPathThanCopi()
        {
            using (ProgramRun run = new ProgramRun())
            {
                string copy = Path.Combine(run.Dir, "copia.bin");
                string other = Path.Combine(run.Dir, "altro.bin");
                run.Write("REQ.AVE", "@AVES=LOCALE\n@COPI=" + copy + "\n");

                // The reply names an @IMDF path other than the request's @COPI, so neither path
                // may end up with a file.
                run.Run(true, "REQ.AVE", "text:@AVES=ARBKDATA\n@IMDF=" + other + "\n\nZGF0aQ==\n");

                Assert.False(File.Exists(other));
                Assert.False(File.Exists(copy));
            }
        }

        private static void WaitForLog(ProgramRun run, string line)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The && checks that the log file exists before its text is read. The loop polls every
            // 200 ms and fails after 30 seconds.
            while (!(File.Exists(Path.Combine(run.TempDir, "ArchiviaDoc.log")) && run.Log.Contains(line)))
            {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "the terminal side did not send its request");
                Thread.Sleep(200);
            }
        }
    }
}
