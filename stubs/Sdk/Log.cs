// Stand-in for the maker's log library (TORREBEX.Log), written from its callers in the library:
// a logger appends one line per call to a file under its LogDir.
using System;
using System.IO;

namespace TORREBEX.Log
{
    /// <summary>
    /// Each HsLogger call appends one line, stamped with time, level and source, to a file named by
    /// log type and date under the application's log folder, creating the folder first; one static
    /// lock orders writes across instances.
    /// </summary>
    public enum HSLogType
    {
        Application,
        Upgrade
    }

    public enum HSLogLevel
    {
        Normal,
        Debug
    }

    public interface IHsLogger
    {
        string LogDir { get; }

        void LogInfo(string message, string source);

        void LogWarn(string message, string source);

        void LogError(string message, string source);

        void LogException(Exception ex, string source);

        void LogException(Exception ex, string source, HSLogLevel level);
    }

    public class HsLogger : IHsLogger
    {
        private static readonly object fileLock = new object();
        private readonly HSLogType logType;

        public HsLogger(HSLogType logType)
        {
            this.logType = logType;
            LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log") + Path.DirectorySeparatorChar;
        }

        public string LogDir { get; private set; }

        public void LogInfo(string message, string source)
        {
            Write("INFO", message, source);
        }

        public void LogWarn(string message, string source)
        {
            Write("WARN", message, source);
        }

        public void LogError(string message, string source)
        {
            Write("ERROR", message, source);
        }

        public void LogException(Exception ex, string source)
        {
            LogException(ex, source, HSLogLevel.Normal);
        }

        public void LogException(Exception ex, string source, HSLogLevel level)
        {
            Write(level == HSLogLevel.Debug ? "DEBUG" : "ERROR", ex == null ? string.Empty : ex.ToString(), source);
        }

        private void Write(string level, string message, string source)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, level, source, message, Environment.NewLine);
            lock (fileLock)
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, string.Format("{0}_{1:yyyyMMdd}.log", logType, DateTime.Now)), line);
            }
        }
    }
}
