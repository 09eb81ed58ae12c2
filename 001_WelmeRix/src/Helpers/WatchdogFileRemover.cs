using System;
using System.IO;
using System.Windows;
using Logging.Interfaces;
using Util;

namespace WelmeRix.Helpers
{
    /// <summary>
    /// Keeps a folder empty by clearing it on start and again each time a file is created in it.
    /// </summary>
    internal class WatchdogFileRemover : IDisposable
    {
        private readonly ILogger _logger;
        private string _path;
        private FileSystemWatcher _watcher;
        private bool _started;
        private bool _isDisposed;

        public WatchdogFileRemover(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _path = string.Empty;
        }

        /// <summary>
        /// Only the first call takes effect until Stop. A null or empty path, or the assembly
        /// folder itself, is logged and refused, yet the call still counts as started.
        /// </summary>
        public void Start(string path)
        {
            if (_started) return;

            _started = true;
            _path = path;

            if (string.IsNullOrEmpty(_path))
            {
                _logger.Error("Could not start watchdog file watcher");
                return;
            }

            if (string.IsNullOrEmpty(_path) ||
                FileSystem.AssemblyDirectory.Equals(_path, StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.Error("Watchdog file path is same as executing assembly path");
                return;
            }

            _logger.Debug($"Starting file system watcher for directory {_path}");
            // The folder is created first because the FileSystemWatcher constructor throws for a
            // missing directory.
            if (!Directory.Exists(_path)) Directory.CreateDirectory(_path);
            // A watcher left from before a Stop is disposed, so it raises no more events.
            _watcher?.Dispose();
            _watcher = new FileSystemWatcher(_path)
            {
                EnableRaisingEvents = true
            };

            // The handler is attached before the first cleanup, so a file created in between is
            // removed too.
            _watcher.Created += WatcherOnCreated;

            RemoveFilesFromDir();
        }

        public void Stop()
        {
            if (!_started) return;
            _started = false;

            // Stop only detaches the handler; the watcher stays alive until the next Start or Dispose.
            if (_watcher != null) _watcher.Created -= WatcherOnCreated;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _watcher?.Dispose();
                    _watcher = null;
                }

                _isDisposed = true;
            }
        }

        private void WatcherOnCreated(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            _logger.Info("File added to watchdog dir");
            RemoveFilesFromDir();
            _logger.Info("Files deleted from watchdog dir");
        }

        private void RemoveFilesFromDir()
        {
            var directory = new DirectoryInfo(_path);

            var files = directory.GetFiles();
            foreach (var file in files)
            {
                _logger.Debug("Wait for file to be deleted on dispatcher thread");
                // Each delete runs synchronously on the UI thread at Send priority, blocking the
                // calling thread per file and requiring Application.Current. A file still held open
                // by its writer is left for the next cleanup.
                try
                {
                    Application.Current.Dispatcher.Invoke(
                        () =>
                        {
                            file.Delete();
                        }, System.Windows.Threading.DispatcherPriority.Send);
                    _logger.Debug($"Deleted file {file.Name} from {_path}");
                }
                catch (IOException e)
                {
                    _logger.Warn(e, $"Could not delete file {file.Name} from {_path}");
                }
            }
        }
    }
}
