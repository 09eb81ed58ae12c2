using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Util;

namespace WelmeRix.Helpers
{
    /// <summary>
    ///     Helper for the (windows) onscreen keyboard
    /// </summary>
    public static class Keyboard
    {
        private const string ProcessNameBackup = "FreeVK";
        private static readonly string OskPathBackup = @"Resources\FreeVK.exe";

        private const string ProcessName = "osk";
        private static readonly string OskPath = @"C:\Windows\System32\osk.exe";

        private static readonly object Locker = new object();


        private static bool IsKeyboardOpened => Process.GetProcesses()
            .Any(p => p.ProcessName.Equals(ProcessName, StringComparison.InvariantCultureIgnoreCase) ||
                      p.ProcessName.Equals(ProcessNameBackup, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// Opens the osk.exe if it exists. If not it starts FreeVK.
        /// </summary>
        public static void OpenOsk()
        {
            var executionFolder = FileSystem.AssemblyDirectory;
            // Path.Combine returns OskPath unchanged because it is rooted; only the backup path is
            // resolved against the assembly folder.
            var oskPath = Path.Combine(executionFolder, OskPath);
            var oskPathBackup = Path.Combine(executionFolder, OskPathBackup);

            // The lock keeps a kill-and-start sequence from interleaving with another open or
            // close.
            lock (Locker)
            {
                KillAllKeyboards();
                if (RunProcess(oskPath)) return;

                // Killing again before the backup starts keeps any osk that came up from running
                // next to FreeVK.
                KillAllKeyboards();
                RunProcess(oskPathBackup);
            }
        }

        public static void CloseOsk()
        {
            lock (Locker)
            {
                KillAllKeyboards();
            }
        }

        private static bool RunProcess(string path)
        {
            if (!File.Exists(path)) return false;

            try
            {
                var process = Process.Start(new ProcessStartInfo(path));
                // Success is reported only when the started process is still running; otherwise
                // the handle is released and the backup is tried.
                if (process != null && !process.HasExited) return true;
                process?.Close();
                process?.Dispose();
            }
            catch (Exception)
            {
                // Do nothing here
            }

            return false;
        }
        
        private static void KillAllKeyboards()
        {
            if (!IsKeyboardOpened) return;

            // A failing Kill is skipped, so the remaining matches are still killed.
            try
            {
                var processes = Process.GetProcesses();
                foreach (var process in processes)
                {
                    // Only a process named exactly like either keyboard (ignoring case) is killed.
                    if (!process.ProcessName.Equals(ProcessName, StringComparison.InvariantCultureIgnoreCase) &&
                        !process.ProcessName.Equals(ProcessNameBackup, StringComparison.InvariantCultureIgnoreCase)) continue;

                    try
                    {
                        process.Kill();
                    }
                    catch (Exception)
                    {
                        // Do nothing here
                    }
                    process.Dispose();
                }
            }
            catch (Exception)
            {
                // Do nothing here
            }
        }
    }
}
