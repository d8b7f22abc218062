/*
 * Writes the agent's diagnostic log, one line per call, under the local application data folder.
 * Info, Warn and Error all go through Write, which builds the line and appends it under a lock,
 * swallowing every exception.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Elsa.PasswordAgent
{
    /// <summary>
    /// Appends one line per call to PasswordAgent.log under LocalApplicationData\Elsa\PasswordAgent.
    /// Logging never throws.
    /// </summary>
    internal static class PasswordAgentLog
    {
        private static readonly object s_lock = new object();
        /// <summary>
        /// Read once; the watcher and the agent run from the same executable and write the same
        /// file, so the id tells their lines apart.
        /// </summary>
        private static readonly int s_processId = Process.GetCurrentProcess().Id;

        public static string LogFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Elsa",
                    "PasswordAgent",
                    "PasswordAgent.log");
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                // A round-trip UTC timestamp, the level, the process id in brackets, the message
                // and, if given, the exception's full text.
                string line =
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + level +
                    " [" + s_processId.ToString(CultureInfo.InvariantCulture) + "] " + message +
                    (exception == null ? string.Empty : " " + exception);
                string path = LogFilePath;
                // The lock orders appends only within this process; other processes writing the
                // file are not held off.
                lock (s_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Replacing Environment.NewLine keeps a multi-line exception on one log line.
                    File.AppendAllText(path, line.Replace(Environment.NewLine, " | ") + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
