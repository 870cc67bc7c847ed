using System;
using System.Diagnostics;
using System.IO;

namespace NorsaRex
{
    /// <summary>
    /// The portal's log: one dated line for each message, appended to LogFilePath. A failure to
    /// write it never stops the portal.
    /// </summary>
    public static class Logger
    {
        public static string LogFilePath = "";

        public static void StartLogging()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
            }
            catch
            { }
        }

        /// <summary>
        /// Writes "{date} - {message}", as the patch bot writes its own log.
        /// </summary>
        public static void Log(string a_message)
        {
            var logLine = string.Format("{0} - {1}\r\n", DateTime.Now.ToString(), a_message);
            try
            {
                File.AppendAllText(LogFilePath, logLine);
            }
            catch
            { }
        }

        public static void ShowLog()
        {
            Process.Start(new ProcessStartInfo(LogFilePath));
        }

        public static void ShowLogDirectory()
        {
            Process.Start(new ProcessStartInfo(Path.GetDirectoryName(LogFilePath)));
        }
    }
}
