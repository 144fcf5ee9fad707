using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Configuration of an instant restore: the database comes online before all data is
	/// copied. The main backup set is restored first, then each additional media set
	/// (differential and log backups) in order.
	/// </summary>
	[Serializable]
	public sealed class InstantRestoreOperationConfig : RestoreOperationConfig
	{
		private readonly List<MediaSetInfo> additionalMediaSets = new List<MediaSetInfo>();
		private bool noChecksum;

		/// <summary>Creates a default instant restore configuration.</summary>
		public InstantRestoreOperationConfig()
			: base(OperationType.InstantRestore, (OperationConfig)null, 1)
		{
		}

		/// <summary>Backup sets restored after the main one, in restore order.</summary>
		public List<MediaSetInfo> AdditionalMediaSets
		{
			get { return additionalMediaSets; }
		}

		/// <summary>
		/// True when a backup set holds checksums that instant restore cannot validate, so the
		/// restore runs without checking them.
		/// </summary>
		public bool NoChecksum
		{
			get { return noChecksum; }
			set { noChecksum = value; }
		}
	}
}
