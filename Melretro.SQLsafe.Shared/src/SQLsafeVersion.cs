using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>Features whose support depends on the product version of an agent or script.</summary>
	public enum ProductFeature
	{
		/// <summary>Compression levels and encryption types of versions before Leda (3.0).</summary>
		PreLedaCompressionEncryption,
		TapeTsm,
		Mirroring,
		Notifications,
		SharedManagement,
		AutomaticCompressionThreadSetting,
		FIPSCompliantEncryption,
		ServiceSystemMetrics,
		OperationSkipping,
		BackupNetworkRetry,
		RestoreNetworkRetry,
		IoErrorRetry,
		RetryOnError,
		CrossBlade,
		VdiFilterBackupEngine,
		InstantRestore,
		EncryptedTSMPassword,
		TSMServerAddressAndPort,
		BackupServerDeletionSupport,
		RiForArchive
	}

	/// <summary>
	/// Product versions (by release name) and the version from which each
	/// <see cref="ProductFeature"/> is supported.
	/// </summary>
	public static class SQLsafeVersion
	{
		/// <summary>Version of this build; archives it writes carry version 7.0 (0x70).</summary>
		public static readonly Version Current = new Version(7, 0, 0, 0);

		/// <summary>First version that backs up all user or all system databases in one operation.</summary>
		public static readonly Version Oberon = new Version(1, 2);

		/// <summary>First version with the current compression levels and encryption types.</summary>
		public static readonly Version Leda = new Version(3, 0);

		/// <summary>First version with object-level recovery, mirroring and notifications.</summary>
		public static readonly Version Titan = new Version(3, 5);

		/// <summary>First version with FIPS-compliant encryption and service metrics.</summary>
		public static readonly Version Atlas = new Version(4, 5);

		/// <summary>First version with virtual databases (cross-blade) and instant restore.</summary>
		public static readonly Version Ananke = new Version(5, 0);

		/// <summary>Repository database version this build requires.</summary>
		public static readonly Version CurrentRepository = new Version(7, 0, 0);

		/// <summary>Oldest agent version a log shipping policy still supports.</summary>
		public static readonly Version MinimumSupportedLogShipPolicy = Titan;

		// First version that supports the feature, and the first that no longer does (null: all
		// later versions).
		private static readonly Dictionary<ProductFeature, Version[]> Features = new Dictionary<ProductFeature, Version[]>
		{
			{ ProductFeature.PreLedaCompressionEncryption, new Version[] { new Version(0, 0), Leda } },
			{ ProductFeature.TapeTsm, new Version[] { new Version(2, 0), null } },
			{ ProductFeature.Mirroring, new Version[] { Titan, null } },
			{ ProductFeature.Notifications, new Version[] { Titan, null } },
			{ ProductFeature.SharedManagement, new Version[] { Titan, null } },
			{ ProductFeature.AutomaticCompressionThreadSetting, new Version[] { Leda, null } },
			{ ProductFeature.FIPSCompliantEncryption, new Version[] { Atlas, null } },
			{ ProductFeature.ServiceSystemMetrics, new Version[] { Atlas, null } },
			{ ProductFeature.OperationSkipping, new Version[] { Atlas, null } },
			{ ProductFeature.BackupNetworkRetry, new Version[] { Atlas, null } },
			{ ProductFeature.RestoreNetworkRetry, new Version[] { Atlas, null } },
			{ ProductFeature.IoErrorRetry, new Version[] { Atlas, null } },
			{ ProductFeature.RetryOnError, new Version[] { Atlas, null } },
			{ ProductFeature.CrossBlade, new Version[] { Ananke, null } },
			{ ProductFeature.VdiFilterBackupEngine, new Version[] { Ananke, null } },
			{ ProductFeature.InstantRestore, new Version[] { Ananke, null } },
			{ ProductFeature.EncryptedTSMPassword, new Version[] { new Version(6, 0), null } },
			{ ProductFeature.TSMServerAddressAndPort, new Version[] { new Version(6, 0), null } },
			{ ProductFeature.BackupServerDeletionSupport, new Version[] { new Version(6, 0), null } },
			{ ProductFeature.RiForArchive, new Version[] { new Version(6, 4), null } }
		};

		/// <summary>
		/// Returns whether a product version supports a feature; false for an unknown (null)
		/// version.
		/// </summary>
		public static bool IsFeatureSupported(ProductFeature feature, Version version)
		{
			Version[] range;
			if (version == null || !Features.TryGetValue(feature, out range))
			{
				return false;
			}
			return version >= range[0] && (range[1] == null || version < range[1]);
		}

		/// <summary>
		/// Returns whether a repository version (major, minor and build) is the one this build
		/// requires.
		/// </summary>
		public static bool IsCurrentRepository(Version repositoryVersion)
		{
			if (repositoryVersion == null)
			{
				return false;
			}
			return repositoryVersion.Major == CurrentRepository.Major &&
			       repositoryVersion.Minor == CurrentRepository.Minor &&
			       Math.Max(repositoryVersion.Build, 0) == Math.Max(CurrentRepository.Build, 0);
		}
	}
}
