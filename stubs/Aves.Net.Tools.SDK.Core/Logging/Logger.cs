// Stand-in for the maker's Aves.Net.Tools.SDK.Core library: only the members ArchiviaDoc calls.
using System;
using System.IO;

namespace Aves.Net.Tools.SDK.Core.Logging
{
    /// <summary>Appends timestamped lines to a log file.</summary>
    public class Logger
    {
        private readonly string logFilePath;

        public Logger(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        public void AppendDebug(string text)
        {
            Append("DEBUG", text);
        }

        public void AppendInfo(string text)
        {
            Append("INFO", text);
        }

        public void AppendAlert(string text)
        {
            Append("ALERT", text);
        }

        public void AppendFormatDebug(string format, params object[] args)
        {
            Append("DEBUG", string.Format(format, args));
        }

        public void AppendError(Exception ex)
        {
            AppendError(ex, false);
        }

        public void AppendError(Exception ex, bool withStackTrace)
        {
            AppendError(string.Empty, ex, withStackTrace);
        }

        public void AppendError(string text, Exception ex)
        {
            AppendError(text, ex, false);
        }

        /// <summary>The text, the exception's type and message and, when asked, its stack trace.</summary>
        public void AppendError(string text, Exception ex, bool withStackTrace)
        {
            string details = withStackTrace ? ex.ToString() : ex.GetType().FullName + ": " + ex.Message;
            Append("ERROR", (text + " " + details).Trim());
        }

        private void Append(string level, string text)
        {
            lock (this)
            {
                File.AppendAllText(logFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, text, Environment.NewLine));
            }
        }
    }
}
