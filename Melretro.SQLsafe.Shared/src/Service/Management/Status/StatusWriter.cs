/*
 * StatusWriter saves operation status objects to a repository database by calling one stored
 * procedure per status type. The public static Write checks the object's runtime type and hands it
 * to a private overload. Each overload checks its arguments, builds typed parameters and runs the
 * procedure through SqlServerHelper.ExecuteNonQueryStoredProc on the given connection and
 * transaction. Some overloads first turn a collection into XML text with the nested
 * XmlStatusBuilder and pass it as @extended_params. An instance wraps one connection for repeated
 * writes, and Dispose disposes that connection only when the writer was told it owns it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using System.Xml;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
	/// <summary>
	/// Writes OperationStatus objects to a repository database through stored procedures.
	/// </summary>
	public sealed partial class StatusWriter : IDisposable
	{
	    /// <summary>
	    /// Used by the instance Write and returned by Connection; the writer never opens it, so it
	    /// must be usable before Write is called.
	    /// </summary>
	    private readonly SqlConnection connection;
	    /// <summary>
	    /// Decides whether Dispose disposes the connection; the one-argument constructor sets it to
	    /// true.
	    /// </summary>
	    private readonly bool closeConnection;
		/// <summary>
		/// Takes ownership of the connection: disposing this writer also disposes the connection.
		/// </summary>
		public StatusWriter(SqlConnection connection)
		{
			// A null connection is rejected here, so the instance Write never passes a null
			// connection to the static overloads.
			ArgumentHelper.AssertNotNull(connection, "connection");
		    this.connection = connection;
		    closeConnection = true;
		}

	    /// <summary>
	    /// Pass false when the connection is shared and must stay usable after this writer is
	    /// disposed; the caller then has to dispose it.
	    /// </summary>
	    public StatusWriter(SqlConnection connection, bool closeConnection)
	    {
		    ArgumentHelper.AssertNotNull(connection, "connection");
		    this.connection = connection;
		    this.closeConnection = closeConnection;
	    }

	    /// <summary>
	    /// A transaction passed to Write must belong to the connection the command runs on, so
	    /// callers can use this connection to begin one.
	    /// </summary>
	    public SqlConnection Connection
	    {
	        get { return connection; }
	    }

		/// <summary>Writes the given status object with this writer's connection.</summary>
		public void Write(OperationStatus status, SqlTransaction transaction)
		{
			// Always uses the wrapped connection and a fixed query timeout of 120; callers that
			// need another timeout must call the static Write.
			Write(status, connection, transaction, 120);
		}

		/// <summary>Writes the given status object with the given connection.</summary>
		public static void Write(OperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			// Only the status is checked here; each typed overload checks the connection itself.
			ArgumentHelper.AssertNotNull(status, "status");

			// The types are tested in this order and the first match wins, so an object matching
			// more than one listed type is written by the earliest branch; any unlisted type ends
			// in the ArgumentException.
			if (status is QueueOperationStatus)
				Write((QueueOperationStatus)status, connection, transaction, queryTimeout);
			else if (status is StartOperationStatus)
				Write((StartOperationStatus)status, connection, transaction, queryTimeout);
			else if (status is UpdateOperationStatus)
				Write((UpdateOperationStatus)status, connection, transaction, queryTimeout);
			else if (status is ProgressOperationStatus)
				Write((ProgressOperationStatus)status, connection, transaction, queryTimeout);
			else if (status is EndOperationStatus)
				Write((EndOperationStatus)status, connection, transaction, queryTimeout);
			else if (status is DeleteBackupArchivesStatus)
				Write((DeleteBackupArchivesStatus)status, connection, transaction, queryTimeout);
			else if (status is BackupHistoryStatus)
				Write((BackupHistoryStatus)status, connection, transaction, queryTimeout);
		    else if (status is InstanceDatabaseListStatus)
		        Write((InstanceDatabaseListStatus) status, connection, transaction, queryTimeout);
			else if (status is RepositoryTaskStatus)
				Write((RepositoryTaskStatus)status, connection, transaction, queryTimeout);
			else
				throw new ArgumentException(string.Format("StatusWriter does not support writing {0}.", status.GetType()));
		}

		/// <summary>
		/// Records a queued operation with ms_AddQueueStatus, using QueuedTime as the action time.
		/// A null instance name, backup set name or description becomes an empty string, while
		/// other strings are passed unchanged. Retry settings are packed into one 64-bit value by
		/// ToInt64.
		/// </summary>
		private static void Write(QueueOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			ArgumentHelper.AssertNotNull(status, "status");
			ArgumentHelper.AssertNotNull(connection, "connection");
			SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout, "ms_AddQueueStatus",
				SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, 128, status.ServerName),
				SqlServerHelper.NewParameter("@server_os", SqlDbType.NVarChar, 256, status.ServerOS),
				SqlServerHelper.NewParameter("@server_num_cpus", SqlDbType.Int, status.ServerNumCPUs),
				SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, 128, status.InstanceName ?? string.Empty),
				SqlServerHelper.NewParameter("@instance_version", SqlDbType.NVarChar, 256, status.InstanceVersion),
				SqlServerHelper.NewParameter("@database_name", SqlDbType.NVarChar, 128, status.DatabaseName),
				SqlServerHelper.NewParameter("@database_owner", SqlDbType.NVarChar, 128, status.DatabaseOwner),
				SqlServerHelper.NewParameter("@database_sysdb", SqlDbType.Bit, status.IsSystemDatabase()),
				SqlServerHelper.NewParameter("@backup_set_guid", SqlDbType.UniqueIdentifier, status.BackupSetGuid),
				SqlServerHelper.NewParameter("@backup_type", SqlDbType.Int, status.BackupType),
				SqlServerHelper.NewParameter("@backup_version", SqlDbType.TinyInt, status.BackupVersion),
				SqlServerHelper.NewParameter("@backup_set_name", SqlDbType.NVarChar, 128, status.BackupSetName ?? string.Empty),
				SqlServerHelper.NewParameter("@backup_set_description", SqlDbType.NVarChar, 1024, status.BackupSetDescription ?? string.Empty),
				SqlServerHelper.NewParameter("@backup_set_index", SqlDbType.Int, status.BackupSetIndex),
				SqlServerHelper.NewParameter("@backup_set_size_kb", SqlDbType.BigInt, status.BackupSize),
				SqlServerHelper.NewParameter("@database_size_kb", SqlDbType.BigInt, status.DatabaseSize),
				SqlServerHelper.NewParameter("@compression_level", SqlDbType.Int, status.CompressionLevelUsed),
				SqlServerHelper.NewParameter("@encryption_type", SqlDbType.Int, status.EncryptionTypeUsed),
				SqlServerHelper.NewParameter("@storage", SqlDbType.Int, status.Storage),
				SqlServerHelper.NewParameter("@storage_options", SqlDbType.NVarChar, 1024, status.StorageOptions),
				SqlServerHelper.NewParameter("@crossblade_enabled", SqlDbType.Bit, status.CrossbladeEnabled),
				SqlServerHelper.NewParameter("@thread_count", SqlDbType.TinyInt, status.ThreadCount),
				SqlServerHelper.NewParameter("@operation_type", SqlDbType.Int, status.OperationType),
				SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
				SqlServerHelper.NewParameter("@action_datetime", SqlDbType.DateTime, status.QueuedTime),
				SqlServerHelper.NewParameter("@username", SqlDbType.NVarChar, 128, status.OperationUsername),
				SqlServerHelper.NewParameter("@utc_offset", SqlDbType.Int, status.UtcOffset),
				SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, status.PolicyGuid),
				SqlServerHelper.NewParameter("@retry_settings", SqlDbType.BigInt, status.RetrySettings.ToInt64()),
                SqlServerHelper.NewParameter("@include_logins", SqlDbType.Bit, status.IncludeLogins)
				);
		}

		/// <summary>
		/// Records an operation start with ms_AddStartStatus. It sends the same server, database
		/// and backup-set fields as the queue record, plus the file lists as XML and the script
		/// text, with a null script sent as an empty string. The action time is QueuedTime when the
		/// object is also a QueueOperationStatus, and StartTime otherwise.
		/// </summary>
		private static void Write(StartOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			ArgumentHelper.AssertNotNull(status, "status");
			ArgumentHelper.AssertNotNull(connection, "connection");

			// The XML has to be complete before the procedure runs, because
			// extendedParams.ToString() is read only after the using block has disposed the
			// builder.
			StringBuilder extendedParams = new StringBuilder();
			using (XmlStatusBuilder extendedParamsXml = new XmlStatusBuilder(extendedParams))
			{
				// The main backup file is always written first, with index 0 and the mirror flag
				// false.
				extendedParamsXml.WriteFile(status.BackupFilename, 0, false);
				// Stripe files get indexes 1 to Count, so they never clash with the main file's 0;
				// with two stripes the entries are 0, 1 and 2.
				for (int i = 1; i < (status.StripedBackupFiles.Count + 1); i++)
				{
					extendedParamsXml.WriteFile(status.StripedBackupFiles[i - 1], i, false);
				}
				// Mirror files all share index 0 and are told apart from the main file only by the
				// true mirror flag.
				foreach (string mirroredBackupFile in status.MirroredBackupFiles)
				{
					extendedParamsXml.WriteFile(mirroredBackupFile, 0, true);
				}
				foreach (DatabaseFile file in status.DatabaseFiles)
				{
					// TrimEnd with an empty character array strips trailing white space from the
					// physical path.
					extendedParamsXml.WriteDatabaseFile(file.LogicalFilegroup, file.LogicalFilename, file.PhysicalFilename.TrimEnd(new char[] { }));
				}
			}

			// Only the procedure call is guarded; XML building errors are not caught here.
			try
			{
				SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout, "ms_AddStartStatus",
					SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, 128, status.ServerName),
					SqlServerHelper.NewParameter("@server_os", SqlDbType.NVarChar, 256, status.ServerOS),
					SqlServerHelper.NewParameter("@server_num_cpus", SqlDbType.Int, status.ServerNumCPUs),
					SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, 128, status.InstanceName ?? string.Empty),
					SqlServerHelper.NewParameter("@instance_version", SqlDbType.NVarChar, 256, status.InstanceVersion),
					SqlServerHelper.NewParameter("@database_name", SqlDbType.NVarChar, 128, status.DatabaseName),
					SqlServerHelper.NewParameter("@database_owner", SqlDbType.NVarChar, 128, status.DatabaseOwner),
					SqlServerHelper.NewParameter("@database_sysdb", SqlDbType.Bit, status.IsSystemDatabase()),
					SqlServerHelper.NewParameter("@backup_set_guid", SqlDbType.UniqueIdentifier, status.BackupSetGuid),
					SqlServerHelper.NewParameter("@backup_type", SqlDbType.Int, status.BackupType),
					SqlServerHelper.NewParameter("@backup_version", SqlDbType.TinyInt, status.BackupVersion),
					SqlServerHelper.NewParameter("@backup_set_name", SqlDbType.NVarChar, 128, status.BackupSetName ?? string.Empty),
					SqlServerHelper.NewParameter("@backup_set_description", SqlDbType.NVarChar, 1024, status.BackupSetDescription ?? string.Empty),
					SqlServerHelper.NewParameter("@backup_set_index", SqlDbType.Int, status.BackupSetIndex),
					SqlServerHelper.NewParameter("@backup_set_size_kb", SqlDbType.BigInt, status.BackupSize),
					SqlServerHelper.NewParameter("@database_size_kb", SqlDbType.BigInt, status.DatabaseSize),
					SqlServerHelper.NewParameter("@compression_level", SqlDbType.Int, status.CompressionLevelUsed),
					SqlServerHelper.NewParameter("@encryption_type", SqlDbType.Int, status.EncryptionTypeUsed),
					SqlServerHelper.NewParameter("@storage", SqlDbType.Int, status.Storage),
					SqlServerHelper.NewParameter("@storage_options", SqlDbType.NVarChar, 1024, status.StorageOptions),
					SqlServerHelper.NewParameter("@crossblade_enabled", SqlDbType.Bit, status.CrossbladeEnabled),
					SqlServerHelper.NewParameter("@thread_count", SqlDbType.TinyInt, status.ThreadCount),
					SqlServerHelper.NewParameter("@operation_type", SqlDbType.Int, status.OperationType),
					SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
					SqlServerHelper.NewParameter("@action_datetime", SqlDbType.DateTime, status is QueueOperationStatus ? ((QueueOperationStatus)status).QueuedTime : status.StartTime),
					SqlServerHelper.NewParameter("@username", SqlDbType.NVarChar, 128, status.OperationUsername),
					SqlServerHelper.NewParameter("@utc_offset", SqlDbType.Int, status.UtcOffset),
					SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, status.PolicyGuid),
					SqlServerHelper.NewParameter("@retry_settings", SqlDbType.BigInt, status.RetrySettings.ToInt64()),
					SqlServerHelper.NewParameter("@extended_params", SqlDbType.NText, extendedParams.ToString()),
					SqlServerHelper.NewParameter("@script", SqlDbType.NText, status.Script ?? string.Empty),
          SqlServerHelper.NewParameter("@include_logins", SqlDbType.Bit, status.IncludeLogins)
				);

			}
			catch (SqlException ex)
			{
				// Ignore a primary key violation (class 14, number 2627).
				if (ex.Class != 14 || ex.Number != 2627)
				{
					// Bare throw keeps the original stack trace. Every SQL error other than the
					// duplicate key reaches the caller, so a repeated write of the same start
					// record ends without error.
					throw;
				}
			}
		}

		/// <summary>
		/// Records new sizes, the thread count and the database file list for an existing action,
		/// found by its action and backup-set GUIDs, with ms_AddUpdateStatus. The XML holds only
		/// database files, not backup files.
		/// </summary>
		private static void Write(UpdateOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			ArgumentHelper.AssertNotNull(status, "status");
			ArgumentHelper.AssertNotNull(connection, "connection");

			StringBuilder extendedParams = new StringBuilder();
			using (XmlStatusBuilder extendedParamsXml = new XmlStatusBuilder(extendedParams))
			{
				foreach (DatabaseFile file in status.DatabaseFiles)
				{
					extendedParamsXml.WriteDatabaseFile(file.LogicalFilegroup, file.LogicalFilename, file.PhysicalFilename.TrimEnd(new char[] { }));
				}
			}

			SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout, "ms_AddUpdateStatus",
				SqlServerHelper.NewParameter("@backup_set_guid", SqlDbType.UniqueIdentifier, status.BackupSetGuid),
				SqlServerHelper.NewParameter("@backup_set_index", SqlDbType.Int, status.BackupSetIndex),
				SqlServerHelper.NewParameter("@backup_set_size_kb", SqlDbType.BigInt, status.BackupSize),
				SqlServerHelper.NewParameter("@database_size_kb", SqlDbType.BigInt, status.DatabaseSize),
				SqlServerHelper.NewParameter("@thread_count", SqlDbType.TinyInt, status.ThreadCount),
				SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
				SqlServerHelper.NewParameter("@extended_params", SqlDbType.NText, extendedParams.ToString())
				);
		}

		/// <summary>
		/// Updates a running action, found by OperationGuid, with its status code and the
		/// uncompressed and compressed sizes in KB.
		/// </summary>
		private static void Write(ProgressOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			ArgumentHelper.AssertNotNull(status, "status");
			ArgumentHelper.AssertNotNull(connection, "connection");
			SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout, "ms_UpdateActionProgress",
				SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
				SqlServerHelper.NewParameter("@action_status", SqlDbType.Int, status.StatusCode),
				SqlServerHelper.NewParameter("@uncompressed_kb", SqlDbType.BigInt, status.UncompressedKB),
				SqlServerHelper.NewParameter("@compressed_kb", SqlDbType.BigInt, status.CompressedKB)
				);
		}

		/// <summary>
		/// Closes an action with ms_EndAction, sending the final status, sizes, end time and result
		/// text. Size -1 makes the NVarChar parameter unbounded (nvarchar(max)), so long result
		/// text is not cut off; null text is sent as an empty string.
		/// </summary>
		private static void Write(EndOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			ArgumentHelper.AssertNotNull(status, "status");
			ArgumentHelper.AssertNotNull(connection, "connection");
			SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout, "ms_EndAction",
				SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
				SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, status.PolicyGuid),
				SqlServerHelper.NewParameter("@action_status", SqlDbType.Int, status.StatusCode),
				SqlServerHelper.NewParameter("@uncompressed_kb", SqlDbType.BigInt, status.UncompressedKB),
				SqlServerHelper.NewParameter("@compressed_kb", SqlDbType.BigInt, status.CompressedKB),
				SqlServerHelper.NewParameter("@end_datetime", SqlDbType.DateTime, status.EndTime),
				SqlServerHelper.NewParameter("@result_text", SqlDbType.NVarChar, -1, status.ResultText ?? string.Empty)
				);
		}

		/// <summary>
		/// Sends only an XML list of deleted archives, each entry taking the dictionary key and its
		/// DateTime. An empty dictionary still calls the procedure, with XML that holds only the s
		/// element.
		/// </summary>
		private static void Write(DeleteBackupArchivesStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			ArgumentHelper.AssertNotNull(status, "status");
			ArgumentHelper.AssertNotNull(connection, "connection");

			StringBuilder extendedParams = new StringBuilder();
			using (XmlStatusBuilder extendedParamsXml = new XmlStatusBuilder(extendedParams))
			{
				foreach (KeyValuePair<string, DateTime> pair in status.DeletedArchives)
				{
					extendedParamsXml.WriteDeletedFile(pair.Key, pair.Value);
				}
			}

			SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout, "ms_AddDeleteBackupArchiveStatus",
				SqlServerHelper.NewParameter("@extended_params", SqlDbType.NText, extendedParams.ToString())
				);
		}

		/// <summary>
		/// Writes backup history with ms_InsertBackupSetHistory. LSNs go in as Decimal, and the UTC
		/// offset goes in as SmallInt rather than Int as in the other procedures.
		/// </summary>
		private static void Write(BackupHistoryStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			ArgumentHelper.AssertNotNull(status, "status");
			ArgumentHelper.AssertNotNull(connection, "connection");
			// Both dates are cast to SqlDateTime and must compare later than SqlDateTime.MinValue;
			// if either does not, nothing is written.
			if ((SqlDateTime)status.BackupStartDate > SqlDateTime.MinValue && (SqlDateTime)status.BackupFinishDate > SqlDateTime.MinValue)
			{
				SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout,
					"ms_InsertBackupSetHistory",
					SqlServerHelper.NewParameter("@backup_set_guid", SqlDbType.UniqueIdentifier, status.BackupSetGuid),
					SqlServerHelper.NewParameter("@backupset_name", SqlDbType.NVarChar, 128, status.BackupSetName ?? string.Empty),
					SqlServerHelper.NewParameter("@backupset_description", SqlDbType.NVarChar, 255, (status.BackupSetDescription ?? string.Empty)),
					SqlServerHelper.NewParameter("@user_name", SqlDbType.NVarChar, 128, status.Username),
					SqlServerHelper.NewParameter("@software_major_version", SqlDbType.TinyInt, status.SoftwareMajorVersion),
					SqlServerHelper.NewParameter("@software_minor_version", SqlDbType.TinyInt, status.SoftwareMinorVersion),
					SqlServerHelper.NewParameter("@utc_offset", SqlDbType.SmallInt, status.UtcOffset),
					SqlServerHelper.NewParameter("@first_lsn", SqlDbType.Decimal, status.FirstLsn),
					SqlServerHelper.NewParameter("@last_lsn", SqlDbType.Decimal, status.LastLsn),
					SqlServerHelper.NewParameter("@checkpoint_lsn", SqlDbType.Decimal, status.CheckpointLsn),
					SqlServerHelper.NewParameter("@database_backup_lsn", SqlDbType.Decimal, status.DatabaseBackupLsn),
					SqlServerHelper.NewParameter("@backup_start_date", SqlDbType.DateTime, status.BackupStartDate),
					SqlServerHelper.NewParameter("@backup_finish_date", SqlDbType.DateTime, status.BackupFinishDate),
					SqlServerHelper.NewParameter("@type", SqlDbType.Char, status.Type),
					SqlServerHelper.NewParameter("@storage_identifier", SqlDbType.NVarChar, 128, status.StorageIdentifier)
					);
			}
			else
			{
				// No exception is raised, so the caller cannot tell from Write that the record was
				// skipped.
				Logger.Debug("Did not write BackupHistoryStatus that contained incomplete information.");
			}
		}

        /// <summary>
        /// Sends the databases found on each instance of a server, as XML, with
        /// ms_AddInstanceDatabaseListStatus.
        /// </summary>
        private static void Write(InstanceDatabaseListStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            // With a null dictionary the method returns without calling the database at all.
            if (status.InstanceDatabaseLists != null)
            {
                StringBuilder extendedParams = new StringBuilder();
                using (XmlStatusBuilder extendedParamsXml = new XmlStatusBuilder(extendedParams))
                {
                    foreach (KeyValuePair<string, List<string>> pair in status.InstanceDatabaseLists)
                    {
                        // A null instance key becomes an empty string before the name is compared.
                        string instanceName = pair.Key ?? string.Empty;
                        // The default instance name, in any letter case, is stored as an empty
                        // string, the same way as a null key.
                        if (instanceName.Equals("MSSQLSERVER", StringComparison.InvariantCultureIgnoreCase))
                            instanceName = string.Empty;

                        extendedParamsXml.WriteDatabasesOnInstance(instanceName, pair.Value);
                    }
                }

                // The UTC offset is sent as whole hours from TimeSpan.Hours: an offset of -5:30
                // sends -5 and drops the minutes. A missing offset sends DBNull, and the cast to
                // object lets both branches of the conditional share one type.
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout,
                    "ms_AddInstanceDatabaseListStatus",
                    SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, 128, status.ServerName),
                    SqlServerHelper.NewParameter("@server_utc_offset", SqlDbType.Int, 
                            status.UtcOffset.HasValue ? status.UtcOffset.Value.Hours : (object)DBNull.Value),
                    SqlServerHelper.NewParameter("@extended_params", SqlDbType.NText, extendedParams.ToString())
                    );
            }
        }

		/// <summary>
		/// Writes nothing itself: the status object does its own work through PerformTask, using
		/// the same connection, transaction and timeout.
		/// </summary>
		private static void Write(RepositoryTaskStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			ArgumentHelper.AssertNotNull(status, "status");
			ArgumentHelper.AssertNotNull(connection, "connection");

			status.PerformTask(connection, transaction, queryTimeout);
		}

        /// <summary>
        /// Disposes the connection only when the writer owns it; with closeConnection false this
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (connection != null && closeConnection)
            {
                connection.Dispose();
            }
        }

        private sealed partial class XmlStatusBuilder : IDisposable
		{
			/// <summary>
			/// The caller's buffer; it holds the finished XML once this builder is disposed.
			/// </summary>
			private readonly StringBuilder text;
			/// <summary>
			/// Writes straight into text, so no separate copy step is needed.
			/// </summary>
			private readonly XmlWriter writer;
			/// <summary>
			/// Opens the root element s at once, so each later write adds a child of s.
			/// </summary>
			public XmlStatusBuilder(StringBuilder text)
			{
				this.text = text;
				XmlWriterSettings settings = new XmlWriterSettings();
				// Keeps the XML declaration at the start of the text sent as @extended_params.
				settings.OmitXmlDeclaration = false;
				settings.Encoding = Encoding.Unicode;
				settings.NewLineChars = string.Empty;
				writer = XmlWriter.Create(this.text, settings);
				writer.WriteStartElement("s");
			}

			/// <summary>
			/// Implemented explicitly, so it runs through the using blocks; it closes the open
			/// elements, and reading the buffer before this would give incomplete XML.
			/// </summary>
			void IDisposable.Dispose()
			{
				WriteEndElements();
			}
		}
	}
}
