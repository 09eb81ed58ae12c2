using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TaskSchedulerController
{
	/// <summary>
	/// Removes old (pre <see cref="MaxOldVersion"/>) CalreLor installations
	/// </summary>
	internal static class OldVersionCleaner
	{
		private const string CompanyFolder = "CalreLor";
		private const string MainExecutable = "WelmeRix.exe";
		private static readonly Version MinOldVersion = new Version(0, 0, 0, 0);
		private static readonly Version MaxOldVersion = new Version(23, 2, 0, 0);

		/// <summary>
		/// Returns the number of folders actually deleted, 0 when none were found.
		/// </summary>
		internal static int RemoveOldVersions()
		{
			return RemoveDirectories(FindOldVersions());
		}

		private static IEnumerable<string> FindOldVersions()
		{
			return FindExecutables(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
					.Concat(FindExecutables(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), CompanyFolder)))
					.Where(f =>
							!Version.TryParse(FileVersionInfo.GetVersionInfo(f)?.FileVersion, out var version) ||
							version > MinOldVersion && version < MaxOldVersion)
					.Select(f => Path.GetDirectoryName(f))
					.ToList()
				;
		}

		// Only the subfolders are searched, so the Desktop or company folder itself is never a folder to delete.
		// A folder that is missing or cannot be read ends the search, keeping the executables found before it.
		private static IEnumerable<string> FindExecutables(string folder)
		{
			var files = new List<string>();
			try
			{
				foreach (var file in Directory.EnumerateDirectories(folder).SelectMany(d => Directory.EnumerateFiles(d, MainExecutable, SearchOption.AllDirectories)))
				{
					files.Add(file);
				}
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
			}

			return files;
		}

		private static int RemoveDirectories(IEnumerable<string> directories)
		{
			var removed = 0;

			// Only the folder holding each executable is deleted; failures such as locked files
			// are skipped and not counted.
			if (directories != null)
			{
				foreach (var directory in directories)
				{
					try
					{
						Directory.Delete(directory, true);
						removed++;
					}
					catch
					{
					}
				}
			}

			return removed;
		}
	}
}
