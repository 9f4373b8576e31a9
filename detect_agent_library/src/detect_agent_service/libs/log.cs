using System;
using System.IO;

namespace detect_agent_service.libs
{
    /// <summary>
    /// Appends timestamped lines to Logs\ServiceLog_yyyy_MM_dd.txt under the application base
    /// directory, the name the auto-update service deletes after 30 days. Failures are
    /// swallowed, so logging never throws to callers.
    /// </summary>
    public static class log
    {
        private static readonly object _lock = new object();

        public static void WriteToFileLog(string message)
        {
            try
            {
                DateTime now = DateTime.Now;
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                string path = Path.Combine(dir, "ServiceLog_" + now.ToString("yyyy_MM_dd") + ".txt");
                lock (_lock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(path, now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
