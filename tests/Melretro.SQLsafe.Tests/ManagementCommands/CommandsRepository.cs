/*
 * Gives the management-command tests a repository provider backed by the test database, plus
 * helpers that store operations and read back ids for one server name. Each instance gets its own
 * server name, either given or a random CMDS-prefixed one, which Write and the id lookups use so
 * tests running side by side see only their own rows. Write stores a start status over one
 * connection and, for a non-pending code, an end status with the same operation GUID.
 * DeleteArchive records a deleted archive file, and AddPolicy, InstanceId and DatabaseId return
 * the ids the commands under test filter on. StateRecorder collects the states a command raises,
 * under a lock, for tests to compare as categories.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management.Status;

namespace Melretro.SQLsafe.Tests.ManagementCommands
{
	/// <summary>
	/// The repository the management commands read (the test database), handed to them the way
	/// the console's connection manager does; and operations stored there through the status writer,
	/// on a server name of their own so tests do not see each other's rows.
	/// </summary>
	internal sealed class CommandsRepository : IRepositoryConnectionProvider
	{
		public readonly string ServerName;

		/// <summary>
		/// The random name is "CMDS" plus the first ten hex digits of a new GUID in upper case, for
		/// example CMDS3F2A9C01BE, 14 characters in all.
		/// </summary>
		public CommandsRepository() : this("CMDS" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant())
		{
		}

		/// <summary>Operations of the given server (the host an agent reports).</summary>
		public CommandsRepository(string serverName)
		{
			ServerName = serverName;
			// Each constructor initialises the logger again with the same arguments, so every
			// repository a test creates repeats this call.
			Logger.Initialize(Logger.EventApplication.ManagementConsole, "SQLsafeTests", false, false, false);
		}

		public SqlConnection OpenConnection()
		{
			return TestDatabase.OpenRepository();
		}

		/// <summary>
		/// Only a SqlException is turned into false with a null connection; any other exception
		/// still propagates to the caller.
		/// </summary>
		public bool TryOpenConnection(out SqlConnection connection)
		{
			try
			{
				connection = TestDatabase.OpenRepository();
				return true;
			}
			catch (SqlException)
			{
				connection = null;
				return false;
			}
		}

		/// <summary>Writes a start status and, unless the code is pending, an end status.</summary>
		public StartOperationStatus Write(string instance, string database, OperationType operationType, BackupType backupType,
			OperationStatusCode code, DateTime startUtc, Action<StartOperationStatus> setUp = null, string resultText = null)
		{
			// Fresh operation and backup set GUIDs and a per-operation file name keep repeated
			// writes for the same database apart as distinct operations.
			StartOperationStatus start = new StartOperationStatus();
			start.ServerName = ServerName;
			start.InstanceName = instance;
			start.DatabaseName = database;
			start.OperationGuid = Guid.NewGuid();
			start.BackupSetGuid = Guid.NewGuid();
			start.OperationType = operationType;
			start.BackupType = backupType;
			start.StartTime = startUtc;
			start.BackupSize = 4096;
			start.DatabaseSize = 8192;
			// For database sales this gives D:\Backups\sales.<32 hex digits>.safe; a test reads it
			// back from the returned status to mark that archive deleted.
			start.BackupFilename = @"D:\Backups\" + database + "." + start.OperationGuid.ToString("N") + ".safe";
			if (setUp != null)
			{
				// The callback runs after the defaults are set, so it can override any of them,
				// such as PolicyGuid or the storage settings, before anything is written.
				setUp(start);
			}

			// Both statuses go over the same connection, the start status first and then the end
			// status carrying its OperationGuid and PolicyGuid.
			using (SqlConnection connection = OpenConnection())
			{
				StatusWriter.Write(start, connection, null, 30);
				// A pending code such as Executing leaves the operation with only its start
				// status, which is how a running operation is stored.
				if (!OperationStatus.IsPendingStatus(code))
				{
					EndOperationStatus end = new EndOperationStatus();
					end.OperationGuid = start.OperationGuid;
					end.PolicyGuid = start.PolicyGuid;
					end.StatusCode = code;
					// The end time is always two minutes after the start, and the result text,
					// null unless given, is what the row's result shows.
					end.EndTime = startUtc.AddMinutes(2);
					end.UncompressedKB = 4096;
					end.CompressedKB = 1024;
					end.ResultText = resultText;
					StatusWriter.Write(end, connection, null, 30);
				}
			}
			return start;
		}

		public void DeleteArchive(string filename)
		{
			DeleteBackupArchivesStatus deleted = new DeleteBackupArchivesStatus();
			// The status names only the file and the current UTC time; it carries no server name,
			// so the archive is identified by its file name.
			deleted.DeletedArchives.Add(filename, DateTime.UtcNow);
			using (SqlConnection connection = OpenConnection())
			{
				StatusWriter.Write(deleted, connection, null, 30);
			}
		}

		public int InstanceId(string instance)
		{
			// Joins instances to servers so the id returned is that of the named instance on this
			// repository's server.
			return Scalar("SELECT i.instance_id FROM instances i JOIN servers s ON s.server_id = i.server_id WHERE s.name = @server AND i.name = @instance",
				SqlServerHelper.NewParameter("@server", SqlDbType.NVarChar, ServerName),
				SqlServerHelper.NewParameter("@instance", SqlDbType.NVarChar, instance));
		}

		public int DatabaseId(string instance, string database)
		{
			return Scalar("SELECT d.database_id FROM databases d JOIN instances i ON i.instance_id = d.instance_id JOIN servers s ON s.server_id = i.server_id WHERE s.name = @server AND i.name = @instance AND d.name = @database",
				SqlServerHelper.NewParameter("@server", SqlDbType.NVarChar, ServerName),
				SqlServerHelper.NewParameter("@instance", SqlDbType.NVarChar, instance),
				SqlServerHelper.NewParameter("@database", SqlDbType.NVarChar, database));
		}

		/// <summary>A policy row as the console's policy wizard saves it; returns its id and GUID.</summary>
		public int AddPolicy(out Guid policyGuid)
		{
			// The INSERT returns the new row's id and GUID as a one-row table; the name is the
			// server name plus " policy", so it differs per repository.
			using (SqlConnection connection = OpenConnection())
			using (DataTable table = SqlServerHelper.ExecuteQuery(connection,
				"INSERT INTO policies (name, type) VALUES (@name, 1) RETURNING policy_id, policy_guid",
				SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, ServerName + " policy")))
			{
				policyGuid = (Guid) table.Rows[0]["policy_guid"];
				return (int) table.Rows[0]["policy_id"];
			}
		}

		/// <summary>
		/// Opens a connection for the single query and closes it when the value has been converted
		/// to an int.
		/// </summary>
		private int Scalar(string sql, params SqlParameter[] parameters)
		{
			using (SqlConnection connection = OpenConnection())
			{
				return Convert.ToInt32(SqlServerHelper.ExecuteScalar(connection, sql, parameters));
			}
		}
	}

	/// <summary>Records the states a command goes through, as the console's handlers see them.</summary>
	internal sealed class StateRecorder
	{
		/// <summary>
		/// Events may be raised on another thread, so every read and write of the list locks the
		/// list itself.
		/// </summary>
		public readonly List<CommandState> States = new List<CommandState>();

		public void OnStateChanged(object sender, CommandStateChangedEventArgs e)
		{
			lock (States)
			{
				States.Add(e.State);
			}
		}

		public CommandStateCategory[] Categories
		{
			get
			{
				lock (States)
				{
					// The categories are copied under the lock, so the caller gets a snapshot that
					// later state changes do not alter.
					return States.ConvertAll(s => s.Category).ToArray();
				}
			}
		}
	}
}
