/*
 * Holds one database history row read from a DataRow and turns it into sort order, local-time text
 * and a one-sentence status message. The constructor copies each column into a readonly field. The
 * properties split StatType into a backup kind and an operation kind. CompareTo orders rows by
 * status rank, then statistic type, then database name. The explicit IPolicyEventDatabase members
 * expose the same fields to policy code, with LastStatusTime serving as the timestamp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;

    /// <summary>
    /// Represents an individual database history row.
    /// </summary>
    [Serializable]
    public sealed class EventInfo : IComparable<EventInfo>, IPolicyEventDatabase
    {
        public readonly string InstanceName;
        public readonly string DatabaseName;
		public readonly DatabaseStatisticType StatType;
        public readonly OperationStatusCode LastStatus;
        public readonly DateTime LastStatusTime;
		public readonly DateTime LastSuccess;
		public readonly DateTime LastFailure;
		/// <summary>
		/// Hours to add to the stored times to get the database's local time; negative west of GMT.
		/// </summary>
		public readonly int UtcOffset;
        public readonly int DatabaseId;
        public readonly int LastActionId;
        public readonly IPolicyModel PolicyModel;
        /// <summary>
        /// Null unless a caller assigns it; the IPolicyEventDatabase callback getter returns
        /// whatever is stored here.
        /// </summary>
        public Converter<IPolicyEventDatabase, IEnumerable<OperationConfig>> CreateOperationCallback = null;
        
        /// <summary>
        /// Construct a history event from a <code>DataRow</code>.
        /// </summary>
        /// <param name="row"></param>
        public EventInfo(DataRow row, IPolicyModel policyModel)
        {
            // The direct casts require each of these columns to be present, non-null and of the
            // matching type, or the cast throws.
            this.InstanceName = (string) row["instance_name"];
            this.DatabaseName = (string) row["database_name"];
            this.StatType = (DatabaseStatisticType) row["stat_type"];
            this.LastStatus = (OperationStatusCode) row["last_status"];
            this.LastStatusTime = SqlServerHelper.GetColumnValue<DateTime>("last_status_time", row);
            this.LastSuccess = SqlServerHelper.GetColumnValue<DateTime>("last_success", row);
            this.LastFailure = SqlServerHelper.GetColumnValue<DateTime>("last_failure", row);
            this.UtcOffset = (int) row["utc_offset"];
            this.DatabaseId = (int) row["database_id"];
            this.LastActionId = (int) row["last_action_id"];
            this.PolicyModel = policyModel;
        }

		/// <summary>
		/// Takes the low four bits of StatType; for a StatType value of 0x12 this yields 2.
		/// </summary>
		public BackupType BackupType
		{
			get { return (BackupType)((int)this.StatType & 0x0F); }
		}

		/// <summary>
		/// Takes the bits above the low four; for a StatType value of 0x12 this yields 1.
		/// </summary>
		public OperationType OperationType
		{
			get { return (OperationType)((int)this.StatType >> 4); }
		}

		public string LastStatusTimeLocalString
		{
			get
			{
				// A zero offset counts as positive and prints "GMT+0", while an offset of -5
				// prints "GMT-5" because the sign is chosen separately from Math.Abs.
				return string.Format("{0:D} at {0:t} (GMT{1}{2})", 
					this.LastStatusTime.AddHours(this.UtcOffset),
					this.UtcOffset > -1 ? "+" : "-", 
					Math.Abs(this.UtcOffset));
			}
		}

        /// <summary>
        /// A negative result sorts this row first; status rank decides, StatType breaks ties, and
        /// DatabaseName uses culture-sensitive string comparison.
        /// </summary>
        public int CompareTo(EventInfo other)
        {
                int result = this.OperationStatusCodeComparer(this.LastStatus, other.LastStatus);
                if (0 == result)
                    result = this.StatType.CompareTo(other.StatType);
                if (0 == result)
                    result = this.DatabaseName.CompareTo(other.DatabaseName);
                return result;
        }

        private int OperationStatusCodeComparer(OperationStatusCode x, OperationStatusCode y)
        {
            // Backup codes have best to worst order
            return (OperationStatus.RankOperationStatusCode(x) - OperationStatus.RankOperationStatusCode(y));
        }



		public string GetShortMessage()
		{
			StringBuilder sb = new StringBuilder();
			// For a full backup of Sales on SRV1 that completed, this gives "Full backup of Sales
			// on SRV1 completed successfully on <date> at <time> (GMT+2).".
			sb.AppendFormat("{0} of {1} on {2} {3}{4}.", this.GetDatabaseStatisticTypeString(), this.DatabaseName, this.InstanceName, this.GetOperationStatusCodeString(), this.GetTemporalTerminatorString());
			return sb.ToString();
		}

		private string GetDatabaseStatisticTypeString()
		{
			switch (this.StatType)
			{
				case DatabaseStatisticType.FullBackup:
					return "Full backup";
				case DatabaseStatisticType.DifferentialBackup:
					return "Differential backup";
				case DatabaseStatisticType.LogBackup:
					return "Log Backup";
				case DatabaseStatisticType.FullRestore:
					return "Full restore";
				case DatabaseStatisticType.DifferentialRestore:
					return "Differential restore";
				case DatabaseStatisticType.LogRestore:
					return "Log restore";
				default:
					// Any other statistic type falls back to the enum member name.
					return this.StatType.ToString();
			}
		}

		private string GetOperationStatusCodeString()
		{
			switch (this.LastStatus)
			{
				case OperationStatusCode.Queued:
					return "is queued";
				case OperationStatusCode.Executing:
					return "is in process";
				case OperationStatusCode.Complete:
					return "completed successfully";
				case OperationStatusCode.Failed:
					return "has failed";
				case OperationStatusCode.Cancelled:
					return "was cancelled";
				case OperationStatusCode.Skipped:
					return "was skipped";
				case OperationStatusCode.CompleteWithWarnings:
					return "completed with warnings";
				case OperationStatusCode.Overdue:
					return "did not occur";
				default:
					// Unlisted status codes fall back to the enum member name.
					return this.LastStatus.ToString();
			}
		}

		private string GetTemporalTerminatorString()
		{
			switch (this.LastStatus)
			{
				case OperationStatusCode.Complete:
				case OperationStatusCode.Failed:
				case OperationStatusCode.Cancelled:
				case OperationStatusCode.Skipped:
				case OperationStatusCode.CompleteWithWarnings:
					return string.Format(" on {0}", this.LastStatusTimeLocalString);
				case OperationStatusCode.Overdue:
					return string.Format(" as scheduled at {0}", this.LastStatusTimeLocalString);
			}
			// Queued, Executing and any other unlisted status get no time clause, since the
			// operation has no finishing time yet.
			return string.Empty;
		}

        string IPolicyEventDatabase.InstanceName
        {
            get { return InstanceName; } 
        }

        string IPolicyEventDatabase.DatabaseName
        {
            get { return DatabaseName; }
        }

        IPolicyModel IPolicyEventDatabase.PolicyModel
        {
            get { return PolicyModel; }
        }

        DatabaseStatisticType IPolicyEventDatabase.StatType
        {
            get { return StatType; }
        }

        DateTime IPolicyEventDatabase.Timestamp
        {
            get { return LastStatusTime; }
        }
        int IPolicyEventDatabase.LastActionId
        {
            get { return LastActionId; }
        }

        int IPolicyEventDatabase.DatabaseId
        {
            get { return DatabaseId; }
        }

        Converter<IPolicyEventDatabase, IEnumerable<OperationConfig>> IPolicyEventDatabase.GetOperationConfigCallback
        {
            get { return CreateOperationCallback; }
        }
    }
}
