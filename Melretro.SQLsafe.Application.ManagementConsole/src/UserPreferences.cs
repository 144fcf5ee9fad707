/*
 * Exposes the console's user preferences as typed settings in a single SettingGroup named
 * "UserPreferences", each one reached by a string key constant. The constructor first writes
 * default values and only then attaches the change handlers, so the defaults pass through no
 * validation or coercion. Afterwards, refresh intervals below 5 other than -1 are rejected. Thread
 * count, compression level and encryption type are replaced by values that OperationConfig accepts
 * for the current SQLsafe version, and a newly set repository connection is adjusted in place.
 * Credential properties store the output of EncryptionHelper.QuickEncrypt and decrypt it on read.
 */
using System;

using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	public class UserPreferences
	{
		/// <summary>
		/// Every property below reads from or writes to this group through GetSetting or
		/// ContainsSetting.
		/// </summary>
		private readonly SettingGroup settings = new SettingGroup("UserPreferences");

        private const string REG_KEY_SQLSAFE = @"SOFTWARE\Melretro\SQLsafe";
        private const string REG_KEY_SQLSAFE_MANAGEMENT_CONSOLE = @"SOFTWARE\Melretro\SQLsafe\Management Console";

		#region Constructors

		public UserPreferences()
		{
            // The default management service computer comes from the registry settings.
            AgentManagementService.Value = RegistrySettings.ManagementConsole.ManagementServiceComputer;

            // Starting with no connection makes IsRepositoryConfigured return false until a
            // connection is set.
            GetRepositoryConnectionInfoSetting().Value = null;
			// 5 is the smallest value the refresh-interval handler accepts, apart from -1.
			ServerStatusRefreshInterval.Value = 5;
			BackupFilenameTemplate.Value = @"%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe";

			// Falls back to C:\Backup when the registry holds no backup folder.
			BackupLocation.Value = RegistrySettings.ManagementConsole.BackupFolder ?? @"C:\Backup";
			BackupIoErrorRetrySettings.Value = IoErrorRetrySettings.Default;
            BackupUseCrossBlade.Value = true;
			BackupIncludeLogins.Value = false;

			BackupTsmHighLevel.Value = "Backup";
			BackupTsmLowLevel.Value = "%instance%_%database%_%backuptype%_%timestamp%.safe";
			BackupTsmConfigurationFile.Value = @"c:\program files\tivoli\tsm\baclient\dsm.opt";

			// The thread handler is attached further down, so this 0 is stored without going
			// through OperationConfig.
			BackupAgentThreads.Value = 0;

			AgentRunAsLocalSystem.Value = true;
			AgentAutoUpdateXsp.Value = true;

			// This decimal constructor takes low, middle and high 32-bit parts, a sign and a
			// scale: 2000 with scale 1 is 200.0.
			RoiTcoPerGb.Value = new decimal(2000, 0, 0, false, 1);

            HaveNotifiedRepoMaintenance.Value = false;

			// The handlers are attached after the defaults above, so only later assignments reach
			// them.
			ServerStatusRefreshInterval.BeforeChanged += ServerStatusRefreshInterval_BeforeChanged;
			BackupAgentThreads.BeforeChanged += BackupAgentThreads_BeforeChanged;
			// Unlike the other handlers, this one runs after the change, and it edits the
			// connection object that has already been stored.
			GetRepositoryConnectionInfoSetting().Changed += RepositoryConnectionInfo_Changed;
			// Reading BackupCompressionLevel here writes the Normal default first, because this
			// handler is not attached yet.
			BackupCompressionLevel.BeforeChanged += BackupCompressionLevel_BeforeChanged;
			BackupEncryptionType.BeforeChanged += BackupEncryptionType_BeforeChanged;
		}

		#endregion

		#region -- Property Setters --

		public SettingGroup SettingsStore
		{
			get { return settings; }
		}

		public SettingValue<bool> AgentAutoUpdate
		{
			get { return settings.GetSetting<bool>(AgentAutoUpdateSettingKey); }
		}

		public SettingValue<bool> AgentAutoUpdateXsp
		{
			get { return settings.GetSetting<bool>(AgentAutoUpdateXspSettingKey); }
		}

		public SettingValue<int> BackupAgentThreads
		{
			get { return settings.GetSetting<int>(BackupAgentThreadsSettingKey); }
		}

		public SettingValue<bool> AgentRunAsLocalSystem
		{
			get { return settings.GetSetting<bool>(AgentRunAsLocalSystemSettingKey); }
		}

		public string AgentRunAsUsername
		{
			// Reads decrypt the stored text, and writes store QuickEncrypt output, so the group
			// never holds the plain value. The same pattern applies to the three properties below.
			get { return EncryptionHelper.QuickDecrypt(settings.GetSetting<string>(AgentRunAsUsernameSettingKey).Value); }
			set { settings.GetSetting<string>(AgentRunAsUsernameSettingKey).Value = EncryptionHelper.QuickEncrypt(value); }
		}

		public string AgentRunAsPassword
		{
			get { return EncryptionHelper.QuickDecrypt(settings.GetSetting<string>(AgentRunAsPasswordSettingKey).Value); }
			set { settings.GetSetting<string>(AgentRunAsPasswordSettingKey).Value = EncryptionHelper.QuickEncrypt(value); }
		}

		public SettingValue<string> AgentManagementService
		{
			get { return settings.GetSetting<string>(AgentManagementServiceSettingKey); }
		}

		public SettingValue<bool> BackupUseCrossBlade
		{
			get { return settings.GetSetting<bool>(BackupUseCrossBladeKey);}
		}

		public SettingValue<string> BackupLocation
		{
			get { return settings.GetSetting<string>(BackupLocationSettingKey); }
		}

		public string BackupAuthUsername
		{
			get { return EncryptionHelper.QuickDecrypt(settings.GetSetting<string>(BackupAuthUsernameSettingKey).Value); }
			set { settings.GetSetting<string>(BackupAuthUsernameSettingKey).Value = EncryptionHelper.QuickEncrypt(value); }
		}

		public string BackupAuthPassword
		{
			get { return EncryptionHelper.QuickDecrypt(settings.GetSetting<string>(BackupAuthPasswordSettingKey).Value); }
			set { settings.GetSetting<string>(BackupAuthPasswordSettingKey).Value = EncryptionHelper.QuickEncrypt(value); }
		}

		public SettingValue<bool> BackupOverwrite
		{
			get { return settings.GetSetting<bool>(BackupOverwriteSettingKey); }
		}

		public SettingValue<IoErrorRetrySettings> BackupIoErrorRetrySettings
		{
			get
			{
				// On first read, writes IoErrorRetrySettings.Default if the group has no entry, so
				// the setting returned always holds a value.
				if (!settings.ContainsSetting<IoErrorRetrySettings>(BackupIoErrorRetrySettingsKey))
				{
					settings.GetSetting<IoErrorRetrySettings>(BackupIoErrorRetrySettingsKey).Value = IoErrorRetrySettings.Default;
				}
				return settings.GetSetting<IoErrorRetrySettings>(BackupIoErrorRetrySettingsKey);
			}
		}

		public SettingValue<CompressionLevel> BackupCompressionLevel
		{
			get
			{
				// On first read, writes CompressionLevel.Normal if the group has no entry for this
				// key.
				if (!settings.ContainsSetting<CompressionLevel>(BackupCompressionSettingKey))
				{
					settings.GetSetting<CompressionLevel>(BackupCompressionSettingKey).Value = CompressionLevel.Normal;
				}
				return settings.GetSetting<CompressionLevel>(BackupCompressionSettingKey);
			}
		}

		/// <summary>
		/// Unlike the two properties above, this one writes no default, so its value is whatever
		/// the group holds.
		/// </summary>
		public SettingValue<EncryptionType> BackupEncryptionType
		{
			get { return settings.GetSetting<EncryptionType>(BackupEncryptionSettingKey); }
		}

		public SettingValue<string> BackupFilenameTemplate
		{
			get { return settings.GetSetting<string>(BackupFilenameTemplateSettingKey); }
		}

		public SettingValue<string> BackupTsmConfigurationFile
		{
			get { return settings.GetSetting<string>(BackupTsmConfigurationFileSettingKey); }
		}

		public SettingValue<string> BackupTsmHighLevel
		{
			get { return settings.GetSetting<string>(BackupTsmHighLevelSettingKey); }
		}

		public SettingValue<string> BackupTsmLowLevel
		{
			get { return settings.GetSetting<string>(BackupTsmLowLevelSettingKey); }
		}

		public SettingValue<int> ServerStatusRefreshInterval
		{
			get { return settings.GetSetting<int>(ServerStatusRefreshIntervalSettingKey); }
		}

		public SettingValue<decimal> RoiTcoPerGb
		{
			get { return settings.GetSetting<decimal>(RoiTcoPerGbSettingKey); }
		}

		public SettingValue<bool> DisableIcmpPing
		{
			get { return settings.GetSetting<bool>(DisableIcmpPingSettingKey); }
		}

		public SettingValue<ServerStatusFilterSettings> ServerStatusFilter
		{
			get { return settings.GetSetting<ServerStatusFilterSettings>(ServerStatusFilterSettingsKey); }
		}


		public SettingValue<bool> HaveNotifiedRepoMaintenance
		{
			get { return settings.GetSetting<bool>(HaveNotifiedRepoMaintenanceSettingKey); }
		}
		
		public SettingValue<bool> BackupIncludeLogins
		{
			get { return settings.GetSetting<bool>(BackupIncludeLoginsKey); }
		}

		#endregion

		#region Option definitions

		/// <summary>
		/// These strings are the lookup keys into the group, so changing one makes its property
		/// address a different entry.
		/// </summary>
		public const string RepositoryConnectionInfoSettingKey = "UserPreferences.RepositoryConnectionInfo";
		public const string ServerStatusRefreshIntervalSettingKey = "UserPreferences.ServerStatusRefreshInterval";

		public const string AgentAutoUpdateSettingKey = "UserPreferences.AgentAutoUpdate";
		public const string AgentAutoUpdateXspSettingKey = "UserPreferences.AgentAutoUpdateXsp";
		public const string AgentRunAsLocalSystemSettingKey = "UserPreferences.AgentRunAsLocalSystem";
		public const string AgentRunAsUsernameSettingKey = "UserPreferences.AgentRunAsUsername";
		public const string AgentRunAsPasswordSettingKey = "UserPreferences.AgentRunAsPassword";
		public const string AgentManagementServiceSettingKey = "UserPreferences.AgentManagementServiceSettingKey";

		public const string BackupAgentThreadsSettingKey = "UserPreferences.BackupAgentThreads";
		/// <summary>
		/// Unlike most keys here, this one has no "UserPreferences." prefix, and existing entries
		/// are found only under the exact string.
		/// </summary>
		public const string BackupUseCrossBladeKey = "BackupUseCrossBladeKey";
		public const string BackupIncludeLoginsKey = "UserPreferences.IncludeLogins";
		public const string BackupLocationSettingKey = "UserPreferences.BackupLocation";
		public const string BackupAuthUsernameSettingKey = "UserPreferences.BackupAuthUsername";
		public const string BackupAuthPasswordSettingKey = "UserPreferences.BackupAuthPassword";
		public const string BackupOverwriteSettingKey = "UserPreferences.BackupOverwrite";
		public const string BackupIoErrorRetrySettingsKey = "UserPreferences.BackupIoErrorRetry";
		public const string BackupCompressionSettingKey = "UserPreferences.BackupCompression";
		public const string BackupEncryptionSettingKey = "UserPreferences.BackupEncryption";
		public const string BackupFilenameTemplateSettingKey = "UserPreferences.BackupFilenameTemplate";
		public const string BackupTsmConfigurationFileSettingKey = "UserPreferences.BackupTsmConfigurationFile";
		public const string BackupTsmHighLevelSettingKey = "UserPreferences.BackupTsmHighLevel";
		/// <summary>
		/// The key includes the ".6.4" suffix, so an entry stored under
		/// "UserPreferences.BackupTsmLowLevel" is not read by this property.
		/// </summary>
		public const string BackupTsmLowLevelSettingKey = "UserPreferences.BackupTsmLowLevel.6.4";

		public const string RoiTcoPerGbSettingKey = "UserPreferences.RoiTcoPerGb";
		public const string ServerStatusFilterSettingsKey = "UserPreferences.ServerStatusFilterSettings.6.0";

		public const string DisableIcmpPingSettingKey = "UserPreferences.DisableIcmpPing";
        public const string HaveNotifiedRepoMaintenanceSettingKey = "UserPreferences.HaveNotifiedRepoMaintenance";
		#endregion

		#region -- Option Event Handlers --

		private static void ServerStatusRefreshInterval_BeforeChanged(object sender, BeforeSettingChangedEventArgs e)
		{
			// Cancels the change for any value below 5 except -1. For example, 0 and 3 are
			// refused, while -1, 5 and 60 are accepted. NewValue must be a boxed int.
			if ((int) e.NewValue < 5 && (int) e.NewValue != -1)
			{
				e.Cancel = true;
			}
		}

		private static void BackupAgentThreads_BeforeChanged(object sender, BeforeSettingChangedEventArgs e)
		{
			// Replaces the requested thread count with the value OperationConfig returns for the
			// current version, so the stored count can differ from the one assigned.
			e.NewValue = OperationConfig.GetCompatibleThreadSetting((int)e.NewValue, SQLsafeVersion.Current, false);
		}

		private static void RepositoryConnectionInfo_Changed(object sender, SettingChangedEventArgs e)
		{
			// The as-cast skips null and values of other types. A real connection is set to
			// pooled, gets the default timeout, and has network resolution turned off.
			SqlServerConnectionInfo cxn = e.Value as SqlServerConnectionInfo;
			if (cxn != null)
			{
				cxn.Pooled = true;
				cxn.ConnectionTimeout = SqlServerHelper.DefaultCommandTimout;
			    cxn.DisableNetworkResolution = true;
			}
		}

		private void BackupEncryptionType_BeforeChanged(object sender, BeforeSettingChangedEventArgs e)
		{
			// Also passes whether FIPS is enabled, so the stored encryption type is the one
			// OperationConfig returns for the current version and FIPS state.
			e.NewValue = OperationConfig.GetCompatibleEncryptionType((EncryptionType)e.NewValue, SQLsafeVersion.Current, false, EncryptionHelper.IsFipsEnabled());
		}

		private void BackupCompressionLevel_BeforeChanged(object sender, BeforeSettingChangedEventArgs e)
		{
			// Replaces the requested level with the one OperationConfig returns for the current
			// version.
			e.NewValue = OperationConfig.GetCompatibleCompressionLevel((CompressionLevel)e.NewValue, SQLsafeVersion.Current, false);
		}
		#endregion

		#region -- Methods --

		public bool IsRepositoryConfigured()
		{
			// Returns false when no connection is stored. Otherwise it returns whatever the
			// connection's IsValid reports.
			SqlServerConnectionInfo connInfo = this.GetRepositoryConnectionInfoSetting().Value;
			if (connInfo == null) { return false; }
			return connInfo.IsValid;
		}

		/// <summary>
		/// The constructor also uses this accessor to set the null default and to attach the
		/// Changed handler.
		/// </summary>
		public SettingValue<SqlServerConnectionInfo> GetRepositoryConnectionInfoSetting()
		{
			return settings.GetSetting<SqlServerConnectionInfo>(RepositoryConnectionInfoSettingKey);
		}
		#endregion
	}
}
