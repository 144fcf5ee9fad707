/*
 * Calls the repository procedures and data classes of the Shared library on a live test repository
 * connection and checks what they store and read back. The tests cover the shared-data procedures,
 * StatusWriter inside committed and rolled-back transactions, RepositoryRegistry values, and
 * PolicySchedule persistence and date logic. Each test opens its own connection and uses fresh
 * Guid-based names or ids, so rows from other runs do not interfere.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Xunit;
using PolicyDayOfWeek = Melretro.SQLsafe.Shared.Application.Policy.DayOfWeek;

namespace Melretro.SQLsafe.Tests.Repository
{
	/// <summary>
	/// The repository's procedures, called through the Shared library over the SQL Server stand-in.
	/// </summary>
	public class RepositoryTests
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so this runs before every test.
		/// </summary>
		public RepositoryTests()
		{
			// The programs initialise the logger at their start; the Shared library logs its errors there.
			Logger.Initialize(Logger.EventApplication.ManagementConsole, "SQLsafeTests", false, false, false);
		}

		[Fact]
		public void SqlServerHelperRunsAProcedureWithParametersAndReadsItsRows()
		{
			// A Guid-based name keeps rows left by earlier runs from matching.
			string name = "test." + Guid.NewGuid();
			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				SqlServerHelper.ExecuteNonQueryStoredProc(connection, "ss_set_shared_data",
					SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, name),
					SqlServerHelper.NewParameter("@value", SqlDbType.NText, "forty-two"));

				using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "ss_get_shared_data",
					SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, name)))
				{
					Assert.Equal(1, table.Rows.Count);
					Assert.Equal("forty-two", table.Rows[0]["value"]);
					// The row's datetime column is filled in by the procedures, not by the caller.
					Assert.IsType<DateTime>(table.Rows[0]["datetime"]);
				}
			}
		}

		[Fact]
		public void StatusWriterStoresAStartAndAnEndStatusInOneTransaction()
		{
			StartOperationStatus start = NewStart("salesdb");
			EndOperationStatus end = new EndOperationStatus();
			// The end status carries the start's operation guid; that is how both writes end up in
			// the one action row that is read back.
			end.OperationGuid = start.OperationGuid;
			end.StatusCode = OperationStatusCode.SUCCESS;
			end.EndTime = start.StartTime.AddMinutes(3);
			end.UncompressedKB = 2048;
			end.CompressedKB = 512;
			end.ResultText = "done";

			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				using (SqlTransaction transaction = connection.BeginTransaction())
				using (StatusWriter writer = new StatusWriter(connection, false))
				{
					// The start is written before the end, both in the same transaction.
					writer.Write(start, transaction);
					writer.Write(end, transaction);
					transaction.Commit();
				}

				// The transaction is committed before this read on the same connection.
				using (DataTable table = ReadAction(connection, start.OperationGuid))
				{
					Assert.Equal(1, table.Rows.Count);
					DataRow row = table.Rows[0];
					Assert.Equal((int) OperationStatusCode.SUCCESS, row["status"]);
					// compressed_kb comes back as a 64-bit value, hence the long literal.
					Assert.Equal(512L, row["compressed_kb"]);
					Assert.Equal("done", row["result_text"]);
					Assert.Equal(@"D:\Backups\salesdb.safe", row["filename"]);
				}
			}
		}

		[Fact]
		public void AFailedStatusWriteRollsBackTheTransaction()
		{
			StartOperationStatus start = NewStart("hrdb");
			// A null database name makes the write throw a SqlException.
			StartOperationStatus broken = NewStart(null);

			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				using (SqlTransaction transaction = connection.BeginTransaction())
				{
					StatusWriter.Write(start, connection, transaction, 30);
					Assert.Throws<SqlException>(() => StatusWriter.Write(broken, connection, transaction, 30));
					// Rolling back also undoes the start that was written successfully, so no
					// action row remains.
					transaction.Rollback();
				}

				using (DataTable table = ReadAction(connection, start.OperationGuid))
				{
					Assert.Equal(0, table.Rows.Count);
				}
			}
		}

		[Fact]
		public void RepositoryRegistrySetsReadsAndDeletesAValue()
		{
			string name = "test." + Guid.NewGuid();
			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				RepositoryRegistry registry = new RepositoryRegistry(connection);
				int value;
				Assert.False(registry.TryGetValue(name, out value));

				registry.SetValue(name, 240);
				Assert.True(registry.TryGetValue(name, out value));
				Assert.Equal(240, value);

				// Setting an existing name overwrites its value.
				registry.SetValue(name, 30);
				Assert.True(registry.TryGetValue(name, out value));
				Assert.Equal(30, value);

				registry.DeleteValue(name);
				Assert.False(registry.TryGetValue(name, out value));
			}
		}

		[Fact]
		public void PolicyScheduleSavesAndLoadsAnOperationSchedule()
		{
			PolicySchedule schedule = new PolicySchedule();
			schedule.ActiveStartDate = new DateTime(2027, 1, 4);
			// Every second week on Monday and Friday, every 4 hours from 01:00 to 23:00.
			schedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.Weekly;
			schedule.Occurrence.Every = 2;
			schedule.Occurrence.DaysOfWeek = PolicyDayOfWeek.Monday | PolicyDayOfWeek.Friday;
			schedule.Frequency.OncePerDay = false;
			schedule.Frequency.TimesPerDay = 4;
			schedule.Frequency.TimesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Hours;
			schedule.Frequency.StartTime = new DateTime(2000, 1, 1, 1, 0, 0);
			schedule.Frequency.EndTime = new DateTime(2000, 1, 1, 23, 0, 0);

			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				int policyId = Convert.ToInt32(SqlServerHelper.ExecuteScalar(connection,
					"INSERT INTO policies (name, type) VALUES (@name, 1) RETURNING policy_id",
					SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, "schedule test")));
				using (SqlTransaction transaction = connection.BeginTransaction())
				{
					// The schedule is stored under operation id 3 of the new policy.
					schedule.Save(connection, transaction, 3, policyId);
					transaction.Commit();
				}

				PolicySchedule loaded = new PolicySchedule();
				loaded.Load(connection, 3, policyId);
				Assert.Equal(schedule, loaded);
				// Loading an operation id that has no stored schedule throws ApplicationException.
				Assert.Throws<ApplicationException>(() => loaded.Load(connection, 4, policyId));
			}

			// The end date's whole day is active; the outage starts at midnight after it.
			schedule.HasEndDate = true;
			schedule.ActiveEndDate = new DateTime(2027, 3, 5);
			Assert.False(schedule.InOutagePeriod(new DateTime(2027, 3, 5, 12, 0, 0)));
			// Noon on the day after the end date already falls in the outage.
			Assert.True(schedule.InOutagePeriod(new DateTime(2027, 3, 6, 12, 0, 0)));
			// With Days as the timeframe, TimesPerDay is read as an interval of days, which gives
			// "Every 4 days,".
			schedule.Frequency.TimesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Days;
			Assert.StartsWith("Every 4 days,", schedule.ToShortString());
		}

		private static StartOperationStatus NewStart(string databaseName)
		{
			StartOperationStatus start = new StartOperationStatus();
			start.ServerName = "AGENT1";
			start.InstanceName = "SQL1";
			start.DatabaseName = databaseName;
			start.OperationGuid = Guid.NewGuid();
			start.BackupSetGuid = Guid.NewGuid();
			start.OperationType = OperationType.Backup;
			start.BackupType = BackupType.Full;
			start.StartTime = new DateTime(2026, 12, 1, 10, 0, 0);
			// A null database name yields a filename with nothing before the extension.
			start.BackupFilename = @"D:\Backups\" + databaseName + ".safe";
			return start;
		}

		private static DataTable ReadAction(SqlConnection connection, Guid operationGuid)
		{
			// The LEFT JOIN on file_index 0 still returns the action row, with a null filename,
			// when the action has no file.
			return SqlServerHelper.ExecuteQuery(connection,
				"SELECT a.status, a.compressed_kb, a.result_text, f.filename FROM actions a LEFT JOIN action_files f ON f.action_id = a.action_id AND f.file_index = 0 WHERE a.action_guid = @guid",
				SqlServerHelper.NewParameter("@guid", SqlDbType.UniqueIdentifier, operationGuid));
		}
	}
}
