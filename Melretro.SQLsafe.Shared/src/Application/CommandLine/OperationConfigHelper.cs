/*
 * Turns parsed command-line arguments into an operation configuration for backup, restore, instant
 * restore and verify actions. TryCreateConfig picks the config type from the action argument's
 * name and hands it to one of two PopulateConfig overloads. Each overload first applies the shared
 * options through PopulateCommonConfig (restore goes through PopulateCommonRestoreConfig), then
 * adds its own. Order matters throughout: later assignments overwrite earlier ones, and checks on
 * BackupFilename only work after the action's last value has been copied into it.
 */
using Melretro.SQLsafe.Processes;
using Melretro.SQLsafe.Shared.Service.Backup;
using System;
using System.Collections;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
	public static class OperationConfigHelper
	{
		#region public methods

		public static bool TryCreateConfig(
			CommandLineArgument actionArg,
			CommandLineArgumentCollection allArgs,
			out OperationConfig config)
		{
			// Backup and log-ship backup share one config type and the backup overload of
			// PopulateConfig.
			if (ArgumentHelper.AnyMatch(actionArg.Name, CliOption.BackupAction.Name, CliOption.LogShipBackupAction.Name))
			{
				config = new BackupOperationConfig();
				PopulateConfig((BackupOperationConfig)config, actionArg, allArgs);
			}
			else if (ArgumentHelper.AnyMatch(actionArg.Name, CliOption.RestoreAction.Name, CliOption.LogShipRestoreAction.Name, CliOption.RestoreLastAction.Name))
			{
				// A restore-family action becomes an instant restore when the Instant option is
				// present. The cast to RestoreOperationConfig then requires
				// InstantRestoreOperationConfig to be a RestoreOperationConfig at run time.
				config = allArgs.Contains(CliOption.Instant) ? (OperationConfig)new InstantRestoreOperationConfig() : new RestoreOperationConfig();
				PopulateConfig((RestoreOperationConfig)config, actionArg, allArgs);
			}
			else if (ArgumentHelper.AnyMatch(actionArg.Name, CliOption.InstantRestoreAction.Name))
			{
				config = new InstantRestoreOperationConfig();
				PopulateConfig((RestoreOperationConfig)config, actionArg, allArgs);
			}
			else if (ArgumentHelper.AnyMatch(actionArg.Name, CliOption.VerifyAction.Name))
			{
				// Verify reuses the restore population path, so the same cast applies to
				// VerifyOperationConfig.
				config = new VerifyOperationConfig();
				PopulateConfig((RestoreOperationConfig)config, actionArg, allArgs);
			}
			else
			{
				// An unknown action yields a null config and false; nothing is populated.
				config = null;
				return false;
			}
			return true;
		}

		#endregion

		#region private methods

      // General options shared between backup and restore commands
      private static void PopulateCommonConfig(OperationConfig config, CommandLineArgument actionArg, CommandLineArgumentCollection allArgs)
      {
         // Each of the three inputs is asserted before any option is read.
         ArgumentHelper.AssertNotNull(config, "config");
         ArgumentHelper.AssertNotNull(actionArg, "actionArg");
         ArgumentHelper.AssertNotNull(allArgs, "allArgs");


         // Diff and Log are stored as raw strings, with no parsing here.
         allArgs.ProcessFirst(CliOption.Diff, delegate(CommandLineArgument arg)
         {
            // whatever value is provided (backup or restore), we will let the operation class figure out what it means
            config.DifferentialSpec = arg.Value;
         });

         allArgs.ProcessFirst(CliOption.Log, delegate(CommandLineArgument arg)
         {
            // whatever value is provided (backup or restore), we will let the operation class figure out what it means
            config.LogSpec = arg.Value;
         });

         // The last argument only value should be the backup/restore file spec; there is only one valid 
         // spot for it to exist, thus we will just override it with this value at this point if it exists here
         if (actionArg.Values.Count > 0)
         {
            // Only the last action value is taken. For values ["MyDb", "x.safe"] the filename is
            // "x.safe"; with a single value, that value becomes the filename.
            config.BackupFilename = actionArg.Values[actionArg.Values.Count - 1];
         }

         allArgs.ProcessFirst(CliOption.BackupLocation, arg => config.BackupLocation = arg.Value);

         allArgs.ProcessFirst(CliOption.Server, arg => config.SqlServerName = arg.Value);

         allArgs.ProcessFirst(CliOption.BackupSet, arg => config.BackupSet = arg.Value);

         allArgs.ProcessFirst(CliOption.BackupType, delegate(CommandLineArgument arg)
         {
            try
            {
               // The value is first converted as a BackupType. If that throws ArgumentException,
               // it retries through ParseOrDefault with int as the first type argument, giving a
               // numeric value a second path.
               config.BackupType = arg.ValueAs<BackupType>();
            }
            catch (ArgumentException)
            {
               config.BackupType = EnumUtility.ParseOrDefault<int, BackupType>(arg.Value);
            }
         });


         // Database/Server command
         if (!allArgs.ProcessFirst(CliOption.DatabaseName, arg => config.DatabaseName = arg.Value))
         {
            // This runs only when no DatabaseName option was found, and falls back to the action
            // argument's Value.
            config.DatabaseName = actionArg.Value; // backward compatibility - would overwrite a previous attempt but that's what the original code would do
         }

         // Database Options

         allArgs.ProcessFirst(CliOption.Password, delegate(CommandLineArgument arg)
         {
            // One plain password fills all three password fields. The encrypted backup and restore
            // options are read after it, so they override their own side.
            config.Password = arg.Value;
            config.BackupPassword = arg.Value;
            config.RestorePassword = arg.Value;
         });
         allArgs.ProcessFirst(CliOption.EncryptedBackupPassword, arg => config.BackupPassword = arg.Value);
         allArgs.ProcessFirst(CliOption.EncryptedRestorePassword, arg => config.RestorePassword = arg.Value);
         allArgs.ProcessFirst(CliOption.EncryptionType, arg => config.EncryptionType = EnumUtility.ParseOrDefault<ByteEncryptionType>(arg.Value));
         
         allArgs.ProcessFirst(CliOption.IncludeLogins, delegate(CommandLineArgument arg)
         {			
				// The option's presence alone enables login export; its value only selects the
				// method.
				config.IncludeLogins = true; // turn on login export (also turns on SqlDmo export)

				// Could specify that they want to use the new method
				config.IncludeLoginsMethod = EnumUtility.ParseOrDefault<LoginExportMethod>(arg.Value);
         });

			// Notification Options
			allArgs.ProcessAll(CliOption.MailTo, delegate(CommandLineArgument arg)
															  {
																  // handle the comma separated case
																  string emailAddresses = arg.Value.Trim(' ', ';');
																  // Trim removes only leading and trailing spaces and
																  // semicolons. Splitting a list is left to
																  // AddRecipients, and ProcessAll handles each MailTo
																  // occurrence.
																  config.AddRecipients(emailAddresses);
															  });

			// Disk/Tape Options

			if (config is IVirtualDeviceConfig)
			{
				// Threads is only read for configs implementing IVirtualDeviceConfig. The
				// converter's result is cast to uint, so a value it cannot convert fails here
				// rather than defaulting.
				allArgs.ProcessFirst(CliOption.Threads, arg => ((IVirtualDeviceConfig)config).Threads = (uint) new UintTypeConverter().ConvertFromString(arg.Value));
			}

			// Other Options
			allArgs.ProcessFirst(CliOption.RecoveryMode, arg => config.RecoveryMode = EnumUtility.ParseOrDefault<RecoveryMode>(arg.Value));

         // SQL Server security options
         ApplySecurityOptions(config, allArgs);

         // Other options
         allArgs.ProcessFirst(CliOption.NoStatus, arg => config.NoStatus = true);

			// Presence-only flags; any value given with them is ignored.
			allArgs.ProcessFirst(CliOption.Checksum, arg => config.Checksum = true);
			allArgs.ProcessFirst(CliOption.ContinueAfterError, arg => config.ContinueAfterBackupError = true);

			allArgs.ProcessFirst(CliOption.ReadWriteFileGroups, arg => config.ReadWriteFileGroups = true);

			allArgs.ProcessFirst(CliOption.InstanceName, arg => config.InstanceName = arg.Value);

			// TSM client options
			SetTsmOptions(config.StorageConfigOptions, allArgs);

			// The TSM provider is set for every config. Only StorageType, Tape or Disk, depends on
			// whether the filename matches the Tsm option.
			config.StorageProvider = StorageDeviceProvider.TSM;
			// paths that end in .tsm should be specified with -tsm
			if (ArgumentHelper.AnyMatch(config.BackupFilename, CliOption.Tsm))
			{
				// shouldn't have value
				config.StorageType = StorageDevice.Tape;
				// The Tsm marker is not a real file, so the filename is cleared and cross-blade is
				// forced off.
				config.BackupFilename = null;
				config.CrossBladeEnabled = false; // by default we require it to be disabled
			}
			else
			{
				config.StorageType = StorageDevice.Disk;
			}

			// This scans every argument, not just the first match. An instant restore that already
			// has additional media sets sends each file, taking only item.Value, to the last set's
			// striped files; otherwise all values are appended to the config's own list.
			foreach (var item in allArgs)
			{
				if (CliOption.AdditionalBackupFile.IsMatch(item.Name, false) || CliOption.BackupFile.IsMatch(item.Name, false))
				{
					// MultiSafe Restore
					if (config is InstantRestoreOperationConfig && ((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count > 0)
					{
					  ((InstantRestoreOperationConfig) config).AdditionalMediaSets[((InstantRestoreOperationConfig) config).AdditionalMediaSets.Count - 1].StripedBackupFiles.Add(item.Value);
					}
					else
					{
					   config.StripedBackupFiles.AddRange(item.Values);
					}
				}
			}

			// Windows authentication is applied after the TSM and file options. It only touches
			// the Windows fields, so its order relative to them is free.
			allArgs.ProcessFirst(CliOption.UndoFile, arg => config.UndoFile = arg.Value);
			// Windows authentication options
			SetWindowsAuthOptions(config, allArgs);

			// SQLsafe Policies
			allArgs.ProcessFirst(CliOption.Policy, arg => config.SqlSafePolicyFile = arg.Value);
			// The VDB value is parsed with ParseOrDefault rather than the throwing converter used
			// for BackupType.
			allArgs.ProcessFirst(CliOption.VDB, arg => config.VirtualDeviceProvider = EnumUtility.ParseOrDefault<VirtualDeviceProvider>(arg.Value));
		}
			
		public static void PopulateConfig(
			BackupOperationConfig config,
			CommandLineArgument actionArg,
			CommandLineArgumentCollection allArgs)
		{
			// Common options must come first, because the truncate-only check below reads the
			// BackupFilename they set.
			PopulateCommonConfig(config, actionArg, allArgs);

			allArgs.ProcessFirst(CliOption.BackupDescription, arg => config.Command.Description = arg.Value);
			allArgs.ProcessFirst(CliOption.BackupName, arg => config.Command.BackupName = arg.Value);
			allArgs.ProcessFirst(CliOption.NoTruncate, arg => config.Command.LogTruncation = LogTruncationType.NoTruncateLog);

			// TruncateOnly given in the filename position is a marker, not a file. It switches to
			// a log truncate-only backup and clears the filename.
			if (ArgumentHelper.AnyMatch(config.BackupFilename, CliOption.TruncateOnly))
			{
				// shouldn't have value
				config.BackupLogTruncateOnly = true;
				config.BackupFilename = null;
			}
			else
			{
				config.BackupLogTruncateOnly = false;
			}

			// Mirror Options
			allArgs.ProcessFirst(CliOption.Delete, arg => config.Command.Expire = arg.Value);

			allArgs.ProcessFirst(CliOption.DeleteMirror, arg => config.Command.MirrorsDeleted = true);

			// The option's presence makes mirror errors fail the operation; without it, the
			// property keeps whatever default the command has.
			allArgs.ProcessFirst(CliOption.FailOnMirrorError, arg => config.Command.MirrorErrorsIgnored = false);

         // Media Options
			allArgs.ProcessFirst(CliOption.Overwrite, arg => config.Command.OverwriteMedia = true);
			// Overwrite and Init are two spellings with the same effect.
			allArgs.ProcessFirst(CliOption.Init, arg => config.Command.OverwriteMedia = true);

			allArgs.ProcessFirst(CliOption.Verify, arg => config.Command.VerifyStatement = true);

			allArgs.ProcessAll(CliOption.MirrorFile, delegate(CommandLineArgument arg)
																	{
																		// Each MirrorFile occurrence becomes one separate
																		// mirror list. For example, "a.safe,b.safe" yields
																		// one BackupFileList of two files; there is no
																		// trimming around the commas.
																		var backupFileList = arg.Value.Split(new[]{','});
																		config.Command.MirrorBackupFiles.Add(new BackupFileList(backupFileList));
																	});

			allArgs.ProcessFirst(CliOption.NoSkip, arg => config.Command.SkipChecks = false);

			allArgs.ProcessFirst(CliOption.MaxTransferSize, delegate(CommandLineArgument arg)
																			{
                                                                            // These transfer-tuning options only apply to
                                                                            // SqlDirectBackupOperationConfig; for other backup
                                                                            // configs they are silently ignored.
                                                                            if (config is SqlDirectBackupOperationConfig)
                                                                            {
                                                                               int kilobytesPerTransfer = EnumUtility.ParseOrDefault<int>(arg.Value);
                                                                               ((SqlDirectBackupOperationConfig)config).KilobytesPerTransfer = kilobytesPerTransfer;
                                                                            }
																			});

			allArgs.ProcessFirst(CliOption.NumBuffers, delegate(CommandLineArgument arg)
																		{
                                                                            if (config is SqlDirectBackupOperationConfig)
                                                                            {
                                                                               int buffers = EnumUtility.ParseOrDefault<int>(arg.Value);
                                                                               ((SqlDirectBackupOperationConfig)config).NumberOfBuffers = buffers;
                                                                            } 
																		});

			allArgs.ProcessFirst(CliOption.TransferBlockSize, delegate(CommandLineArgument arg)
																				  {
																					  // The block size is parsed before the type check,
																					  // but it is only stored for
																					  // SqlDirectBackupOperationConfig.
																					  int blockSize = EnumUtility.ParseOrDefault<int>(arg.Value);
                                                                                      if (config is SqlDirectBackupOperationConfig)
                                                                                      {
                                                                                         ((SqlDirectBackupOperationConfig)config).BlockSizeInBytes = blockSize;
                                                                                      } 
																				  });
			allArgs.ProcessFirst(CliOption.CompressionLevel,
				delegate(CommandLineArgument arg)
				{
					// The parsed integer is wrapped in CompressionLevelType for every backup
					// config type.
					config.CompressionLevel =  new CompressionLevelType(EnumUtility.ParseOrDefault<int>(arg.Value));
				});

			// Data Options
			allArgs.ProcessFirst(CliOption.CopyOnly, delegate{config.Command.CopyOnly = true;});

			allArgs.ProcessFirst(CliOption.NoWrite, arg => config.Command.NoWrite = true);

			// Write retries are stored on the command, while restore read retries go on the config
			// itself.
			allArgs.ProcessFirst(CliOption.RetryWrites, delegate(CommandLineArgument arg) { config.Command.Retries = EnumUtility.ParseOrDefault<int>(arg.Value); });
		}
		
		private static void PopulateCommonRestoreConfig(CommonRestoreOperationConfig config, CommandLineArgument actionArg, CommandLineArgumentCollection allArgs)
		{
         // Instant restore applies the common options once per backup-set group, all on the same
         // config. Scalar options found in a later group overwrite earlier ones, while striped
         // files keep accumulating into whichever media set is last at that time.
         if (config is InstantRestoreOperationConfig)
         {
            // For multi-safe operation, go through each backup set and add to this config
            // MultiSafe requires an extra level of clumping that flat backup operations don't
            System.Collections.Generic.List<CommandLineArgumentCollection> backupSets = allArgs.SplitIntoBackupSets();
            foreach (CommandLineArgumentCollection backupSet in backupSets)
            {
               PopulateCommonConfig(config, actionArg, backupSet); // populate from each additional backup set
            }
         }
         else
         {
            PopulateCommonConfig( config, actionArg, allArgs );
         }
		}

		public static void PopulateConfig(
			RestoreOperationConfig config,
			CommandLineArgument actionArg,
			CommandLineArgumentCollection allArgs)
		{
			// Restore-specific options below are read from the full argument list, not per backup
			// set.
			PopulateCommonRestoreConfig( config, actionArg, allArgs );

			// Restore Specific Database Options
			allArgs.ProcessFirst(CliOption.Age, arg => config.KeepDatabaseNonOperationalAfter = (uint) new UintTypeConverter().ConvertFromString(arg.Value));

			allArgs.ProcessFirst(CliOption.DisconnectUsers, arg => config.DisconnectUsersInDatabaseBeforeRestore = true);

         allArgs.ProcessFirst(CliOption.LoadDelay, arg => config.DelayLoadBetweenFiles = (uint) new UintTypeConverter().ConvertFromString(arg.Value));

         allArgs.ProcessFirst(CliOption.Replace, arg => config.ForceRestoreOverExistingDatabase = true);

         // The parse result is discarded. An unparseable StopAt leaves DateTime.MinValue in
         // StopInTransactionLogMode, because DateTime.TryParse writes that value on failure.
         allArgs.ProcessFirst(CliOption.StopAt, arg => TryParseDateTime(arg, out config.StopInTransactionLogMode));

         // StopAtMark, StopBeforeMark and After all write RecoverUntilLsn. If several are given,
         // every flag stays true and the last processed, After, decides the target.
         allArgs.ProcessFirst(CliOption.StopAtMark, delegate(CommandLineArgument arg)
                                                       {
                                                          config.StopInMarkedTransaction = true;
                                                          config.RecoverUntilLsn = arg.Value;
                                                       });

         allArgs.ProcessFirst(CliOption.StopBeforeMark, delegate(CommandLineArgument arg)
                                                          {
                                                             config.StopBeforeMarkedTransaction = true;
                                                             config.RecoverUntilLsn = arg.Value;
                                                          });

         allArgs.ProcessFirst(CliOption.After, delegate(CommandLineArgument arg)
                                                       {
                                                          config.After = true;
                                                          config.RecoverUntilLsn = arg.Value;
                                                       });

         allArgs.ProcessFirst(CliOption.KeepReplication, arg => config.KeepReplication = true);

         allArgs.ProcessFirst( CliOption.IncludeSubdirs, arg => config.IncludeSubdirs = true );

			// Data Options
			allArgs.ProcessFirst(CliOption.RetryReads, delegate(CommandLineArgument arg) { config.Retries = EnumUtility.ParseOrDefault<int>(arg.Value); });
		}

		/// <summary>
		/// TSM settings go into an untyped dictionary keyed by TsmOptionKey. The encrypted owner
		/// password is read after the plain one and replaces it. IncludeInactive stores a bool,
		/// while the other keys store strings.
		/// </summary>
		public static void SetTsmOptions(IDictionary options, CommandLineArgumentCollection args)
		{
			// Required for operation
			args.ProcessFirst(CliOption.TsmClientOwnerName,arg => options[TsmOptionKey.ClientOwnerName] = arg.Value);
			args.ProcessFirst(CliOption.TsmFileSpace,arg => options[TsmOptionKey.FilespaceName] = arg.Value);
			args.ProcessFirst(CliOption.TsmClientOwnerPassword,arg => options[TsmOptionKey.ClientOwnerPassword] = arg.Value);
			args.ProcessFirst(CliOption.EncryptedTsmClientOwnerPassword, arg => options[TsmOptionKey.ClientOwnerPassword] = arg.Value);

			// Optional
			args.ProcessFirst(CliOption.TsmConfigFile,arg => options[TsmOptionKey.ConfigFile] = arg.Value);
			args.ProcessFirst(CliOption.TsmHighLevel,arg => options[TsmOptionKey.HighLevel] = arg.Value);
			args.ProcessFirst(CliOption.TsmLowLevel,arg => options[TsmOptionKey.LowLevel] = arg.Value);
			args.ProcessFirst(CliOption.TsmIncludeInactive, arg => options[TsmOptionKey.IncludeInactive] = true);
			args.ProcessFirst(CliOption.TsmId, arg => options[TsmOptionKey.TsmId] = arg.Value);
			args.ProcessFirst(CliOption.TsmManagementClass, arg => options[TsmOptionKey.ManagementClass] = arg.Value);
			args.ProcessFirst(CliOption.TsmTcpServerAddress, arg => options[TsmOptionKey.TcpServerAddress] = arg.Value);
			args.ProcessFirst(CliOption.TsmTcpPort, arg => options[TsmOptionKey.TcpPort] = arg.Value);
		}

		/// <summary>
		/// The encrypted Windows password is read last and wins over the plain one.
		/// </summary>
		public static void SetWindowsAuthOptions(OperationConfig config, CommandLineArgumentCollection args)
		{
			args.ProcessFirst(CliOption.WindowsUsername, arg => config.WindowsUsername = arg.Value);
			args.ProcessFirst(CliOption.WindowsPassword, delegate(CommandLineArgument arg) { config.WindowsPassword = arg.Value; });
			args.ProcessFirst(CliOption.EncryptedWindowsPassword, arg => config.WindowsPassword = arg.Value);

			// prevent -windowspassword without -windowsusername
			if (config.WindowsUsername == null)
				config.WindowsPassword = null;
		}

		/// <summary>
		/// SecurityModel must be read first, because the branch below depends on it.
		/// </summary>
		internal static void ApplySecurityOptions(OperationConfig config, CommandLineArgumentCollection args)
		{
			args.ProcessFirst(CliOption.SecurityModel, 
				delegate(CommandLineArgument arg) 
					{ config.SecurityModel = arg.ValueAs<SecurityModel>(); });

         // SQL credentials are only read for the User model, or when an installer configuration
         // action is present. Otherwise any credentials are cleared, even if they were supplied.
         if (config.SecurityModel == SecurityModel.User || args.Contains(CliOption.InstallerConfigAction))
			{//-user was specified
				args.ProcessFirst(CliOption.SqlUsername, arg=>config.SqlServerUsername = arg.Value);
				args.ProcessFirst(CliOption.SqlPassword, arg=>config.SqlServerPassword = arg.Value);
				args.ProcessFirst(CliOption.EncryptedSqlPassword, arg=>config.SqlServerPassword = arg.Value);
			}
			else // sysadmin - null out the username and password
			{
				config.SqlServerUsername = null;
				config.SqlServerPassword = null;
			}
		}

		/// <summary>
		/// A date and a time given as two separate values are joined with a space and parsed as one
		/// string.
		/// </summary>
		private static bool TryParseDateTime(CommandLineArgument arg, out DateTime value)
		{
			if (arg.Values.Count == 2)
				return DateTime.TryParse(arg.Values[0] + " " + arg.Values[1], out value);

			if (arg.Values.Count == 1)
				return DateTime.TryParse(arg.Value, out value);
			
			// Any other value count is rejected: MinValue is written and false returned.
			value = DateTime.MinValue;
			return false;
		}

	   #endregion
	}
}
