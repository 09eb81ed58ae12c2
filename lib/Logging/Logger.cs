using System;
using System.IO;
using Logging.Interfaces;

namespace Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    /// <summary>
    /// Writes a timestamped line for each message at or above its level to the console, and appends it
    /// to the log file when one is given.
    /// </summary>
    public class Logger : ILogger, IDisposable
    {
        private readonly object _lock = new object();
        private StreamWriter _file;

        public Logger(string logFilePath, LogLevel level)
        {
            Level = level;
            if (!string.IsNullOrEmpty(logFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFilePath)));
                _file = new StreamWriter(logFilePath, true) { AutoFlush = true };
            }
        }

        public LogLevel Level { get; private set; }

        public void Debug(string message) => Write(LogLevel.Debug, message, null);
        public void Info(string message) => Write(LogLevel.Info, message, null);
        public void Warn(string message) => Write(LogLevel.Warn, message, null);
        public void Warn(Exception exception, string message) => Write(LogLevel.Warn, message, exception);
        public void Error(string message) => Write(LogLevel.Error, message, null);
        public void Error(Exception exception, string message) => Write(LogLevel.Error, message, exception);
        public void Fatal(Exception exception, string message) => Write(LogLevel.Fatal, message, exception);

        public void ChangeLevel(LogLevel level, bool force, bool isProduction)
        {
            Level = isProduction && !force && level < LogLevel.Info ? LogLevel.Info : level;
        }

        private void Write(LogLevel level, string message, Exception exception)
        {
            if (level < Level)
            {
                return;
            }

            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}";
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }

            lock (_lock)
            {
                Console.WriteLine(line);
                _file?.WriteLine(line);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _file?.Dispose();
                _file = null;
            }
        }
    }
}
