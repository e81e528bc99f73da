using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// Writes every step and every tool output line to C4Updater.log in the temp folder, one
    /// entry a call.
    /// </summary>
    public class Logger
    {
        private static Logger _instance;
        private static readonly object fileLock = new object();
        private readonly string logPath = Path.Combine(Path.GetTempPath(), "C4Updater.log");

        private Logger()
        {
        }

        public static Logger GetLogger()
        {
            lock (fileLock)
            {
                if (_instance == null)
                {
                    _instance = new Logger();
                }
                return _instance;
            }
        }

        /// <param name="print">true also prints the entry on the console.</param>
        public void Print(string text, bool print = false)
        {
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text;
            lock (fileLock)
            {
                File.AppendAllText(logPath, entry + Environment.NewLine);
            }
            if (print)
            {
                Console.WriteLine(entry);
            }
        }
    }
}
