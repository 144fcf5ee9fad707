/*
 * Builds backup histories from in-memory sets with LSN ranges and checks which sets
 * RestoreChainEnumerator yields and when it throws BrokenRestoreChainException. Chain joins the
 * yielded file names so each case is one string comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>Restore chains picked from backup-set LSNs (sets ordered oldest first, as the restore wizard lists them).</summary>
	public class RestoreChainTests
	{
		/// <summary>
		/// Timestamp is never set by S, so it stays at its default.
		/// </summary>
		sealed class Set : ILsnInfo
		{
			public BackupType BackupType { get; set; }
			public string Filename { get; set; }
			public DateTime Timestamp { get; set; }
			public decimal FirstLsn { get; set; }
			public decimal LastLsn { get; set; }
			public decimal CheckpointLsn { get; set; }
			public decimal DatabaseBackupLsn { get; set; }
		}

		/// <summary>
		/// Checkpoint and base LSNs default to 0 for sets that don't need them.
		/// </summary>
		static Set S(string name, BackupType type, decimal first, decimal last, decimal checkpoint = 0, decimal databaseBackup = 0)
		{
			return new Set { Filename = name + ".safe", BackupType = type, FirstLsn = first, LastLsn = last, CheckpointLsn = checkpoint, DatabaseBackupLsn = databaseBackup };
		}

		static string Chain(IList<Set> sets, DateTime? pointInTime = null)
		{
			// Every call passes false as the second argument; a point in time selects the
			// three-argument constructor.
			var chain = pointInTime.HasValue ? new RestoreChainEnumerator<Set>(sets, false, pointInTime) : new RestoreChainEnumerator<Set>(sets, false);
			return string.Join(",", chain.Select(s => s.Filename.Replace(".safe", "")));
		}

		// full1 (checkpoint 100) - log1 - diff1 (based on full1, ends at 300) - log2 (spans 300) - log3
		static List<Set> History()
		{
			// diff1's DatabaseBackupLsn of 100 equals full1's checkpoint, which ties it to full1
			// and not to old.
			return new List<Set> {
				S("old", BackupType.Full, 10, 50, 40),
				S("full1", BackupType.Full, 100, 120, 100),
				S("log1", BackupType.Log, 110, 200),
				S("diff1", BackupType.Differential, 250, 300, 250, 100),
				S("log2", BackupType.Log, 200, 310),
				S("log3", BackupType.Log, 310, 400),
			};
		}

		[Fact]
		public void ChainIsLatestFullThenDiffThenFollowingLogs()
		{
			// full1 is the latest full backup; diff1 reaches LSN 300, so log1 is dropped and log2
			// (200 to 310) covers 300, with log3 starting at 310.
			Assert.Equal("full1,diff1,log2,log3", Chain(History()));
			// With only old, full1 and log1, log1 (110 to 200) follows full1, which ends at 120.
			Assert.Equal("full1,log1", Chain(History().Take(3).ToList()));
			// A point in time restores every log from the full backup, without the differential (as RestoreWizardModel asks).
			Assert.Equal("full1,log1,log2,log3", Chain(History(), DateTime.Now));
			// Without old and full1 no full backup is left, and the result is an empty chain
			// rather than an exception.
			Assert.Equal("", Chain(History().Skip(2).ToList()));
		}

		[Fact]
		public void BrokenChainsAreRefused()
		{
			List<Set> gap = History();
			// Removing index 3 twice drops diff1 and then log2, leaving log1 ending at 200 and
			// log3 starting at 310.
			gap.RemoveAt(3); // without the differential, log3 misses log2's range
			gap.RemoveAt(3);
			Assert.Throws<BrokenRestoreChainException>(() => Chain(gap));

			List<Set> foreignDiff = History();
			// The differential's base now matches old's checkpoint of 40, not full1's, and this
			// throws instead of yielding a shorter chain.
			foreignDiff[3].DatabaseBackupLsn = 40;
			Assert.Throws<BrokenRestoreChainException>(() => Chain(foreignDiff));

			List<Set> early = History().Take(3).ToList();
			// stale (150 to 190) lies inside log1's range and is left out by default.
			early.Add(S("stale", BackupType.Log, 150, 190));
			Assert.Equal("full1,log1", Chain(early));
			// With true as the third argument the same history throws.
			Assert.Throws<BrokenRestoreChainException>(() => new RestoreChainEnumerator<Set>(early, false, true).ToList());
			// With true as the second argument the three-set history throws.
			Assert.Throws<BrokenRestoreChainException>(() => new RestoreChainEnumerator<Set>(History().Take(3).ToList(), true).ToList());
		}
	}
}
