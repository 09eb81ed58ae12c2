using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32.TaskScheduler;

namespace TaskSchedulerController
{
	internal enum TaskRemoveState
	{
		NotFound,
		UpToDate,
		Removed
	}

	internal class ScheduledTaskAppender
	{
		private const int InstallUninstallGraceInMinutes = 2;

		private static readonly Regex VersionRegEx = new Regex(@"\[(?<version>\d+\.\d+\.\d+\.\d+)\]");
		private static readonly Version CurVersion = Assembly.GetExecutingAssembly().GetName().Version;

		public TaskRemoveState RemoveExistingTaskIfExists(string taskName)
		{
			using (var taskService = new TaskService())
			{
				var task = taskService.FindTask(taskName, true);
				if (task == null)
				{
					return TaskRemoveState.NotFound;
				}

				var registrationInfo = task.Definition.RegistrationInfo;
				if (registrationInfo != null)
				{
					var description = registrationInfo.Description ?? string.Empty;
					var versionMatch = VersionRegEx.Match(description);
					// Groups[1] is the named "version" group, since named groups are numbered
					// after the unnamed group 0.
					if (versionMatch.Success && versionMatch.Groups.Count > 0 && Version.TryParse(versionMatch.Groups[1].Value, out var taskVersion))
					{
						var minutesSinceInstall = (DateTime.Now - registrationInfo.Date).TotalMinutes;
						// A task with the same version registered under two minutes ago counts as
						// up to date, so an install followed quickly by another run does not
						// remove it again. Example: registered 1.5 minutes ago with equal version
						// keeps it.
						if (taskVersion > CurVersion || (taskVersion == CurVersion && minutesSinceInstall < InstallUninstallGraceInMinutes))
						{
							return TaskRemoveState.UpToDate;
						}
					}
				}

				// Stop can fail when the task is not running; deletion continues regardless.
				try
				{
					task.Stop();
				}
				catch
				{
				}

				taskService.RootFolder.DeleteTask(task.Name, false);
				return TaskRemoveState.Removed;
			}
		}

		public void AddWatchdog(string taskName, string pathToWatchdog)
		{
			using (var taskService = new TaskService())
			{
				var taskDefinition = taskService.NewTask();

				ApplyTriggers(taskDefinition);
				ApplySettings(taskDefinition);
				ApplyActions(taskDefinition, pathToWatchdog);

				taskDefinition.Principal.RunLevel = TaskRunLevel.Highest;

				// Stores this assembly's version so later runs can compare it in
				// RemoveExistingTaskIfExists.
				taskDefinition.RegistrationInfo.Description = "[" + CurVersion + "]";

				taskService.RootFolder.RegisterTaskDefinition(taskName, taskDefinition);
			}
		}

		private void ApplyTriggers(TaskDefinition taskDefinition)
		{
			taskDefinition.Triggers.Add(new LogonTrigger());
		}

		private void ApplySettings(TaskDefinition taskDefinition)
		{
			taskDefinition.Settings.AllowDemandStart = true;
			// The task has no time limit and cannot be hard terminated, so the watchdog may run
			// for the whole session; up to 3 restarts occur 30 minutes apart.
			taskDefinition.Settings.AllowHardTerminate = false;
			taskDefinition.Settings.StartWhenAvailable = true;
			taskDefinition.Settings.DisallowStartIfOnBatteries = false;
			taskDefinition.Settings.Enabled = true;
			taskDefinition.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
			taskDefinition.Settings.Priority = ProcessPriorityClass.High;
			taskDefinition.Settings.ExecutionTimeLimit = TimeSpan.Zero;
			taskDefinition.Settings.StopIfGoingOnBatteries = false;
			taskDefinition.Settings.WakeToRun = false;
			taskDefinition.Settings.RestartCount = 3;
			taskDefinition.Settings.RestartInterval = new TimeSpan(0, 30, 0);
		}

		private void ApplyActions(TaskDefinition taskDefinition, string pathToWatchdog)
		{
			// The working directory is the executable's folder, so relative paths used by it
			// resolve there.
			taskDefinition.Actions.Add(new ExecAction(pathToWatchdog, null, Path.GetDirectoryName(pathToWatchdog)));
		}
	}
}
