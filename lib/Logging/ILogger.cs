using System;

namespace Logging.Interfaces
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Warn(Exception exception, string message);
        void Error(string message);
        void Error(Exception exception, string message);
        void Fatal(Exception exception, string message);

        /// <summary>
        /// In production a level below Info is raised to Info, unless forced.
        /// </summary>
        void ChangeLevel(LogLevel level, bool force, bool isProduction);
    }
}
