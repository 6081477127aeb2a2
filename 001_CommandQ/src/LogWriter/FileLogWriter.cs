using System;
using System.IO;

namespace LogWriter
{
    /// <summary>
    /// Appends timestamped lines to one log file a day under
    /// CommonApplicationData\JalleTro\OPPT\Logs, the folder the logging utility collects. Safe to
    /// call from several threads.
    /// </summary>
    public class FileLogWriter : ILogWriter
    {
        private static readonly object _lock = new object();
        private readonly string _folder;

        public FileLogWriter()
        {
            _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalleTro", "OPPT", "Logs");
        }

        public void DebugLog(string message)
        {
            Write("DEBUG", message);
        }

        public void ErrorLog(string message)
        {
            Write("ERROR", message);
        }

        public void ExceptionLog(string message)
        {
            Write("EXCEPTION", message);
        }

        private void Write(string level, string message)
        {
            DateTime now = DateTime.Now;
            string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] {2}{3}", now, level, message, Environment.NewLine);
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(_folder);
                    File.AppendAllText(Path.Combine(_folder, string.Format("SyvoVo_{0:yyyyMMdd}.log", now)), line);
                }
                catch (Exception)
                {
                    // A log line that cannot be written must not stop the command that logs it.
                }
            }
        }
    }
}
