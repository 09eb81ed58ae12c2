// Stand-in for Microsoft.Win32.TaskScheduler (the Windows Task Scheduler): a task's definition, kept by TaskFolder.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Win32.TaskScheduler
{
	public class TaskDefinition
	{
		internal TaskDefinition()
		{
		}

		public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();

		public TaskPrincipal Principal { get; } = new TaskPrincipal();

		public TriggerCollection Triggers { get; } = new TriggerCollection();

		public TaskSettings Settings { get; } = new TaskSettings();

		public ActionCollection Actions { get; } = new ActionCollection();
	}

	public class TaskRegistrationInfo
	{
		public string Description { get; set; }

		/// <summary>
		/// Date has an internal setter in this stub, while the library's TaskRegistrationInfo.Date
		/// can be set publicly.
		/// </summary>
		public DateTime Date { get; internal set; }
	}

	public enum TaskRunLevel
	{
		LUA,
		Highest
	}

	public class TaskPrincipal
	{
		public TaskRunLevel RunLevel { get; set; }
	}

	public abstract class Trigger
	{
	}

	public class LogonTrigger : Trigger
	{
		public override string ToString() => "Logon";
	}

	public class TriggerCollection
	{
		private readonly List<Trigger> triggers = new List<Trigger>();

		public TTrigger Add<TTrigger>(TTrigger unboundTrigger) where TTrigger : Trigger
		{
			triggers.Add(unboundTrigger);
			return unboundTrigger;
		}

		public override string ToString() => string.Join(", ", triggers);
	}

	/// <summary>
	/// This stub has only two of the library's four policies, so IgnoreNew is 1 here, not the
	/// library's 2.
	/// </summary>
	public enum TaskInstancesPolicy
	{
		Parallel,
		IgnoreNew
	}

	/// <summary>
	/// Every setting here starts at its type's default (false, zero, Parallel), while a new task of
	/// the Task Scheduler starts enabled and allowed to start on demand.
	/// </summary>
	public class TaskSettings
	{
		public bool AllowDemandStart { get; set; }
		public bool AllowHardTerminate { get; set; }
		public bool StartWhenAvailable { get; set; }
		public bool DisallowStartIfOnBatteries { get; set; }
		public bool Enabled { get; set; }
		public TaskInstancesPolicy MultipleInstances { get; set; }
		public ProcessPriorityClass Priority { get; set; }
		public TimeSpan ExecutionTimeLimit { get; set; }
		public bool StopIfGoingOnBatteries { get; set; }
		public bool WakeToRun { get; set; }
		public int RestartCount { get; set; }
		public TimeSpan RestartInterval { get; set; }
	}

	public abstract class Action
	{
	}

	public class ExecAction : Action
	{
		private readonly string path;
		private readonly string arguments;
		private readonly string workingDirectory;

		public ExecAction(string path, string arguments = null, string workingDirectory = null)
		{
			this.path = path;
			this.arguments = arguments;
			this.workingDirectory = workingDirectory;
		}

		public override string ToString() => $"\"{path}\" {arguments} (in \"{workingDirectory}\")";
	}

	public class ActionCollection
	{
		private readonly List<Action> actions = new List<Action>();

		public TAction Add<TAction>(TAction action) where TAction : Action
		{
			actions.Add(action);
			return action;
		}

		public override string ToString() => string.Join(", ", actions);
	}
}
