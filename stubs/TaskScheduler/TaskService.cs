// Stand-in for Microsoft.Win32.TaskScheduler (the Windows Task Scheduler, package TaskScheduler), used when not
// building on Windows. Each registered task is kept as a text file "<name>.task" in the folder that the
// environment variable TASKSCHEDULER_FOLDER names (default: <local application data>/TaskScheduler).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
	public class TaskService : IDisposable
	{
		public TaskService()
		{
			var folder = Environment.GetEnvironmentVariable("TASKSCHEDULER_FOLDER");
			RootFolder = new TaskFolder(string.IsNullOrEmpty(folder)
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler")
				: folder);
		}

		public TaskFolder RootFolder { get; }

		public TaskDefinition NewTask() => new TaskDefinition();

		// The stand-in has only the root folder, so searchAllFolders changes nothing.
		public Task FindTask(string name, bool searchAllFolders = true)
		{
			var file = RootFolder.FileOf(name);
			if (!File.Exists(file))
			{
				return null;
			}

			var values = File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
				.ToDictionary(p => p[0], p => p[1]);
			var definition = new TaskDefinition();
			definition.RegistrationInfo.Description = values["Description"];
			definition.RegistrationInfo.Date = DateTime.Parse(values["Date"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			return new Task(name, definition);
		}

		public void Dispose()
		{
		}
	}

	public class TaskFolder
	{
		private readonly string folder;

		internal TaskFolder(string folder) => this.folder = folder;

		internal string FileOf(string name) => Path.Combine(folder, name + ".task");

		// Stamps the registration date, as the Task Scheduler does, and writes the task's file.
		public Task RegisterTaskDefinition(string path, TaskDefinition definition)
		{
			if (definition.RegistrationInfo.Date == DateTime.MinValue)
			{
				definition.RegistrationInfo.Date = DateTime.Now;
			}

			var lines = new List<string>
			{
				"Name=" + path,
				"Description=" + definition.RegistrationInfo.Description,
				"Date=" + definition.RegistrationInfo.Date.ToString("o", CultureInfo.InvariantCulture),
				"RunLevel=" + definition.Principal.RunLevel,
				"Triggers=" + definition.Triggers,
				"Actions=" + definition.Actions,
			};
			lines.AddRange(typeof(TaskSettings).GetProperties().Select(p => p.Name + "=" + p.GetValue(definition.Settings)));

			Directory.CreateDirectory(folder);
			File.WriteAllLines(FileOf(path), lines);
			return new Task(path, definition);
		}

		public void DeleteTask(string name, bool exceptionOnNotExists = true)
		{
			var file = FileOf(name);
			if (!File.Exists(file) && exceptionOnNotExists)
			{
				throw new FileNotFoundException("Task not found: " + name, file);
			}

			File.Delete(file);
		}
	}

	public class Task
	{
		internal Task(string name, TaskDefinition definition)
		{
			Name = name;
			Definition = definition;
		}

		public string Name { get; }

		public TaskDefinition Definition { get; }

		// A task of the stand-in never runs, so there is nothing to stop.
		public void Stop()
		{
		}
	}
}
