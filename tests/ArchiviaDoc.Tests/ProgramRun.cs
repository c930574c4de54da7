using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArchiviaDoc.Tests
{
    /// <summary>
    /// A temp folder for one test, and the built program (or the test host that runs the program's
    /// Main) started in it as its users start it: mono, MONO_IOMAP=all, the Xvfb display.
    /// The program upper-cases its command line, so request files are named in upper case and
    /// given relative to the folder.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "archiviadoc-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>How long the test host keeps serving the clipboard after the program ends.</summary>
        public int LingerSeconds;

        public ProgramRun()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
        }

        public string TempDir
        {
            get { return Path.Combine(Dir, "tmp", "ArchiviaDoc"); }
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(TempDir, "ArchiviaDoc.log")); }
        }

        public string Write(string name, string content)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>Starts ArchiviaDoc.exe, or with host the test host, and gives its process.</summary>
        public Process Start(bool host, string args, params string[] steps)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, host ? "ArchiviaDoc.TestHost.exe" : "ArchiviaDoc.exe") + "\" " + args)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(Dir, "tmp");
            info.EnvironmentVariables["ARCHIVIADOC_LINGER"] = LingerSeconds.ToString();
            for (int i = 0; i < steps.Length; i++)
            {
                info.EnvironmentVariables["ARCHIVIADOC_STEP" + (i + 1)] = steps[i];
            }
            return Process.Start(info);
        }

        /// <summary>Runs to the end and gives what it printed; fails on a hang or a non-zero exit.</summary>
        public string Run(bool host, string args, params string[] steps)
        {
            return Finish(Start(host, args, steps));
        }

        public static string Finish(Process process)
        {
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                Assert.Fail("the program did not end");
            }
            Assert.Equal(0, process.ExitCode);
            return output.Result.Replace("\r\n", "\n");
        }

        /// <summary>The text of the zip's one entry, read with the password; checks the entry's name.</summary>
        public static string ReadZip(string zipPath, string entryName, string password)
        {
            using (ZipFile zip = new ZipFile(zipPath) { Password = password })
            {
                Assert.Equal(1, (int)zip.Count);
                Assert.Equal(entryName, zip[0].Name);
                using (StreamReader reader = new StreamReader(zip.GetInputStream(zip[0])))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
