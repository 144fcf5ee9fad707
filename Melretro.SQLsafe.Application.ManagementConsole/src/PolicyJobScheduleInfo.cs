/*
 * Holds one schedule of a policy's job, using the integer columns of msdb, and moves it to and
 * from the server through the PolicyJobPart hooks. SaveData and UpdateData send the same full
 * parameter set built by GetParameters. LoadData and CheckExistenceData read a row chosen by
 * GetScheduleRow, which matches on the schedule name and otherwise falls back to the job's first
 * schedule. ReadInt turns missing columns and database nulls into 0, so a missing field compares
 * equal to a zero setting. Equals compares every stored field in memory.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// The schedule of a policy's SQL Server Agent job, in msdb's terms (freq_type,
    /// freq_interval, ... and dates as yyyyMMdd, times as HHmmss integers). Kept in msdb by
    /// sp_add_jobschedule / sp_update_jobschedule / sp_delete_jobschedule under its name.
    /// </summary>
    [Serializable]
    public class PolicyJobScheduleInfo : PolicyJobPart
    {
        /// <summary>
        /// This name picks the schedule out of the job's schedules, and the Name setter caps it at
        /// 128 characters.
        /// </summary>
        private string name;
        /// <summary>
        /// These fields hold msdb's integer codes exactly as sent and read; this class does not
        /// validate them.
        /// </summary>
        private int frequencyType;
        private int frequencyInterval;
        private int frequencySubdayType;
        private int frequencySubdayInterval;
        private int frequencyRelativeInterval;
        private int frequencyRecurrenceFactor;
        /// <summary>
        /// Times use HHmmss integers, so 83000 means 08:30:00 and 235959 means 23:59:59.
        /// </summary>
        private int activeStartDate;
        private int activeStartTime;
        private int activeEndDate;
        private int activeEndTime;

        public PolicyJobScheduleInfo(PolicyJobInfo parent)
            : base(parent)
        {
            spHelpCommand = "sp_help_jobschedule";
            spAddCommand = "sp_add_jobschedule";
            spUpdateCommand = "sp_update_jobschedule";
            spDeleteCommand = "sp_delete_jobschedule";
            // msdb's own defaults: no end date, the end time at the end of the day.
            activeEndDate = 99991231;
            activeEndTime = 235959;
        }

        public override PolicyJobDataType JobDataType
        {
            get { return PolicyJobDataType.JobSchedule; }
        }

        public override string JobDataTypeString
        {
            get { return "Job schedule"; }
        }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                EnforceLength(ref name, 128, false);
            }
        }

        public int Frequencytype
        {
            get { return frequencyType; }
            set { frequencyType = value; }
        }

        public int FrequencyInterval
        {
            get { return frequencyInterval; }
            set { frequencyInterval = value; }
        }

        public int FrequencySubdayType
        {
            get { return frequencySubdayType; }
            set { frequencySubdayType = value; }
        }

        public int FrequencySubdayInterval
        {
            get { return frequencySubdayInterval; }
            set { frequencySubdayInterval = value; }
        }

        public int FrequencyRelativeInterval
        {
            get { return frequencyRelativeInterval; }
            set { frequencyRelativeInterval = value; }
        }

        public int FrequencyRecurrenceFactor
        {
            get { return frequencyRecurrenceFactor; }
            set { frequencyRecurrenceFactor = value; }
        }

        public int ActiveStartDate
        {
            get { return activeStartDate; }
            set { activeStartDate = value; }
        }

        public int ActiveStartTime
        {
            get { return activeStartTime; }
            set { activeStartTime = value; }
        }

        public int ActiveEndDate
        {
            get { return activeEndDate; }
            set { activeEndDate = value; }
        }

        public int ActiveEndTime
        {
            get { return activeEndTime; }
            set { activeEndTime = value; }
        }

        protected override void SaveData(SqlConnection connection)
        {
            // sp_add_jobschedule creates the schedule under the name held in this object.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, spAddCommand, GetParameters("@name"));
        }

        protected override void UpdateData(SqlConnection connection)
        {
            // Here @name selects which schedule to change, so the schedule is found by the name
            // this object currently holds; the field values it sends replace that schedule's
            // settings.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, spUpdateCommand, GetParameters("@name"));
        }

        protected override void LoadData(SqlConnection connection)
        {
            DataRow row = GetScheduleRow(connection);
            if (row == null)
                return;
            // The name goes through the property so the 128-character cap holds.
            Name = ReadColumn<string>("schedule_name", row);
            frequencyType = ReadInt("freq_type", row);
            frequencyInterval = ReadInt("freq_interval", row);
            frequencySubdayType = ReadInt("freq_subday_type", row);
            frequencySubdayInterval = ReadInt("freq_subday_interval", row);
            frequencyRelativeInterval = ReadInt("freq_relative_interval", row);
            frequencyRecurrenceFactor = ReadInt("freq_recurrence_factor", row);
            // Dates and times arrive as msdb's integer encodings, and a null column becomes 0.
            activeStartDate = ReadInt("active_start_date", row);
            activeStartTime = ReadInt("active_start_time", row);
            activeEndDate = ReadInt("active_end_date", row);
            activeEndTime = ReadInt("active_end_time", row);
        }

        protected override void DeleteData(SqlConnection connection)
        {
            // The schedule is removed by job id and name; a null name is sent as an empty string.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, spDeleteCommand,
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId),
                SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, name ?? String.Empty));
        }

        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            DataRow row;
            try
            {
                row = GetScheduleRow(connection);
            }
            catch (SqlException)
            {
                // sp_help_jobschedule raises an error for an unknown job.
                return PolicyJobExistenceType.NotExists;
            }
            // An empty result means the job has no schedules at all.
            if (row == null)
                return PolicyJobExistenceType.NotExists;

            // The name is not part of this comparison, and the row may be the fallback first
            // schedule, so a schedule with a different name but equal settings counts as Exists.
            bool same = ReadInt("freq_type", row) == frequencyType
                        && ReadInt("freq_interval", row) == frequencyInterval
                        && ReadInt("freq_subday_type", row) == frequencySubdayType
                        && ReadInt("freq_subday_interval", row) == frequencySubdayInterval
                        && ReadInt("freq_relative_interval", row) == frequencyRelativeInterval
                        && ReadInt("freq_recurrence_factor", row) == frequencyRecurrenceFactor
                        && ReadInt("active_start_date", row) == activeStartDate
                        && ReadInt("active_start_time", row) == activeStartTime
                        && ReadInt("active_end_date", row) == activeEndDate
                        && ReadInt("active_end_time", row) == activeEndTime;
            return same ? PolicyJobExistenceType.Exists : PolicyJobExistenceType.ExistsMismatch;
        }

        public override bool Equals<T>(T info)
        {
            PolicyJobScheduleInfo other = info as PolicyJobScheduleInfo;
            if (ReferenceEquals(other, null))
                return false;
            // Unlike the server check, the name counts here, and it is compared ordinally and
            // case-sensitively.
            return String.Equals(name, other.name)
                   && frequencyType == other.frequencyType
                   && frequencyInterval == other.frequencyInterval
                   && frequencySubdayType == other.frequencySubdayType
                   && frequencySubdayInterval == other.frequencySubdayInterval
                   && frequencyRelativeInterval == other.frequencyRelativeInterval
                   && frequencyRecurrenceFactor == other.frequencyRecurrenceFactor
                   && activeStartDate == other.activeStartDate
                   && activeStartTime == other.activeStartTime
                   && activeEndDate == other.activeEndDate
                   && activeEndTime == other.activeEndTime;
        }

        private SqlParameter[] GetParameters(string nameParameter)
        {
            return new SqlParameter[]
                   {
                       SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId),
                       SqlServerHelper.NewParameter(nameParameter, SqlDbType.NVarChar, name ?? String.Empty),
                       SqlServerHelper.NewParameter("@enabled", SqlDbType.TinyInt, 1),
                       SqlServerHelper.NewParameter("@freq_type", SqlDbType.Int, frequencyType),
                       SqlServerHelper.NewParameter("@freq_interval", SqlDbType.Int, frequencyInterval),
                       SqlServerHelper.NewParameter("@freq_subday_type", SqlDbType.Int, frequencySubdayType),
                       SqlServerHelper.NewParameter("@freq_subday_interval", SqlDbType.Int, frequencySubdayInterval),
                       SqlServerHelper.NewParameter("@freq_relative_interval", SqlDbType.Int, frequencyRelativeInterval),
                       SqlServerHelper.NewParameter("@freq_recurrence_factor", SqlDbType.Int, frequencyRecurrenceFactor),
                       SqlServerHelper.NewParameter("@active_start_date", SqlDbType.Int, activeStartDate),
                       SqlServerHelper.NewParameter("@active_end_date", SqlDbType.Int, activeEndDate),
                       SqlServerHelper.NewParameter("@active_start_time", SqlDbType.Int, activeStartTime),
                       SqlServerHelper.NewParameter("@active_end_time", SqlDbType.Int, activeEndTime)
                   };
        }

        private DataRow GetScheduleRow(SqlConnection connection)
        {
            DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, spHelpCommand,
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId));
            // The name match is exact and case-sensitive; for example, with schedules "Daily" and
            // "Weekly" and a name of "Weekly", the second row is returned.
            foreach (DataRow row in table.Rows)
            {
                if (String.Equals(ReadColumn<string>("schedule_name", row), name))
                    return row;
            }
            // With no match, the first schedule is taken, so a job whose only schedule has a
            // different name on the server still gives a row.
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        private static int ReadInt(string column, DataRow row)
        {
            // A column missing from the result reads as 0 instead of throwing an error.
            object value = row.Table.Columns.Contains(column) ? row[column] : null;
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
        }
    }
}
