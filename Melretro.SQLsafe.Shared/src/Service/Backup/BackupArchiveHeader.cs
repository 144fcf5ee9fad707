using System;
using System.Collections;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Header at the start of a backup archive file: the version that wrote it, whether it is a
	/// single file or part of a stripe set, and where each backup set starts. Archives before
	/// version 5 stored it with the binary formatter, so it stays serializable.
	/// </summary>
	[Serializable]
	public sealed class BackupArchiveHeader
	{
		/// <summary>How the archive relates to the other files of its stripe set.</summary>
		public enum BackupArchiveType : byte
		{
			/// <summary>A single archive file in the format before stripes.</summary>
			SingleFileOldFormat = 0,
			/// <summary>First file of a stripe set; it holds the backup set table.</summary>
			StripeMaster = 1,
			StripeChild = 2
		}

		private Version assemblyVersion;
		private BackupArchiveType backupArchiveTypeUsed;
		private int stripeFileNumber;
		private int numberOfStripeChildren;
		private Guid stripeSet;
		private ArrayList backupSetPositions = new ArrayList();

		/// <summary>For the binary formatter of archives before version 5.</summary>
		public BackupArchiveHeader()
		{
		}

		/// <param name="assemblyVersion">Version of the archive format.</param>
		public BackupArchiveHeader(Version assemblyVersion)
		{
			this.assemblyVersion = assemblyVersion;
		}

		/// <summary>Version of the archive format (the product version that wrote it).</summary>
		public Version AssemblyVersion
		{
			get { return assemblyVersion; }
		}

		public BackupArchiveType BackupArchiveTypeUsed
		{
			get { return backupArchiveTypeUsed; }
			set { backupArchiveTypeUsed = value; }
		}

		/// <summary>Position of this file in its stripe set; 0 for the master.</summary>
		public int StripeFileNumber
		{
			get { return stripeFileNumber; }
			set { stripeFileNumber = value; }
		}

		/// <summary>Number of child files the stripe set was created with.</summary>
		public int NumberOfStripeChildren
		{
			get { return numberOfStripeChildren; }
			set { numberOfStripeChildren = value; }
		}

		/// <summary>Identifies the files that belong to one stripe set.</summary>
		public Guid StripeSet
		{
			get { return stripeSet; }
			set { stripeSet = value; }
		}

		/// <summary>Stream position (long) of each backup set in the archive.</summary>
		public ArrayList BackupSetPositions
		{
			get { return backupSetPositions; }
		}
	}
}
