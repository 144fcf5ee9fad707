// Stand-in for Bamboo.Prevalence (not on NuGet), written from the members Shared's StatusManager uses.
using System.IO;
using Bamboo.Prevalence.Implementation;

namespace Bamboo.Prevalence.Util
{
	/// <summary>Deletes every snapshot and command log that the newest snapshot has made unnecessary.</summary>
	public sealed class CleanUpAllFilesPolicy : ICleanUpPolicy
	{
		public static readonly CleanUpAllFilesPolicy Default = new CleanUpAllFilesPolicy();

		public void Cleanup(PrevalenceEngine engine)
		{
			string directory = engine.PrevalenceBase;
			long latest = PrevalenceFiles.LatestSnapshot(directory);
			foreach (long number in PrevalenceFiles.List(directory, PrevalenceFiles.SnapshotExtension))
			{
				if (number < latest)
					File.Delete(PrevalenceFiles.GetSnapshotPath(directory, number));
			}
			foreach (long number in PrevalenceFiles.List(directory, PrevalenceFiles.CommandLogExtension))
			{
				if (number < latest)
					File.Delete(PrevalenceFiles.GetCommandLogPath(directory, number));
			}
		}
	}
}
