/*
 * Appends error entries to Error.log in the application base directory in UTF-8, each one a
 * timestamped message line followed by a detail line.
 */
using System;
using System.IO;
using System.Text;

namespace Share.Statics
{
    public class Static
    {
        /// <summary>
        /// Shared by all callers, so appends from threads of this process do not interleave.
        /// </summary>
        private static readonly object logLock = new object();

        public class ErrorLog
        {
            public string s_Detail;
            public string s_Message;

            public ErrorLog(string detail, string message)
            {
                s_Detail = detail;
                s_Message = message;
            }
        }

        public static void WriteLog(ErrorLog log)
        {
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error.log");
            lock (logLock)
            {
                File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + log.s_Message + Environment.NewLine + log.s_Detail + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
