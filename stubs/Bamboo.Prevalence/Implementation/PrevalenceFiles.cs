// Stand-in for Bamboo.Prevalence (not on NuGet): file layout of an engine's directory.
// Snapshot N holds the system after every command of the logs numbered below N; log N and later are replayed on top.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Bamboo.Prevalence.Implementation
{
	/// <summary>Names and lists the numbered snapshot and command log files of a prevalence directory.</summary>
	internal static class PrevalenceFiles
	{
		public const string SnapshotExtension = ".snapshot";
		public const string CommandLogExtension = ".commandlog";

		public static string GetSnapshotPath(string directory, long number)
		{
			return Path.Combine(directory, number.ToString("D19", CultureInfo.InvariantCulture) + SnapshotExtension);
		}

		public static string GetCommandLogPath(string directory, long number)
		{
			return Path.Combine(directory, number.ToString("D19", CultureInfo.InvariantCulture) + CommandLogExtension);
		}

		/// <summary>Numbers of the files with the given extension, in ascending order.</summary>
		public static List<long> List(string directory, string extension)
		{
			List<long> numbers = new List<long>();
			foreach (string path in Directory.GetFiles(directory, "*" + extension))
			{
				string name = Path.GetFileNameWithoutExtension(path);
				long number;
				if (Path.GetExtension(path) == extension && name.Length == 19
					&& long.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out number))
				{
					numbers.Add(number);
				}
			}
			numbers.Sort();
			return numbers;
		}

		/// <summary>The number of the newest snapshot, or 0 when there is none.</summary>
		public static long LatestSnapshot(string directory)
		{
			List<long> snapshots = List(directory, SnapshotExtension);
			return snapshots.Count == 0 ? 0 : snapshots[snapshots.Count - 1];
		}

		/// <summary>The highest number used by any snapshot or command log, or 0.</summary>
		public static long Highest(string directory)
		{
			long highest = 0;
			foreach (long n in List(directory, SnapshotExtension)) highest = Math.Max(highest, n);
			foreach (long n in List(directory, CommandLogExtension)) highest = Math.Max(highest, n);
			return highest;
		}
	}
}
