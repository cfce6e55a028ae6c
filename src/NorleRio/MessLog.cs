using System;
using System.IO;

namespace NorleRio
{
    /// <summary>
    /// The message log: every Flush appends one timestamped line at once to a log file in the
    /// program's folder. Safe to call from several threads.
    /// </summary>
    public class MessLog
    {
        private string fileName;
        private object fLock = new object();

        public MessLog(string logName)
        {
            fileName = Path.Combine(ApplicationPath(), logName + ".log");
        }

        /// <summary>
        /// The program's folder without a trailing separator.
        /// </summary>
        public static string ApplicationPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        public void Flush(string format, params object[] args)
        {
            Flush(string.Format(format, args));
        }
        public void Flush(string msg)
        {
            lock (fLock)
            {
                try
                {
                    File.AppendAllText(fileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, msg, Environment.NewLine));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
