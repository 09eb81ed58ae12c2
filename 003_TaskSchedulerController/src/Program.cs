using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace TaskSchedulerController
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var returnValue = 0;

			// Three arguments uninstall and four install; any other count prints usage and returns
			// -1.
			if (args == null || args.Length < 3 || args.Length > 4)
			{
				Console.WriteLine("Usage: WatchdogProcessName MainAppProcessName [WatchdogTaskName] [PathToExecutable]");
				Console.WriteLine("Specify [PathToExecutable] to install watchdog task, omit to uninstall");
				return -1;
			}

			var watchdogProcessName = args[0];
			var mainAppProcessName = args[1];
			var watchdogTaskName = args[2];
			var pathToExecutable = args.Length == 4 ? args[3] : null;

			// A given executable path that does not exist skips all work and returns 0 without the
			// delay.
			if ((pathToExecutable == null) || File.Exists(pathToExecutable))
			{
				try
				{
					var taskAppender = new ScheduledTaskAppender();

					Console.WriteLine("Checking (and removing) existing scheduled task");
					var removeState = taskAppender.RemoveExistingTaskIfExists(watchdogTaskName);
					Console.WriteLine(
						removeState == TaskRemoveState.Removed ? "  Task was removed" :
						removeState == TaskRemoveState.UpToDate ? "  Newer/current version of task is present, removal not needed" :
						"  Task not present");

					// An up-to-date task means nothing is stopped or reinstalled. Without a path
					// the run only removes the task and stops both processes.
					if (removeState != TaskRemoveState.UpToDate)
					{
						EndProcess(mainAppProcessName);
						EndProcess(watchdogProcessName);

						if (pathToExecutable != null)
						{
							Console.WriteLine("Cleaning legacy versions");
							var removeVersionCount = OldVersionCleaner.RemoveOldVersions();
							Console.WriteLine(removeVersionCount == 0 ? "  No legacy versions detected" : $"  {removeVersionCount} legacy version(s) removed");

							Console.WriteLine("Creating scheduled task");
							taskAppender.AddWatchdog(watchdogTaskName, pathToExecutable);
							Console.WriteLine("  Scheduled task created");
						}
					}	
				}
				catch (Exception e)
				{
					Console.WriteLine("Fail: " + e.Message);
					returnValue = -2;
				}

				// Keeps the console output visible briefly before exit, on success and on failure.
				Thread.Sleep(2000);
			}

			return returnValue;
		}

		private static void EndProcess(string processName)
		{
			Console.WriteLine("Attempt to stop '" + processName + "'");

			// Only the first process with this name is stopped; other instances keep running.
			var process = Process.GetProcessesByName(processName).FirstOrDefault();
			if (process == null)
			{
				Console.WriteLine("  Process not found to be active");
				return;
			}

			var closeSucceeded = process.CloseMainWindow();
			if (closeSucceeded)
			{
				Thread.Sleep(1000);
			}

			// Gives a graceful close one second before forcing termination.
			if (!closeSucceeded || !process.HasExited)
			{
				process.Kill();
			}

			Console.WriteLine("  Process stopped");
		}
	}
}
