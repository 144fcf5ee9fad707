/*
 * Turns backup, restore, verify and instant-restore option objects into SQLsafeCmd command lines,
 * building one CommandLineBuilder per config. Each public GetScript picks the action token and its
 * positional values, then passes the builder to a chain of static helpers that add type-specific
 * arguments first and the shared OperationConfig arguments last. Log-shipping and restore-policy
 * scripts are then cut down to the arguments their parsers define. After that the caller's
 * mandatory arguments are appended and arguments the target CliVersion lacks are stripped. In
 * repository mode, credential arguments are removed as well. The instance settings (executable,
 * escaping, extended server names, repository mode, version and mandatory arguments) are read on
 * each call, so changing them only affects scripts built afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
	/// <summary>
	/// Provides methods for generating SQLsafeCmd.exe scripts based on a collection of backup and restore options.
	/// </summary>
	public partial class CliScriptGenerator : IScriptGenerator
	{
		#region Constants

		/// <summary>
		/// Default value used in <see cref="CliScriptGenerator(string)"/> and <see cref="Executable"/> property when no value is provided.
		/// </summary>
		public const string DEFAULT_EXECUTABLE        = "SQLsafeCmd.exe";
		/// <summary>
		/// The default location of the SQLsafeCmd.exe executable: "C:\Program Files\Melretro\SQLsafe\"
		/// </summary>
		public const string DEFAULT_EXECUTABLE_PATH = @"C:\Program Files\Melretro\SQLsafe\";

		#endregion

		#region Fields

		/// <summary>
		/// Backs AllowExtendedServerNames. When true, the shared argument step resolves the
		/// complete server/instance name into a server argument plus an optional instance or port
		/// argument, and it skips the separate instance-name argument.
		/// </summary>
		private bool extendedServerNamesEnabled;
		/// <summary>
		/// When true, every generated script has its credential and password arguments stripped by
		/// RemoveCredentialArguments. Restore scripts that carry an encryption key then get an
		/// explicit encryption-type argument in place of the removed restore password.
		/// </summary>
		private bool forRepository;
		/// <summary>
		/// When true, each new builder switches to the BatchFile argument formatter before any
		/// arguments are added.
		/// </summary>
		private bool advancedEscaping;
		/// <summary>
		/// Readonly reference, so callers fill this same collection through ManditoryArguments. Its
		/// contents are appended to every script after any log-shipping or restore-policy
		/// filtering, so the filtering never drops them. They are appended before unsupported and
		/// credential arguments are removed, so those removals still apply to them.
		/// </summary>
		private readonly CommandLineArgumentCollection manditoryArguments = new CommandLineArgumentCollection();

		/// <summary>
		/// Stored already quoted when the value contains a space. Each CommandLineBuilder is
		/// constructed with this exact text.
		/// </summary>
		private string executable;

		/// <summary>
		/// The specified command script version of the CliScriptGenerator. Scripts will be generated to
		/// be compatible with the specified version.
		/// </summary>
		private Version version = SQLsafeVersion.Current;

		#endregion

		#region Constructors

		/// <summary>
		/// Constructs a CliScriptGenerator instance to support lookups for statements that can be executed on remote clients, such as repository servers.
		/// </summary>
		public CliScriptGenerator(bool allowExtendedServerNames, bool forRepository, bool advancedEscaping)
			: this(DEFAULT_EXECUTABLE)
		{
			// The chained constructor has already set Executable to DEFAULT_EXECUTABLE before
			// these three flags are stored.
			this.extendedServerNamesEnabled = allowExtendedServerNames;
			this.forRepository = forRepository;
			this.advancedEscaping = advancedEscaping;
		}

		/// <summary>
		/// Constructs a CliScriptGenerator instance to support lookups for statements that can be executed on remote clients, such as repository servers.
		/// </summary>
		public CliScriptGenerator(bool allowExtendedServerNames, bool forRepository)
			: this(allowExtendedServerNames, forRepository, false)
		{ }

		/// <summary>
		/// Constructs a CliScriptGenerator instance, generating SQLsafeCmd.exe backup and restore scripts based on backup and restore options defined in internal instances of
		/// BackupOperationConfig or RestoreOperationConfig.
		/// </summary>
		public CliScriptGenerator()
			: this(DEFAULT_EXECUTABLE)
		{
		}

		///<summary>
		///Constructs a <see cref="CliScriptGenerator"/> object that creates CLI backup and restore scripts.
		///</summary>
		///<param name="executable">The name of the executable used in script statements. Defaults to <see cref="CliScriptGenerator.DEFAULT_EXECUTABLE"/> constant</param>
		public CliScriptGenerator(string executable)
		{
			// Goes through the property setter, so a null or empty name falls back to the assembly
			// directory and a name containing a space gets quoted.
			Executable = executable;
		}

		#endregion

		#region Public interface

		/// <summary>
		/// Indicates whether Instance / Server name parameters should include the entire value provided instead of just
		/// Server or Instance, respectively.
		/// </summary>
		/// <remarks>
		/// When true, the server portion of a value passed for either name element will include both server and instance
		/// name values.  Leaving disabled will only return values for either server or instance.
		/// </remarks>
		public bool AllowExtendedServerNames
		{
			// Read by the static helpers through the IScriptGenerator interface, not through the
			// field.
			get { return extendedServerNamesEnabled; }
			set { extendedServerNamesEnabled = value; }
		}

		/// <summary>
		/// Gets/sets the filename of the executable used in script statements. 
		/// </summary>
		/// <remarks>
		/// When the provided value contains a space, encapsulate it with quotation marks.
		/// </remarks>
		public string Executable
		{
			// Returns the possibly quoted form produced by the setter.
			get { return executable; }
			set
			{
				// The fallback is the directory of the executing assembly joined with
				// DEFAULT_EXECUTABLE, not DEFAULT_EXECUTABLE_PATH.
				if (string.IsNullOrEmpty(value))
					executable = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DEFAULT_EXECUTABLE);
				else
					executable = value;

				// For example, C:\Program Files\Melretro\SQLsafe\SQLsafeCmd.exe contains a space
				// and is stored as "C:\Program Files\Melretro\SQLsafe\SQLsafeCmd.exe" with
				// surrounding double quotes.
				if (executable.Contains(" "))
					executable = @"""" + executable + @"""";
			}
		}

		/// <summary>
		/// Returns the collection of manditory arguments to include in all generated scripts.
		/// </summary>
		public CommandLineArgumentCollection ManditoryArguments
		{
			// Returns the live collection, so additions made here apply to every later GetScript
			// call on this instance.
			get { return manditoryArguments; }
		}

		/// <summary>
		/// Gets or sets the version of the command script to generate.
		/// The script generated will remain compitable with the specified command script version.
		/// If no value is specified (null), then the current script version is used.
		/// </summary>
		public Version CliVersion
		{
			// Never null, because the setter replaces null with SQLsafeVersion.Current.
			get { return this.version; }
			set
			{
				// Assigning null resets the target to the current version rather than clearing it.
				if (value == null)
					this.version = SQLsafeVersion.Current;
				else
					this.version = value;
			}
		}

		/// <summary>
		/// Gets the combined script of all provided operation configs.
		/// </summary>
		/// <param name="configs">Instances of any subclasses of <see cref="OperationConfig"/> containing backup, restore, or verify options.</param>
		/// <returns>A script based on provided operation configs.</returns>
		public string GetScript(params BackupOperationConfig[] configs)
		{
			// Each config is scripted with no include or exclude lists. A non-log-shipping config
			// therefore needs a DatabaseName, or the inner call throws InvalidOperationException.
			StringBuilder result = new StringBuilder();
			foreach (BackupOperationConfig config in configs)
			{
				// CR LF on every platform: OperationConfig.GetScript drops the last two characters.
				result.Append(GetScript(config, (IList<string>)null, null)).Append("\r\n");
			}
			// With no configs the result is an empty string. Otherwise each script is followed by
			// CR LF.
			return result.ToString();
		}

		/// <summary>
		/// Consumes instances of the <see cref="BackupOperationConfig"/> class and assembles a single script to execute all backup jobs.
		/// </summary>
		/// <param name="config">The backup options used to construct the backup script.</param>
		/// <param name="includeDatabases">A list of databases to include in this backup operation.  A null or empty collection will cause the full script for a single database to be returned.</param>
		/// <param name="excludeDatabases">A list of databases to exclude from this backup operation.  For a single server, this will only exclude the database from applying options during the operation.</param>
		/// <returns>A string containing a command line script to perform the backup options included in the provided <paramref name="config"/>.</returns>
		public string GetScript(BackupOperationConfig config, IList<string> includeDatabases, IList<string> excludeDatabases)
		{
			// A new builder per call, so arguments never carry over between scripts.
			CommandLineBuilder cliBuilder = new CommandLineBuilder(Executable);
			if (advancedEscaping)
				cliBuilder.Formatter = CommandLineArgumentFormatters.BatchFile;

			CommandLineArgument dbArg;
			// The log-shipping action takes no positional values. The database name and location
			// are added later as named DatabaseName and BackupLocation arguments by the shared
			// step.
			if (config.IsLogShippingOperation)
			{
				cliBuilder.Arguments.Add(CliOption.LogShipBackupAction);
			}
			else
			{
				// Add returns the new argument, and its Values list holds the positional database
				// names followed by the target.
				dbArg = cliBuilder.Arguments.Add(CliOption.BackupAction);
				// A non-empty include list replaces config.DatabaseName. For example, ["a","b"]
				// for a file backup gives the values a, b and then the backup filename.
				if(includeDatabases != null && includeDatabases.Count > 0)
				{
					dbArg.Values.AddRange(includeDatabases);
				}
				else
				{
					// Checked only when no include list is given, so an empty DatabaseName is
					// accepted whenever databases are listed.
					if (string.IsNullOrEmpty(config.DatabaseName))
						throw new InvalidOperationException("DatabaseName cannot be null or empty.");

					dbArg.Values.Add(config.DatabaseName);
				}
				// Truncate-only takes precedence over the storage target, so no filename or TSM
				// value follows it.
				if (config.BackupLogTruncateOnly)
				{
					dbArg.Values.Add(CliOption.TruncateOnly);
				}
				else if (config.StorageType == StorageDevice.File)
				{
					// For file storage the positional target is BackupFilename.
					dbArg.Values.Add(config.BackupFilename);
				}
				else if (config.StorageType == StorageDevice.Tape)
				{
					// For tape, only the TSM provider adds a positional value. Unknown and all
					// other providers leave the action without a target.
					StorageDeviceProvider provider = config.StorageProvider;
					switch (provider)
					{
						case StorageDeviceProvider.TSM:
							dbArg.Values.Add(CliOption.Tsm);
							break;
						case StorageDeviceProvider.Unknown:
							break;
						default:
							break;
					}
				}
			}

			// Adds the backup-only arguments and then, through the shared step, the arguments
			// common to every operation.
			AddBackupArguments(config, cliBuilder, this);
			// Add exclude databases
			if (!config.IsLogShippingOperation)
			{
				// Exclusions apply only to ordinary backups. An empty or null list adds nothing.
				if (excludeDatabases != null && excludeDatabases.Count > 0)
					cliBuilder.Arguments.Add(CliOption.Exclude).Values.AddRange(excludeDatabases);
			}
			else
			{
				// Rebuilds the list with only the arguments whose names the log-ship backup parser
				// defines, keeping their original order. Arguments added above that it does not
				// define are dropped.
				List<CommandLineArgument> args = new List<CommandLineArgument>(ListHelper.Filter<CommandLineArgument>(cliBuilder.Arguments, CliScriptGenerator.IsLogShipBackup));
				cliBuilder.Arguments.Clear();
				cliBuilder.Arguments.AddRange(args);
			}

			// Add manditory arguments
			cliBuilder.Arguments.AddRange(manditoryArguments);

			// Must run after the mandatory arguments are added, so version-unsupported options
			// among them are dropped too.
			RemoveUnsupportedArguments(cliBuilder, this);

			// Runs last, so credentials are gone whatever step added them.
			if (forRepository)
			{
				RemoveCredentialArguments(cliBuilder, this);
			}

			// The builder formats the executable and its arguments into a single command line.
			return cliBuilder.ToString();
		}

		/// <summary>
		/// Consumes instances of the <see cref="RestoreOperationConfig"/> class and assembles a single script to execute all restore jobs.
		/// </summary>
		/// <param name="configs">One or more instances of a <see cref="RestoreOperationConfig"/> containing restore options.</param>
		/// <returns>A script based on provided values.</returns>
		public string GetScript(params RestoreOperationConfig[] configs)
		{
			// Scripts for all configs are concatenated, each followed by CR LF. An empty array
			// gives an empty string.
			StringBuilder result = new StringBuilder();
			foreach (RestoreOperationConfig config in configs)
			{
				// Each config gets its own builder with the same executable and escaping choice.
				CommandLineBuilder cliBuilder = new CommandLineBuilder(Executable);
				if (advancedEscaping)
					cliBuilder.Formatter = CommandLineArgumentFormatters.BatchFile;

				// Log shipping takes precedence over restore policy. Both use bare action tokens
				// whose database and location come later from the shared step.
				if (config.IsLogShippingOperation)
				{
					cliBuilder.Arguments.Add(CliOption.LogShipRestoreAction);
				}
				else if (config.IsRestorePolicyOperation)
				{
					cliBuilder.Arguments.Add(CliOption.RestoreLastAction);
				}
				else
				{
					// Picks verify, instant restore or plain restore from the config, then adds
					// the database name and target as positional values.
					CommandLineArgument restoreActionArg = cliBuilder.Arguments.Add(GetCliAction(config));
					// This check applies only to the non-log-shipping, non-policy path. The other
					// two paths read DatabaseName later without checking it.
					if (string.IsNullOrEmpty(config.DatabaseName))
						throw new InvalidOperationException("DatabaseName cannot be null or empty.");

					restoreActionArg.Values.Add(config.DatabaseName);

					// Same target rules as backup: file gives BackupFilename, TSM tape gives the
					// Tsm token, and other tape providers give nothing.
					if (config.StorageType == StorageDevice.File)
						restoreActionArg.Values.Add(config.BackupFilename);
					else if (config.StorageType == StorageDevice.Tape)
					{
						StorageDeviceProvider provider = config.StorageProvider;
						switch (provider)
						{
							case StorageDeviceProvider.TSM:
								restoreActionArg.Values.Add(CliOption.Tsm);
								break;
							case StorageDeviceProvider.Unknown:
								break;
							default:
								break;
						}
					}
				}

				// The verify check comes before the instant-restore check. Both end up in
				// AddRestoreArguments, and only instant restore adds its extra media sets.
				if(config is VerifyOperationConfig)
					AddVerifyArguments((VerifyOperationConfig)config, cliBuilder, this);
				else if (config is InstantRestoreOperationConfig)
					AddInstantRestoreArguments((InstantRestoreOperationConfig) config, cliBuilder, this);
				else
					AddRestoreArguments(config, cliBuilder, this);

				// Keeps only the arguments the log-ship restore parser defines, in their original
				// order.
				if (config.IsLogShippingOperation)
				{
					List<CommandLineArgument> args = new List<CommandLineArgument>(ListHelper.Filter<CommandLineArgument>(cliBuilder.Arguments, CliScriptGenerator.IsLogShipRestore));
					cliBuilder.Arguments.Clear();
					cliBuilder.Arguments.AddRange(args);
				}

				// Not exclusive with the previous filter. A config with both flags set is filtered
				// by both parsers in turn.
				if (config.IsRestorePolicyOperation)
				{
					List<CommandLineArgument> args = new List<CommandLineArgument>(ListHelper.Filter<CommandLineArgument>(cliBuilder.Arguments, CliScriptGenerator.IsRestoreLast));
					cliBuilder.Arguments.Clear();
					cliBuilder.Arguments.AddRange(args);
				}

				// Add manditory arguments
				cliBuilder.Arguments.AddRange(manditoryArguments);

				// Version stripping and then credential stripping follow the same order as in the
				// backup path.
				RemoveUnsupportedArguments(cliBuilder, this);
				if (forRepository)
				{
					// Strips the encrypted restore password along with the other credentials.
					RemoveCredentialArguments(cliBuilder, this);

					// Replaces the stripped restore password with an explicit AES 128
					// encryption-type argument whenever the config holds an encryption key.
					if (!string.IsNullOrEmpty(config.EncryptionPrivateKey))
						cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_128);

				}

				// The CR LF separator follows each config's line, including the last one.
				result.Append(cliBuilder.ToString()).Append("\r\n");
			}
			return result.ToString();
		}

		#endregion

		#region Static utility methods

		/// <summary>
		/// Adds the arguments shared by every operation type, in a fixed order. It is reached as
		/// the last step of AddBackupArguments and of the restore-side overload, so these arguments
		/// follow the type-specific ones.
		/// </summary>
		private static void GetScript(OperationConfig config, CommandLineBuilder cliBuilder, IScriptGenerator formatter)
		{
			// Log-shipping and restore-policy actions carry no positional target, so the location
			// is supplied here as a named argument instead.
			if (config.IsLogShippingOperation || config.IsRestorePolicyOperation)
			{
				if (config.StorageType == StorageDevice.File)
					cliBuilder.Arguments.Add(CliOption.BackupLocation, config.BackupFilename);
				else if (config.StorageType == StorageDevice.Tape)
				{
					StorageDeviceProvider provider = config.StorageProvider;
					switch (provider)
					{
						case StorageDeviceProvider.TSM:
							cliBuilder.Arguments.Add(CliOption.BackupLocation, CliOption.Tsm);
							break;
						case StorageDeviceProvider.Unknown:
							break;
						default:
							break;
					}
				}
			}

			// With extended names on, the server is always written, taken from
			// CompleteServerInstanceName. Otherwise it is written only when BackupServer is set.
			if (formatter.AllowExtendedServerNames || !string.IsNullOrEmpty(config.BackupServer))
			{
				if (formatter.AllowExtendedServerNames)
				{
					// The network name is resolved before parsing, and the parsed address is
					// lowercased for the server argument.
					SqlServerName servername = new SqlServerName(SqlServerHelper.ResolveNetworkName(config.CompleteServerInstanceName));
					cliBuilder.Arguments.Add(CliOption.Server, servername.NetworkAddress.ToLower());
                    // The instance argument is added when a port or an instance name exists, and
                    // the port wins. For example, port 1433 gives ",1433", while port 0 with an
                    // instance named Prod gives "prod".
                    if (servername.Port != 0 || !string.IsNullOrEmpty(servername.InstanceName))
                    {
                        // Because the instance argument is added here, the later plain
                        // instance-name step is skipped whenever extended names are on.
                        cliBuilder.Arguments.Add(CliOption.InstanceName, servername.Port == 0 ? servername.InstanceName.ToLower() : string.Format(",{0}", servername.Port));
                    }
				}
				else
					cliBuilder.Arguments.Add(CliOption.Server, config.BackupServer.ToLower());
			}

			// Backup type
			if (config.OperationType == OperationType.Backup && config.BackupType != BackupType.Unknown)
			{
				switch (config.BackupType)
				{
					case BackupType.Full:
						cliBuilder.Arguments.Add(CliOption.BackupType, CliOption.BackupType_Full[0]);
						break;
					case BackupType.Differential:
						cliBuilder.Arguments.Add(CliOption.BackupType, CliOption.BackupType_Diff[0]);
						break;
					case BackupType.Log:
						cliBuilder.Arguments.Add(CliOption.BackupType, CliOption.BackupType_Log[0]);
						break;
					case BackupType.File:
						cliBuilder.Arguments.Add(CliOption.BackupType, CliOption.BackupType_File[0]);
						break;
					default:
						break;
				}
			}

			// File
			if (config.OperationType == OperationType.Backup)
			{
				// Include filegroups, if applicable
				if (config.BackupType == BackupType.File)
				{
					// File backups name each database file by its logical name, one argument per
					// file.
					foreach (DatabaseFile file in config.DatabaseFiles)
						cliBuilder.Arguments.Add(CliOption.DatabaseFilename, file.LogicalFilename);
				}
			}
			else if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
			{
				// Add "move"
				foreach (DatabaseFile file in config.DatabaseFiles)
					cliBuilder.Arguments.Add(CliOption.Move, file.LogicalFilename, file.MovePhysicalFilename);
			}

			// Database name
			if (config.IsLogShippingOperation || config.IsRestorePolicyOperation)
				cliBuilder.Arguments.Add(CliOption.DatabaseName, config.DatabaseName);

			// Encryption config
			if (!string.IsNullOrEmpty(config.EncryptionPrivateKey))
			{
				// The key is never written as given. Backups get an encrypted backup password, and
				// every restore-side type gets an encrypted restore password. The FIPS flag from
				// the config is passed to the encryptor.
				switch (config.OperationType)
				{
					case OperationType.Backup:
						cliBuilder.Arguments.Add(CliOption.EncryptedBackupPassword, EncryptionHelper.EncryptBackupPassword(config.EncryptionPrivateKey, config.InternalFipsEncryptionRequired));
						break;
					case OperationType.Restore:
					case OperationType.Verify:
					case OperationType.InstantRestore:
						cliBuilder.Arguments.Add(CliOption.EncryptedRestorePassword, EncryptionHelper.EncryptRestorePassword(config.EncryptionPrivateKey, config.InternalFipsEncryptionRequired));
						break;
				}
			}

			// The cipher argument is emitted only for backups with a known encryption type.
			if (config.OperationType == OperationType.Backup && config.EncryptionType != EncryptionType.Unknown)
			{
				switch (config.EncryptionType)
				{
					case EncryptionType.AES_128_CAPI:
						// Each AES variant follows the same pattern when the target version
						// supports the pre-Leda feature: AES FIPS if FIPS-compliant encryption is
						// also supported, otherwise Rijndael. Only the fallback for older versions
						// differs per variant.
						if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, formatter.CliVersion))
						{
							if (SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, formatter.CliVersion))
								cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
							else
								cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
						}
						else
						{
							// For AES 128 CAPI, older versions fall back to Rijndael.
							cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
						}
						break;
					case EncryptionType.RC2_40_CAPI:
						cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_RC2[0]);
						break;
					case EncryptionType.DES_56_CAPI:
						cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_DES[0]);
						break;
					case EncryptionType.TripleDES_CAPI:
						cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_TripleDES[0]);
						break;
					case EncryptionType.AES_128_CAPI_ATLAS:
						if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, formatter.CliVersion))
						{
							if (SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, formatter.CliVersion))
								cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
							else
								cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
						}
						else
						{
							// For the ATLAS variant, older versions fall back to AES FIPS.
							cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
						}
						break;
					case EncryptionType.AES_128_SAFE:
						if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, formatter.CliVersion))
						{
							if (SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, formatter.CliVersion))
								cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
							else
								cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
						}
						else
						{
							// For AES 128 SAFE, older versions get the AES 128 value.
							cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_128[0]);
						}
						break;
					case EncryptionType.AES_256_SAFE:
					// Both 256-bit variants share one branch, and older versions get the AES 256
					// value.
					case EncryptionType.AES_256_CAPI:
						if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, formatter.CliVersion))
						{
							if (SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, formatter.CliVersion))
								cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
							else
								cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
						}
						else
						{
							cliBuilder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_256[0]);
						}
						break;
				}
			}

			// Logins
			if (config.IncludeLogins
			    && (config.OperationType == OperationType.Backup
			        || config.OperationType == OperationType.Restore
			        || config.OperationType == OperationType.InstantRestore))
			{
				// Logins are included for backup, restore and instant restore, but never for
				// verify.
				cliBuilder.Arguments.Add(CliOption.IncludeLogins);
			}

			// Email notifications
			if (config.MailTo.Count > 0)
				cliBuilder.Arguments.Add(CliOption.MailTo, config.MailTo.ToArray());

			// Number of threads
			if (config is IVirtualDeviceConfig)
			{
				// If the target version has the VDI filter engine, any positive device count is
				// written. Otherwise only a backup with no striped files gets the count, and a
				// count of zero or less adds nothing in either case.
				if (SQLsafeVersion.IsFeatureSupported(ProductFeature.VdiFilterBackupEngine, formatter.CliVersion))
				{
					if (((IVirtualDeviceConfig)config).NumberOfVirtualDevices > 0)
					    cliBuilder.Arguments.Add(CliOption.Threads, ((IVirtualDeviceConfig) config).NumberOfVirtualDevices.ToString());
				}
					/* For older versions, only provide a value for VDI threads if the operation is performed on one file. */
				else if (config is BackupOperationConfig && config.StripedBackupFiles.Count == 0
				         && ((BackupOperationConfig)config).NumberOfVirtualDevices > 0)
				    cliBuilder.Arguments.Add(CliOption.Threads, ((IVirtualDeviceConfig) config).NumberOfVirtualDevices.ToString());
			}

			// Recovery mode
			if (config.OperationType == OperationType.Restore || (config.OperationType == OperationType.Backup && config.BackupType == BackupType.Log))
			{
				// Applies to restores and log backups only. Instant restore and verify get no
				// recovery argument, and modes other than NoRecovery and Standby add nothing.
				if (config.RecoveryMode != RecoveryMode.Unknown)
				{
					switch (config.RecoveryMode)
					{
						case RecoveryMode.NoRecovery:
							cliBuilder.Arguments.Add(CliOption.RecoveryMode, CliOption.RecoveryMode_NoRecovery[0]);
							break;
						case RecoveryMode.Standby:
							cliBuilder.Arguments.Add(CliOption.RecoveryMode, CliOption.RecoveryMode_Standby[0]);
							break;
						default:
							break;
					}
				}
			}

			// User security needs a username, and then all three arguments are added together: the
			// model, the lowercased username and the encrypted SQL password.
			if (config.SecurityModel == SecurityModel.User && !string.IsNullOrEmpty(config.SqlServerUsername))
			{
				cliBuilder.Arguments.Add(CliOption.SecurityModel, CliOption.SecurityModel_User[0]);
				cliBuilder.Arguments.Add(CliOption.SqlUsername, config.SqlServerUsername.ToLower());
				cliBuilder.Arguments.Add(CliOption.EncryptedSqlPassword, EncryptionHelper.EncryptSqlPassword(config.SqlServerPassword, config.InternalFipsEncryptionRequired));
			}

			// Notifications
			if (!config.SendStatus)
				cliBuilder.Arguments.Add(CliOption.NoStatus);

			// Checksums
			if (config.OperationType == OperationType.Backup && config.SqlChecksum)
				cliBuilder.Arguments.Add(CliOption.Checksum);

			// SQL continue on error
			if (config.SqlContinueAfterError)
				cliBuilder.Arguments.Add(CliOption.ContinueAfterError);

			// Read/write filegroups
			if (config.OperationType == OperationType.Backup && config.SqlReadWriteFilegroups)
				cliBuilder.Arguments.Add(CliOption.ReadWriteFileGroups);

			// SQL Server instance name
			{
				// Only when extended names are off, which avoids a second instance argument
				// alongside the one added with the server.
				if (formatter.AllowExtendedServerNames == false && !string.IsNullOrEmpty(config.SqlServerInstanceName))
					cliBuilder.Arguments.Add(CliOption.InstanceName, config.SqlServerInstanceName.ToLower());
			}

			// TSM parameters
			if (config.StorageType == StorageDevice.Tape && config.StorageProvider == StorageDeviceProvider.TSM)
			{
				// Each TSM option is looked up in StorageConfigOptions and skipped when it is
				// absent. The boolean include-inactive flag uses the two-argument-fewer overload.
				AppendTsmOptions(config, CliOption.TsmClientOwnerName, TSMOption.ClientNode, cliBuilder, false, formatter.CliVersion);
				AppendTsmOptions(config, CliOption.TsmClientOwnerPassword, TSMOption.ClientOwnerPassword, cliBuilder, true, formatter.CliVersion);
				AppendTsmOptions(config, CliOption.TsmConfigFile, TSMOption.ConfigFile, cliBuilder, false, formatter.CliVersion);
				AppendTsmOptions(config, CliOption.TsmFileSpace, TSMOption.Filespace, cliBuilder, true, formatter.CliVersion);
				AppendTsmOptions(config, CliOption.TsmHighLevel, TSMOption.HighLevel, cliBuilder, true, formatter.CliVersion);
				AppendTsmOptions(config, CliOption.TsmId, TSMOption.Id, cliBuilder, true, formatter.CliVersion);
				AppendTsmOptions(config, CliOption.TsmLowLevel, TSMOption.LowLevel, cliBuilder, true, formatter.CliVersion);
				AppendTsmOptions(config, CliOption.TsmIncludeInactive, TSMOption.IncludeInactive, cliBuilder);
				AppendTsmOptions(config, CliOption.TsmTcpServerAddress, TSMOption.TcpServerAddress, cliBuilder, false, formatter.CliVersion);
				AppendTsmOptions(config, CliOption.TsmTcpPort, TSMOption.TcpPort, cliBuilder, false, formatter.CliVersion);
				// Cannot see management class if reading
				if (!(config is RestoreOperationConfig))
                        AppendTsmOptions(config, CliOption.TsmManagementClass, TSMOption.ManagementClass, cliBuilder, false, formatter.CliVersion);
			}

			// One BackupFile argument per striped file, in list order. This runs for every
			// operation type.
			config.StripedBackupFiles.ForEach(delegate(string file) { cliBuilder.Arguments.Add(CliOption.BackupFile, file); });

			// Undo file	
			if (config.OperationType == OperationType.Restore && config.RecoveryMode == RecoveryMode.Standby && !string.IsNullOrEmpty(config.UndoFilename))
				cliBuilder.Arguments.Add(CliOption.UndoFile, config.UndoFilename);

			// The Windows username is lowercased. An empty password is written as an empty value
			// rather than omitted, so both arguments always appear together.
			if (!string.IsNullOrEmpty(config.WindowsUsername))
			{
				cliBuilder.Arguments.Add(CliOption.WindowsUsername, config.WindowsUsername.ToLower());
				cliBuilder.Arguments.Add(CliOption.EncryptedWindowsPassword, !string.IsNullOrEmpty(config.WindowsPassword) ? EncryptionHelper.EncryptWindowsPassword(config.WindowsPassword, config.InternalFipsEncryptionRequired) : string.Empty);
			}

			// Policy GUID
			if (config.PolicyGuid != Guid.Empty)
				cliBuilder.Arguments.Add(CliOption.Policy, config.PolicyGuid.ToString());
		}


		/// <summary>
		/// Adds the backup-specific arguments and then calls the shared step, so backup options
		/// come before the common ones in the script.
		/// </summary>
		internal static void AddBackupArguments(BackupOperationConfig config, CommandLineBuilder cliBuilder, IScriptGenerator formatter)
		{
			// Backup description
			if (!string.IsNullOrEmpty(config.BackupSetDescription))
				cliBuilder.Arguments.Add(CliOption.BackupDescription, config.BackupSetDescription);

			// Backup name
			if (!string.IsNullOrEmpty(config.BackupSetName))
				cliBuilder.Arguments.Add(CliOption.BackupName, config.BackupSetName);

			// NoTruncate is an independent flag, separate from the truncate-only positional value
			// chosen in GetScript.
			if (config.BackupLogNoTruncate)
				cliBuilder.Arguments.Add(CliOption.NoTruncate);

			// The retention value is the scalar immediately followed by the timeframe text, with
			// no separator between them.
			if (config.DeleteOldArchives)
				cliBuilder.Arguments.Add(CliOption.Delete, string.Format("{0}{1}", config.DeleteArchiveScalar, config.DeleteArchiveTimeframe));

			if (config.DeleteOldMirrors)
				cliBuilder.Arguments.Add(CliOption.DeleteMirror, string.Format("{0}{1}", config.DeleteMirrorScalar, config.DeleteMirrorTimeframe));

			if (config.FailOnMirrorError)
				cliBuilder.Arguments.Add(CliOption.FailOnMirrorError);

			if (config.InitBackupArchive)
				cliBuilder.Arguments.Add(CliOption.Overwrite);

			// One MirrorFile argument per mirror path. These are dropped later if the target
			// version lacks mirroring.
			config.MirrorBackupFiles.ForEach(delegate(string file) { cliBuilder.Arguments.Add(CliOption.MirrorFile, file); });

			if (config.VerifyBackup)
				cliBuilder.Arguments.Add(CliOption.Verify);

			// Compression levels
			switch (config.CompressionLevel)
			{
				case CompressionLevel.None:
					cliBuilder.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_0[0]);
					break;
				case CompressionLevel.NRV:
				case CompressionLevel.LEVEL1:
					cliBuilder.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_1[0]);
					break;
				case CompressionLevel.ZlibFast:
				case CompressionLevel.LEVEL2:
					cliBuilder.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_2[0]);
					break;
				case CompressionLevel.ZlibSmall:
				case CompressionLevel.LEVEL3:
					cliBuilder.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_3[0]);
					break;
				case CompressionLevel.Bzip2:
				case CompressionLevel.LEVEL4:
					cliBuilder.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_4[0]);
					break;
				case CompressionLevel.AdaptiveNRVSpeed:
				case CompressionLevel.DEFAULT:
					cliBuilder.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_ISpeed[0]);
					break;
				case CompressionLevel.AdaptiveNRVSize:
				case CompressionLevel.AdaptivePIDSize:
					cliBuilder.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_ISize[0]);
					break;
				default:
					// Reached only for values not named above. Undefined enum values add nothing.
					// A defined value is split into two numbers, bits 8 and up, and the low four
					// bits. For example, 0x0203 gives "2" and "3".
					if (Enum.IsDefined(typeof(CompressionLevel), config.CompressionLevel))
					{
						cliBuilder.Arguments.Add(CliOption.CompressionLevel, ((int)config.CompressionLevel >> 8).ToString(), ((int)config.CompressionLevel & 0x0F).ToString());
					}
					break;
			}


			if (config.SqlCopyOnlyBackup)
				cliBuilder.Arguments.Add(CliOption.CopyOnly);

			// The VDB argument is written when cross-blade is explicitly false. It is removed
			// later for versions without cross-blade support.
			if (config.CrossBladeEnabled == false)
				cliBuilder.Arguments.Add(CliOption.VDB, CliOption.VDB_Args[0]);

            // Only non-default retry settings are written. The three values are interval, retry
            // seconds, and total retry seconds divided by 60, so 600 total seconds gives 10.
            if (!config.IoRetrySettings.Equals(IoErrorRetrySettings.Default))
			{
				string[] retryArgs = new[] {
					config.IoRetrySettings.RetryInterval.ToString(),
					config.IoRetrySettings.RetrySeconds.ToString(),
					Convert.ToString(config.IoRetrySettings.TotalRetrySeconds / 60)
				};
				cliBuilder.Arguments.Add(CliOption.RetryWrites, retryArgs);
			}

			// The cast selects the shared OperationConfig overload rather than recursing into this
			// method.
			GetScript((OperationConfig) config, cliBuilder, formatter);
		}

		/// <summary>
		/// Adds the backup-set index for restore-side configs, then the shared arguments. Index 1
		/// and below are left out.
		/// </summary>
		private static void GetScript(CommonRestoreOperationConfig config, CommandLineBuilder cliBuilder, IScriptGenerator formatter)
		{
			if (config.BackupSetIndex > 1)
				cliBuilder.Arguments.Add(CliOption.BackupSet, config.BackupSetIndex.ToString());

			GetScript((OperationConfig) config, cliBuilder, formatter);
		}

		/// <summary>
		/// Restore-only options are each guarded by operation type, so a verify config passing
		/// through here gets none of disconnect, replace, stop-at or keep-replication.
		/// </summary>
		internal static void AddRestoreArguments(RestoreOperationConfig config, CommandLineBuilder cliBuilder, IScriptGenerator formatter)
		{
			if (config.DisconnectBeforeRestore)
			{
				if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
					cliBuilder.Arguments.Add(CliOption.DisconnectUsers);
			}

			// A load delay is written only for log-shipping or restore-policy restores with a
			// positive delay.
			if (config.LoadDelay > 0 && config.OperationType == OperationType.Restore)
			{
				if (config.IsLogShippingOperation || config.IsRestorePolicyOperation)
					cliBuilder.Arguments.Add(CliOption.LoadDelay, config.LoadDelay.ToString());
			}

			if (config.RestoreReplace)
			{
				if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
					cliBuilder.Arguments.Add(CliOption.Replace);
			}

			// DateTime.MinValue means unset. The date is written in the current culture's ToString
			// format.
			if (config.RestoreStopAt != DateTime.MinValue)
			{
				if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
					cliBuilder.Arguments.Add(CliOption.StopAt, config.RestoreStopAt.ToString());
			}

			if (!string.IsNullOrEmpty(config.RestoreStopAtMark))
			{
				if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
					cliBuilder.Arguments.Add(CliOption.StopAtMark, config.RestoreStopAtMark);
			}

			if (!string.IsNullOrEmpty(config.RestoreStopBeforeMark))
			{
				if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
					cliBuilder.Arguments.Add(CliOption.StopBeforeMark, config.RestoreStopBeforeMark);
			}

			// Only add the /After argument when we a /StopAt or /StopBefore mark argument has been added
			if (cliBuilder.Arguments.Contains(CliOption.StopAtMark) || cliBuilder.Arguments.Contains(CliOption.StopBeforeMark))
			{
				// Depends on the mark arguments added just above, so this block must stay after
				// them. An After date without a mark is never written.
				if (config.RestoreStopMarkAfterDate != DateTime.MinValue
				    && (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore))
					cliBuilder.Arguments.Add(CliOption.After, config.RestoreStopMarkAfterDate.ToString());
			}

			if (config.KeepReplication)
			{
				if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
					cliBuilder.Arguments.Add(CliOption.KeepReplication);
			}

            // Same retry encoding as for backups, but written as the read-retry option.
            if (!config.IoRetrySettings.Equals(IoErrorRetrySettings.Default))
			{
				string[] retryArgs = new[] {
					config.IoRetrySettings.RetryInterval.ToString(),
					config.IoRetrySettings.RetrySeconds.ToString(),
					Convert.ToString(config.IoRetrySettings.TotalRetrySeconds / 60)
				};
				cliBuilder.Arguments.Add(CliOption.RetryReads, retryArgs);
			}

			// Routes through the restore-side overload so that the backup-set index is added
			// before the shared arguments.
			GetScript((CommonRestoreOperationConfig) config, cliBuilder, formatter);
		}

		internal static void AddVerifyArguments(VerifyOperationConfig config, CommandLineBuilder cliBuilder, IScriptGenerator formatter)
		{
			// Verify adds nothing beyond the restore arguments, and the operation-type checks
			// inside those skip the restore-only options.
			AddRestoreArguments((RestoreOperationConfig) config, cliBuilder, formatter);
		}

		internal static void AddInstantRestoreArguments(InstantRestoreOperationConfig config, CommandLineBuilder cliBuilder, IScriptGenerator formatter)
		{
			// The extra media sets are appended after the main restore arguments, so they follow
			// the primary backup's arguments.
			AddRestoreArguments((RestoreOperationConfig) config, cliBuilder, formatter);
			foreach (MediaSetInfo mediaSet in config.AdditionalMediaSets)
			{
				// A differential media set is tagged Diff, and any other type is tagged Log. The
				// set's moves, striped files, backup-set index and restore password follow it in
				// order.
				cliBuilder.Arguments.Add(mediaSet.BackupType == BackupType.Differential ? CliOption.Diff : CliOption.Log, mediaSet.BackupFilename);
				foreach (DatabaseFile file in mediaSet.DatabaseFiles)
					cliBuilder.Arguments.Add(CliOption.Move, file.LogicalFilename, file.MovePhysicalFilename);
				foreach (string filepath in mediaSet.StripedBackupFiles)
					cliBuilder.Arguments.Add(CliOption.BackupFile, filepath);
				if (mediaSet.BackupSetIndex > 1)
					cliBuilder.Arguments.Add(CliOption.BackupSet, mediaSet.BackupSetIndex.ToString());
				if (!string.IsNullOrEmpty(mediaSet.EncryptionPrivateKey))
					cliBuilder.Arguments.Add(CliOption.EncryptedRestorePassword, EncryptionHelper.EncryptRestorePassword(mediaSet.EncryptionPrivateKey, config.InternalFipsEncryptionRequired));
			}
		}

		/// <summary>
		/// Collects the option tokens the target CliVersion cannot accept, then deletes every
		/// argument matching each token. The Olr option is tied to the Titan version instead of a
		/// feature flag.
		/// </summary>
		internal static void RemoveUnsupportedArguments(CommandLineBuilder builder, IScriptGenerator a)
		{
			List<CommandLineArgumentToken> tokens = new List<CommandLineArgumentToken>();

			// Remote tokens
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.Mirroring, a.CliVersion))
				tokens.Add(CliOption.MirrorFile);
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.Notifications, a.CliVersion))
				tokens.Add(CliOption.MailTo);
			if (a.CliVersion < SQLsafeVersion.Titan)
				tokens.Add(CliOption.Olr);
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.OperationSkipping, a.CliVersion))
				tokens.Add(CliOption.NoSkip);
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.CrossBlade, a.CliVersion))
				tokens.Add(CliOption.VDB);
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.BackupNetworkRetry, a.CliVersion))
				tokens.Add(CliOption.RetryWrites);
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.RestoreNetworkRetry, a.CliVersion))
				tokens.Add(CliOption.RetryReads);

			// Iterate through all tokens to remove.
			foreach (CommandLineArgumentToken token in tokens)
			{
				IList<CommandLineArgument> arguments = builder.Arguments;

				// The index advances only when nothing is removed, so adjacent matches are all
				// caught. For example, with [A, M, M, B] and token M, index 1 is removed twice and
				// B then survives.
				int i = 0;
				while (i < arguments.Count)
				{
					if (token.IsMatch(arguments[i].Name, false))
						arguments.RemoveAt(i);
					else
						++i;
				}
			}
		}

		/// <summary>
		/// Used only in repository mode. The list includes both the plain and the encrypted TSM
		/// password tokens, because AppendTsmOptions may emit either one depending on version.
		/// </summary>
		internal static void RemoveCredentialArguments(CommandLineBuilder builder, IScriptGenerator a)
		{
			List<CommandLineArgumentToken> tokens = new List<CommandLineArgumentToken>();

			// Local tokens
			tokens.Add(CliOption.SecurityModel);
			tokens.Add(CliOption.SqlUsername);
			tokens.Add(CliOption.EncryptedSqlPassword);
			tokens.Add(CliOption.WindowsUsername);
			tokens.Add(CliOption.EncryptedWindowsPassword);
			tokens.Add(CliOption.EncryptedRestorePassword);
			tokens.Add(CliOption.TsmClientOwnerPassword);
			tokens.Add(CliOption.EncryptedTsmClientOwnerPassword);
			// The TSM include-inactive flag is removed along with the credentials.
			tokens.Add(CliOption.TsmIncludeInactive);

			// Iterate through all tokens to remove.
			foreach (CommandLineArgumentToken token in tokens)
			{
				// The same in-place removal as in RemoveUnsupportedArguments.
				IList<CommandLineArgument> arguments = builder.Arguments;

				int i = 0;
				while (i < arguments.Count)
				{
					if (token.IsMatch(arguments[i].Name, false))
						arguments.RemoveAt(i);
					else
						++i;
				}
			}
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Writes a string-valued TSM option. A non-string or empty stored value is treated as
		/// absent because of the as-string test.
		/// </summary>
		private static void AppendTsmOptions(OperationConfig config, CommandLineArgumentToken arg, TSMOption tsmOption, CommandLineBuilder sb, bool keepCase, Version CLIversion)
		{
			if (!string.IsNullOrEmpty(config.StorageConfigOptions[tsmOption] as string))
			{
				string strValue = config.StorageConfigOptions[tsmOption].ToString();
				// A value is lowercased unless keepCase is set.
				// Callers pass true for the password, filespace, high-level, id and low-level
				// options, so those keep their case.
				if (!keepCase) 
					strValue = strValue.ToLower();
				// On versions that support encrypted TSM passwords, the password is written
				// encrypted under its own token instead of the plain one.
				if (tsmOption == TSMOption.ClientOwnerPassword && SQLsafeVersion.IsFeatureSupported(ProductFeature.EncryptedTSMPassword, CLIversion))
				{
					sb.Arguments.Add(CliOption.EncryptedTsmClientOwnerPassword, EncryptionHelper.EncryptTsmClientOwnerPassword(strValue, config.InternalFipsEncryptionRequired));
				}
				else if (!(tsmOption == TSMOption.TcpServerAddress || tsmOption == TSMOption.TcpPort) ||
				         SQLsafeVersion.IsFeatureSupported(ProductFeature.TSMServerAddressAndPort, CLIversion))
				{
					sb.Arguments.Add(arg, strValue);
				}
			}
		}

		/// <summary>
		/// Writes a flag-only TSM option when its stored value is the boolean true. A null value or
		/// false adds nothing.
		/// </summary>
		private static void AppendTsmOptions(OperationConfig config, CommandLineArgumentToken arg, TSMOption tsmOption, CommandLineBuilder sb)
		{
			try
			{
				// A non-boolean value throws on the cast. It is logged at debug level and no
				// argument is added.
				if (config.StorageConfigOptions[tsmOption] != null && (bool)config.StorageConfigOptions[tsmOption])
					sb.Arguments.Add(arg);
			}
			catch (InvalidCastException)
			{
				Logger.DebugFormat("TSM option \"{0}\" is not correctly defined.  " + 
					"Option is expected to be System.Boolean but instead is {1}.", 
					tsmOption, config.StorageConfigOptions[tsmOption].GetType().FullName);
			}
		}

		/// <summary>
		/// The verify check comes first, then instant restore, and anything else is a plain
		/// restore.
		/// </summary>
		private CommandLineArgumentToken GetCliAction(RestoreOperationConfig config)
		{
			if (config.OperationType == OperationType.Verify)
				return CliOption.VerifyAction;
			if (config.IsInstantRestoreOperation)
				return CliOption.InstantRestoreAction;
			return CliOption.RestoreAction;
		}

		/// <summary>
		/// Used as the filter predicate for log-ship restore scripts. It matches on the argument
		/// name only.
		/// </summary>
		private static bool IsLogShipRestore(CommandLineArgument argument)
		{
			return CliParsers.LogShipRestore.IsDefined(argument.Name);
		}

		/// <summary>
		/// Used as the filter predicate for log-ship backup scripts.
		/// </summary>
		private static bool IsLogShipBackup(CommandLineArgument argument)
		{
			return CliParsers.LogShipBackup.IsDefined(argument.Name);
		}

		/// <summary>
		/// Used as the filter predicate for restore-policy scripts.
		/// </summary>
		private static bool IsRestoreLast(CommandLineArgument argument)
		{
			return CliParsers.RestoreLast.IsDefined(argument.Name);
		}

		#endregion
	}
}
