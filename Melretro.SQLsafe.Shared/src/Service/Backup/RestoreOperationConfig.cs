using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Application.CommandLine;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// This class represents a restore operation, and has all the necessary parameters for a 
	/// restore operation configuration.
	/// </summary>
	[Serializable]
	public class RestoreOperationConfig : CommonRestoreOperationConfig
	{
		/// <summary>
		/// The restore replace command
		/// </summary>
		private bool restoreReplace;
		/// <summary>
		/// The restore stopat command
		/// </summary>
		private DateTime restoreStopAt;
		/// <summary>
		/// A specific log mark to stop at during restore
		/// </summary>
		private String restoreStopAtMark;
		/// <summary>
		/// A specific log mark to stop before during restore
		/// </summary>
		private String restoreStopBeforeMark;
		/// <summary>
		/// Contains the restore time after a specific log mark, can be used with
		/// restoreStopAtMark or restoreStopBeforeMark as appropriate
		/// </summary>
		private DateTime restoreStopMarkAfterDate;
		/// <summary>
		/// Whether or not to disconnect the database before a restore
		/// </summary>
		private bool disconnectBeforeRestore;
		/// <summary>
		/// Determines for how many minutes a query should wait for
		/// a blocking lock to be resolved before stopping
		/// </summary>
		private int loadDelay;
		/// <summary>
		/// This flag determines if replication information should be retained
		/// after database restoration.
		/// </summary>
		private bool keepReplication;
		/// <summary>
		/// The operation that follows this one in a chain of restores (Guid.Empty for the last).
		/// </summary>
		private Guid nextOperationConfigGuid;

		/// <summary>
		/// Gets or sets the expiration time period of restored databases, used to restore backup archives.
		/// Can be a short time span which are restored databases also included.
		/// </summary>
		/// <value>A TimeSpan value representing the periode of time databases should be removed.</value>
		private TimeSpan expireTimePeriod;

		/// <summary>
		/// Contains the list of expired archived databases and the expiration time.
		/// </summary>
		private readonly Dictionary<string, DateTime> expiredArchives;

        /// <summary>
        /// Used to let the engine know it needs to include N-level archives within the specified folder for backup restore.
        /// </summary>
        private bool includeSubdirs;

        /// <summary>
        /// Used to let the engine know it needs to include N-level archives within the specified folder for backup restore.
        /// </summary>
        public bool IncludeSubdirs
        {
            get { return includeSubdirs; }
            set { includeSubdirs = value; }
        }
		/// <summary>
		/// Creates a default <c>RestoreOperationConfig</c> object.
		/// </summary>
		public RestoreOperationConfig()
			: this(OperationType.Restore, null, 1)
		{
		}

		/// <summary>
		/// Creates a copy of another <c>OperationConfig</c> object for a restore operation, optionally marking which backup set to restore.
		/// </summary>
		/// <param name="config">The operation configuration to copy.</param>
		/// <param name="backupSetIndex">Index of the backup set to restore.</param>
		public RestoreOperationConfig(OperationConfig config, int backupSetIndex)
			: this(OperationType.Restore, config, backupSetIndex)
		{
		}

		/// <summary>
		/// Creates a copy of another <see cref="OperationConfig"/> object for a restore operation, optionally marking which backup set to restore.
		/// </summary>
		/// <param name="operationType">The operation type.</param>
		/// <param name="config">The operation configuration to copy.</param>
		/// <param name="backupSetIndex">Index of the backup set to restore.</param>
		protected RestoreOperationConfig(OperationType operationType, OperationConfig config, int backupSetIndex)
			: base(operationType, config, backupSetIndex)
		{
			RestoreOperationConfig rstcfg = config as RestoreOperationConfig;
			if (rstcfg != null)
			{
				this.restoreReplace = rstcfg.restoreReplace;
				this.restoreStopAt = rstcfg.restoreStopAt;
				this.restoreStopAtMark = rstcfg.restoreStopAtMark;
				this.restoreStopBeforeMark = rstcfg.restoreStopBeforeMark;
				this.restoreStopMarkAfterDate = rstcfg.restoreStopMarkAfterDate;
				this.disconnectBeforeRestore = rstcfg.disconnectBeforeRestore;
				this.loadDelay = rstcfg.loadDelay;
				this.keepReplication = rstcfg.keepReplication;
				this.nextOperationConfigGuid = rstcfg.nextOperationConfigGuid;
				this.expireTimePeriod = rstcfg.expireTimePeriod;
				// The archive list is copied into a new dictionary, so changing a clone's expired
				// archives leaves the source untouched.
				this.expiredArchives = new Dictionary<string, DateTime>(rstcfg.expiredArchives);
                this.includeSubdirs = rstcfg.includeSubdirs;
			}
			else
			{
				// DateTime.MinValue marks "no stop time". Stop marks stay null, and an empty
				// TimeSpan means no expiry period.
				this.restoreStopAt = DateTime.MinValue;
				this.restoreStopMarkAfterDate = DateTime.MinValue;
				this.expireTimePeriod = new TimeSpan();
				this.expiredArchives = new Dictionary<string, DateTime>();
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this operation is restore replace.
		/// </summary>
		/// <value><c>true</c> if [restore replace]; otherwise, <c>false</c>.</value>
		public bool RestoreReplace
		{
			get { return restoreReplace; }
			set	{ restoreReplace = value; }
		}

		/// <summary>
		/// Gets or sets the restore stop at date (point in time recovery).
		/// </summary>
		/// <value>The restore stop at date.</value>
		public DateTime RestoreStopAt
		{
			get	{ return restoreStopAt; }
			set	{ restoreStopAt = value; }
		}

		/// <summary>
		/// Gets or sets the restore stop at mark.
		/// </summary>
		/// <value>The restore stop at mark.</value>
		public string RestoreStopAtMark
		{
			get	{ return restoreStopAtMark; }
			set	{ restoreStopAtMark = value; }
		}

		/// <summary>
		/// Gets or sets the restore stop before mark.
		/// </summary>
		/// <value>The restore stop before mark.</value>
		public string RestoreStopBeforeMark
		{
			get	{ return restoreStopBeforeMark; }
			set	{ restoreStopBeforeMark = value; }
		}

		/// <summary>
		/// Gets or sets the restore stop mark after date.
		/// </summary>
		/// <value>The restore stop mark after date.</value>
		public DateTime RestoreStopMarkAfterDate
		{
			get	{ return restoreStopMarkAfterDate; }
			set	{ restoreStopMarkAfterDate = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether [disconnect before restore].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [disconnect before restore]; otherwise, <c>false</c>.
		/// </value>
		public bool DisconnectBeforeRestore
		{
			get { return disconnectBeforeRestore; }
			set	{ disconnectBeforeRestore = value; }
		}

		/// <summary>
		/// Gets or sets the load delay.
		/// </summary>
		/// <value>The load delay.</value>
		public int LoadDelay
		{
			get { return loadDelay; }
			set	{ loadDelay = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether [keep replication].
		/// </summary>
		/// <value><c>true</c> if [keep replication]; otherwise, <c>false</c>.</value>
		public bool KeepReplication
		{
			get { return keepReplication; }
			set	{ keepReplication = value; }
		}

		/// <summary>
		/// Gets or sets the OperationConfigGuid of the restore that follows this one in a chain
		/// (Guid.Empty when none follows).
		/// </summary>
		public Guid NextOperationConfigGuid
		{
			get { return nextOperationConfigGuid; }
			set { nextOperationConfigGuid = value; }
		}

		/// <summary>
		/// Gets or sets a value representing the time period a restored database, used to restored an
		/// archived database, should live before it is removed.
		/// </summary>
		/// <value>A <see cref="TimeSpan"/> object contatining the time period.</value>
		public TimeSpan ExpireTimePeriod
		{
			get { return expireTimePeriod; }
			set { expireTimePeriod = value; }
		}

		/// <summary>
		/// Gets the list of already expired archived databases.
		/// </summary>
		/// <value>The archived databases.</value>
		public Dictionary<string, DateTime> ExpiredArchives
		{
			get { return expiredArchives; }
		}
		
		public RestoreOperationConfig Clone()
		{
			// The object is deep-copied through serialization, so every field marked as
			// serializable is included, along with nested lists and the storage options.
			RestoreOperationConfig clonedConfig =
				ArgumentHelper.CloneSerializableObject<RestoreOperationConfig>(this);

			return clonedConfig;
		}

		/// <summary>
		/// Generates a SQLsafe CLI script from this configuration. 
		/// </summary>
		/// <returns>tests-compliant, CLI script for the apply current operation.</returns>
		public override string GetScript()
		{
			CliScriptGenerator scriptGenerator = new CliScriptGenerator(true, true);
			// An empty executable name keeps the command line free of any program path, so the
			// script starts with the arguments.
			scriptGenerator.Executable = string.Empty;

			string script = null;

            script = scriptGenerator.GetScript(new RestoreOperationConfig[] { this });

            // This skips the executable text plus one space, then also drops the last two
            // characters of the generator output. For example, "␠-arg1 -arg2" followed by two
            // trailing characters leaves "-arg1 -arg2".
            int commandLineLength = scriptGenerator.Executable.Length + 1;//extra character for the space at the end 
			return string.IsNullOrEmpty(script)
				? string.Empty
                : script.Substring(commandLineLength, script.Length - commandLineLength - 2);
		}
    }
}
