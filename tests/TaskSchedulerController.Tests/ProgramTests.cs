/*
 * Tests the TaskSchedulerController program, which stops a watchdog process and an application
 * process by name and then registers, keeps or removes a scheduled task. It also tests the cleaner
 * that deletes old WelmeRix installs. The constructor changes environment variables and the
 * current directory, which are process-wide, so parallel runs are disabled. Dispose restores the
 * directory and deletes the test root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Win32.TaskScheduler;
using TaskSchedulerController;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own task folder, Desktop (Mono reads XDG_DESKTOP_DIR) and working folder holding
// CalreLor (Program Files (x86) resolves to the working folder here), and stops only processes it started.
public class ProgramTests : IDisposable
{
	private const string TaskName = "CalreLor Watchdog Test";
	/// <summary>
	/// Registered tasks carry this assembly's version in brackets, and the tests compare against
	/// it.
	/// </summary>
	private static readonly string CurrentVersion = typeof(Program).Assembly.GetName().Version.ToString();
	private readonly string root = Path.Combine(Path.GetTempPath(), "tsc-" + Guid.NewGuid().ToString("N"));
	private readonly string oldDirectory = Environment.CurrentDirectory;
	private readonly List<Process> started = new List<Process>();

	public ProgramTests()
	{
		Environment.SetEnvironmentVariable("TASKSCHEDULER_FOLDER", Path.Combine(root, "tasks"));
		Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Path.Combine(root, "Desktop")).FullName);
		Directory.CreateDirectory(Path.Combine(root, "work", "CalreLor"));
		Environment.CurrentDirectory = Path.Combine(root, "work");
	}

	public void Dispose()
	{
		// HasExited is checked because the program under test may already have stopped these
		// processes.
		started.ForEach(p => { if (!p.HasExited) p.Kill(); });
		Environment.CurrentDirectory = oldDirectory;
		Directory.Delete(root, true);
	}

	// A copy of sleep under a unique name, so that only this process answers to that name.
	private Process Start(out string name)
	{
		name = "tsc" + Guid.NewGuid().ToString("N").Substring(0, 10);
		var path = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "bin")).FullName, name);
		File.Copy("/bin/sleep", path);
		// The argument 300 keeps the copy running long enough for the program to find and stop it.
		var process = Process.Start(path, "300");
		started.Add(process);
		return process;
	}

	private static Task FindTask() => new TaskService().FindTask(TaskName);

	/// <summary>
	/// Writes a task file straight into TASKSCHEDULER_FOLDER with a bracketed version and a
	/// registration time the given number of minutes ago, which FindTask and the appender then
	/// treat as a registered task.
	/// </summary>
	private void WriteTask(string version, double minutesAgo) =>
		File.WriteAllLines(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "tasks")).FullName, TaskName + ".task"), new[]
		{
			"Description=[" + version + "]",
			"Date=" + DateTime.Now.AddMinutes(-minutesAgo).ToString("o", CultureInfo.InvariantCulture),
		});

	[Fact]
	public void InstallStopsProcessesAndRegistersTaskAndASecondInstallKeepsIt()
	{
		var watchdog = Start(out var watchdogName);
		var app = Start(out var appName);
		// Four arguments mean install: the watchdog name, the application name, the task name and
		// the executable path.
		var args = new[] { watchdogName, appName, TaskName, watchdog.MainModule.FileName };

		Assert.Equal(0, Program.Main(args));
		Assert.True(watchdog.WaitForExit(5000) && app.WaitForExit(5000));
		var task = FindTask();
		Assert.Equal("[" + CurrentVersion + "]", task.Definition.RegistrationInfo.Description);
		Assert.True(DateTime.Now - task.Definition.RegistrationInfo.Date < TimeSpan.FromMinutes(1));

		// A second install with the same version keeps the task and leaves the new watchdog
		// running; the unchanged registration date shows the task was not rewritten.
		var watchdogAgain = Start(out watchdogName);
		Assert.Equal(0, Program.Main(new[] { watchdogName, appName, TaskName, args[3] }));
		Assert.False(watchdogAgain.HasExited);
		Assert.Equal(task.Definition.RegistrationInfo.Date, FindTask().Definition.RegistrationInfo.Date);
	}

	[Fact]
	public void UninstallRemovesTaskAndStopsProcesses()
	{
		WriteTask("0.9.0.0", 0);
		var watchdog = Start(out var watchdogName);
		var app = Start(out var appName);

		// Three arguments uninstall: the task is removed and both processes are stopped.
		Assert.Equal(0, Program.Main(new[] { watchdogName, appName, TaskName }));
		Assert.Null(FindTask());
		Assert.True(watchdog.WaitForExit(5000) && app.WaitForExit(5000));
	}

	[Fact]
	public void WrongArgumentCountPrintsUsage()
	{
		Assert.Equal(-1, Program.Main(new[] { "a", "b" }));
	}

	[Fact]
	public void MissingExecutableDoesNothing()
	{
		var watchdog = Start(out var watchdogName);

		// When the executable path doesn't exist, the program returns 0 without stopping anything
		// or registering a task.
		Assert.Equal(0, Program.Main(new[] { watchdogName, "x", TaskName, Path.Combine(root, "missing.exe") }));
		Assert.False(watchdog.HasExited);
		Assert.Null(FindTask());
	}

	[Theory]
	[InlineData("99.0.0.0", 0, true)]
	[InlineData("0.1.0.0", 0, false)]
	[InlineData(null, 3, false)]
	public void TaskIsKeptOnlyWhenNewerOrJustRegistered(string version, double minutesAgo, bool kept)
	{
		// A null version means the current one, so the third case is an equal version registered
		// three minutes ago, which is removed. An equal version registered just now is kept, as
		// the install test shows.
		WriteTask(version ?? CurrentVersion, minutesAgo);

		Assert.Equal(kept ? TaskRemoveState.UpToDate : TaskRemoveState.Removed, new ScheduledTaskAppender().RemoveExistingTaskIfExists(TaskName));
		Assert.Equal(kept, FindTask() != null);
	}

	[Fact]
	public void LegacyVersionsBelow23_2OrWithoutVersionAreRemoved()
	{
		var old = WriteWelmeRix(Path.Combine(root, "Desktop", "Old"), "22.1.0.0");
		var none = WriteWelmeRix(Path.Combine(root, "work", "CalreLor", "None"), null);
		var current = WriteWelmeRix(Path.Combine(root, "work", "CalreLor", "Current"), "23.2.0.0");

		// Old, below 23.2, and None, without a version, are removed, while Current at 23.2 stays,
		// which gives a count of 2.
		Assert.Equal(2, OldVersionCleaner.RemoveOldVersions());
		Assert.False(Directory.Exists(old) || Directory.Exists(none));
		Assert.True(Directory.Exists(current));
	}

	[Fact]
	public void AnExecutableOnTheDesktopItselfLeavesTheDesktop()
	{
		// The executable lies directly on the Desktop, and the Desktop itself must not be deleted,
		// so nothing is removed and notes.txt survives.
		var desktop = WriteWelmeRix(Path.Combine(root, "Desktop"), null);
		File.WriteAllText(Path.Combine(desktop, "notes.txt"), "mine");

		Assert.Equal(0, OldVersionCleaner.RemoveOldVersions());
		Assert.True(File.Exists(Path.Combine(desktop, "notes.txt")));
	}

	[Fact]
	public void AMissingCompanyFolderStillCleansTheDesktop()
	{
		var old = WriteWelmeRix(Path.Combine(root, "Desktop", "Old"), "22.1.0.0");
		// Without the CalreLor folder under the working folder, the Desktop is still searched and
		// its old install is removed.
		Directory.Delete(Path.Combine(root, "work", "CalreLor"));

		Assert.Equal(1, OldVersionCleaner.RemoveOldVersions());
		Assert.False(Directory.Exists(old));
	}

	// A WelmeRix.exe whose FileVersion is the given one, or a file with no version at all.
	private static string WriteWelmeRix(string folder, string version)
	{
		Directory.CreateDirectory(folder);
		if (version == null)
		{
			// A plain text file has no version resource, so the cleaner finds no version for it.
			File.WriteAllText(Path.Combine(folder, "WelmeRix.exe"), "no version");
			return folder;
		}

		var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("WelmeRix"), AssemblyBuilderAccess.Save, folder);
		assembly.DefineDynamicModule("WelmeRix", "WelmeRix.exe");
		assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
		// DefineVersionInfoResource builds the Win32 version resource from the assembly's
		// attributes, which puts the FileVersion where a file-version reader finds it.
		assembly.DefineVersionInfoResource();
		assembly.Save("WelmeRix.exe");
		return folder;
	}
}
