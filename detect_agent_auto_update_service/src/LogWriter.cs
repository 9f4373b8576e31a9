/*
 * Writes timestamped log entries into per-day folders under a Logs directory next to the
 * executable, prunes old logs, and holds the process entry point. Info, Debug and Error filter on
 * LogType and then pass to WriteLog, which opens the day's file, appends one formatted entry and
 * closes the file again. DeleteOldLogFile asks GetOldLogFilePath for dated files and folders older
 * than a cutoff and removes them. File-system failures inside WriteLog and DeleteOldLogFile are
 * caught and discarded. Program.Main hands the service to ServiceBase.Run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;

namespace detect_agent_auto_update_service
{
    public class LogWriter
    {
        private string _rootPath;
        public string LogFileName { get; set; } = "log.txt";
        private LOG_TYPE_ENUM _logType;
        /// <summary>
        /// Stays false if the Logs directory could not be created, and WriteLog then drops every
        /// message without writing anything.
        /// </summary>
        private bool _isReady = false;

        public LOG_TYPE_ENUM LogType
        {
            get { return _logType; }
            set { _logType = value; }
        }

        static LogWriter _instance;
        /// <summary>
        /// Holds the day of month for which the dated folder was last ensured, so Directory.Exists
        /// runs only when the day changes; the initial -1 makes the check run on the first write.
        /// </summary>
        int _lastCreateFileDay = -1;

        public LogWriter()
        {
            this.CreateLogDir();
        }

        private void CreateLogDir()
        {
            try
            {
                this._rootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                if (!Directory.Exists(this._rootPath))
                {
                    Directory.CreateDirectory(this._rootPath);
                }
                this._isReady = true;
            }
            catch { }
        }

        private void WriteLog(string msg, string type, int lineNumber, string callerFunction)
        {
            try
            {
                if (!this._isReady)
                    return;
                DateTime dateTime = DateTime.Now;
                // The folder is named after the local date in yyyy_MM_dd form, the same format
                // GetOldLogFilePath parses when it selects old folders.
                string dateDir = Path.Combine(this._rootPath, dateTime.ToString("yyyy_MM_dd"));
                if (dateTime.Day != this._lastCreateFileDay)
                {
                    if (!Directory.Exists(dateDir))
                    {
                        Directory.CreateDirectory(dateDir);
                    }
                    this._lastCreateFileDay = dateTime.Day;
                }
                string path = Path.Combine(dateDir, this.LogFileName);
                // FileMode.Append creates the file if it is missing and writes at its end; the
                // file is opened for each entry, so no handle is kept between writes.
                using (FileStream fileStream = new FileStream(path, FileMode.Append, FileAccess.Write))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fileStream))
                    {
                        // The text already ends in "\n" and WriteLine adds another line
                        // terminator, so consecutive entries are separated by a blank line.
                        string text = string.Format("[{0}] TIME: {1} - METHOD: {2} - LINE: {3}\n {4}\n", type, dateTime.ToString("HH:mm:ss.fff"), callerFunction, lineNumber, msg);
                        streamWriter.WriteLine(text);
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Info is written for every LogType except ERROR.
        /// </summary>
        public void Info(string msg, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerFunction = null)
        {
            if (this.LogType == LOG_TYPE_ENUM.ERROR)
                return;
            this.WriteLog(msg, "INFO", lineNumber, callerFunction);
        }

        /// <summary>
        /// Debug is written only when LogType is DEBUG.
        /// </summary>
        public void Debug(string msg, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerFunction = null)
        {
            if (this.LogType != LOG_TYPE_ENUM.DEBUG)
                return;
            this.WriteLog(msg, "DEBUG", lineNumber, callerFunction);
        }

        public void Error(string msg, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerFunction = null)
        {
            this.WriteLog(msg, "ERROR", lineNumber, callerFunction);
        }

        /// <summary>
        /// Only the top-level message and the first inner exception's message are recorded; deeper
        /// inner exceptions and stack traces are left out.
        /// </summary>
        public void Error(Exception ex, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerFunction = null)
        {
            string msg = ex.Message;
            if (ex.InnerException != null)
            {
                msg += "\n\nInnerException: " + ex.InnerException.Message;
            }
            this.WriteLog(msg, "ERROR", lineNumber, callerFunction);
        }

        /// <summary>
        /// The cutoff is today's midnight minus maxLogDay days. With maxLogDay 7 and today the
        /// 10th, minDate is the 3rd, so entries dated the 2nd or earlier are removed and the 3rd is
        /// kept, because the comparison is strict.
        /// </summary>
        public void DeleteOldLogFile(int maxLogDay)
        {
            try
            {
                DateTime today = DateTime.Now;
                today = today.Date;
                DateTime minDate = today.AddDays(-maxLogDay);
                foreach (var path in GetOldLogFilePath(minDate))
                {
                    // Paths ending in .txt are top-level files; every other returned path is a
                    // dated folder, which is deleted recursively together with its logs.
                    if (path.EndsWith(".txt"))
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch { }
                        // A file that cannot be deleted is skipped, and the remaining paths are
                        // still processed.
                        continue;
                    }

                    // An exception here goes to the outer handler, which ends this pass and leaves
                    // the remaining paths for a later call.
                    Directory.Delete(path, true);
                }
            }
            catch { }
        }

        private List<string> GetOldLogFilePath(DateTime minDate)
        {
            List<string> oldPaths = new List<string>();
            string rootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            foreach (var path in Directory.GetFiles(rootPath))
            {
                var fileName = Path.GetFileName(path);
                // Only top-level files named ServiceLog_ plus a date plus .txt are considered.
                if (!fileName.StartsWith("ServiceLog_") || !fileName.EndsWith(".txt"))
                    continue;
                string dateStr = fileName.Replace("ServiceLog_", "").Replace(".txt", "");
                // Names whose remainder does not parse exactly as yyyy_MM_dd are skipped, so
                // unrelated files are never picked.
                if(!ParseDateTime(dateStr, "yyyy_MM_dd", out var date))
                    continue;
                if (date < minDate)
                    oldPaths.Add(path);
            }
            foreach (var path in Directory.GetDirectories(rootPath))
            {
                string dateStr = Path.GetFileName(path);
                if (!ParseDateTime(dateStr, "yyyy_MM_dd", out var date))
                    continue;
                if (date < minDate)
                    oldPaths.Add(path);
            }
            return oldPaths;
        }
        
        private bool ParseDateTime(string dateStr, string format, out DateTime val)
        {
            // InvariantCulture keeps the parse independent of the machine's culture settings.
            return DateTime.TryParseExact(dateStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out val);
        }

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public static LogWriter Instance => _instance = _instance ?? new LogWriter();
    }

    static class Program
    {
        /// <summary>
        /// 해당 애플리케이션의 주 진입점입니다.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run blocks until the service stops.
            ServiceBase.Run(new ServiceBase[]
            {
                new DetectAgentAutoUpdateService()
            });
        }
    }
}
