/*
 * Holds the types used to turn policy monitoring results into alerts. Policies are read from the
 * repository and indexed by GUID. Missed or failed runs come from database rows or operation
 * records and are collected on their policy. Each policy then turns its collected runs into a
 * ReportGroup: sorted lines and a subject go to the policy's addresses, plus an optional event log
 * section. The policy's run list is then cleared for the next round. An XML writer helper builds
 * an "s" root element into a StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;

using Contracts;

namespace Notifications
{
    internal static partial class PolicyEnumerator
    {
        #region Constants

        /// <summary>
        /// Names of the repository stored procedures this class calls.
        /// </summary>
        private const string sp_ms_EnumPolicyMissedCandidates = "ms_EnumPolicyMissedCandidates";
        private const string sp_ms_MergePolicyMisses = "ms_MergePolicyMisses";
        private const string sp_ms_EnumPolicies = "ms_EnumPolicies";
        private const string sp_ms_EnumNotifiableStatus = "ms_EnumNotifiableStatus";
        private const string sp_ms_EnumPolicyEmailAddresses = "ms_EnumPolicyEmailAddresses";

        #endregion Constants

        #region Fields

        private static Thread m_thread = null;
        /// <summary>
        /// The inner dictionary is wrapped in Sync for shared access. Its keys are compared
        /// case-insensitively under the current culture.
        /// </summary>
        private static Sync<Dictionary<string, List<OperationRecord>>> m_internalConfigSettings = new Sync<Dictionary<string, List<OperationRecord>>>(new Dictionary<string, List<OperationRecord>>(StringComparer.CurrentCultureIgnoreCase));

        #endregion Fields

        #region Nested Types

        #region XmlReportWriter

        private partial class XmlReportWriter : IDisposable
        {
            #region Fields

            private readonly StringBuilder elements;
            private readonly System.Xml.XmlWriter xml;
            #endregion Fields

            #region Constructors

            public XmlReportWriter(StringBuilder element)
            {
                elements = element;
                System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                {
                    // Because NewLineChars is empty, line breaks the writer inserts are written as
                    // nothing, giving single-line output.
                    settings.OmitXmlDeclaration = false;
                    settings.Encoding = Encoding.Unicode;
                    settings.NewLineChars = string.Empty;
                }

                // The writer appends into the caller's StringBuilder, so the caller reads the XML
                // from that builder once the writer is disposed.
                this.xml = System.Xml.XmlWriter.Create(elements, settings);
                this.xml.WriteStartElement("s");
            }

            #endregion Constructors

            #region Methods

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                // Disposing closes the node opened in the constructor, so a using block yields a
                // closed root element.
                CloseNode();
            }

            #endregion IDisposable Members

            #endregion Methods
        }

        #endregion XmlReportWriter

        #region PolicyRunRecord

        /// <summary>
        /// One monitored run to report, sortable so the most significant status can come first in
        /// an alert.
        /// </summary>
        private sealed class PolicyRunRecord : IComparable<PolicyRunRecord>
        {
            #region Constructors

            /// <summary>
            /// Builds a run from a repository row. The casts need non-null instance, database,
            /// status, type and offset columns. Time and message go through GetColumnValue.
            /// </summary>
            public PolicyRunRecord(Policy2 policy, SqlDataReader reader)
            {
                this.policy = policy;
                this.instanceName = (string)reader["instance_name"];
                this.databaseName = (string)reader["database_name"];
                this.statisticType = (DatabaseStatisticType)reader["stat_type"];
                this.statusCode = (OperationStatusCode)reader["last_status"];
                this.lastStatusTime = SqlServerHelper.GetColumnValue<DateTime>("last_status_time", reader);
                this.utcOffsetHours = (int)reader["utc_offset"];
                this.message = SqlServerHelper.GetColumnValue<string>("result_text", reader);
            }

            /// <summary>
            /// Builds a run from an operation record. The message is not set and stays null, so
            /// ToString prints no trailing text.
            /// </summary>
            public PolicyRunRecord(Policy2 policy, OperationRecord entry)
            {
                this.policy = policy;
                this.instanceName = entry.GetServerInstance();
                this.databaseName = entry.DatabaseName;
                this.statisticType = entry.GetStatisticType();
                this.statusCode = entry.StatusCode;
                this.lastStatusTime = entry.StartTime;
                this.utcOffsetHours = entry.UtcOffsetHours;
            }

            #endregion Constructors

            #region Fields

            public readonly Policy2 policy;
            public readonly string instanceName;
            public readonly string databaseName;
            public readonly DatabaseStatisticType statisticType;
            public readonly OperationStatusCode statusCode;
            public readonly DateTime lastStatusTime;
            public readonly int utcOffsetHours;
            public readonly string message;
            #endregion Fields

            #region Methods

            /// <summary>The status as the alert names it ("Missed" for a run that did not start as scheduled).</summary>
            public string StatusText
            {
                get { return statusCode == OperationStatusCode.Overdue ? "Missed" : statusCode.ToString(); }
            }

            /// <summary>One line of the alert: status, database, operation, time on the instance's clock and message.</summary>
            public override string ToString()
            {
                // The stored time is shifted by the instance's offset. For example 14:30 with
                // utcOffsetHours -5 prints "09:30 (UTC-5)". A zero offset prints "(UTC+0)" because
                // the positive format section covers zero.
                string text = string.Format("{0}: {1} on {2}, {3} at {4:yyyy-MM-dd HH:mm} (UTC{5:+0;-0})",
                    StatusText, databaseName, instanceName, statisticType, lastStatusTime.AddHours(utcOffsetHours), utcOffsetHours);
                return string.IsNullOrEmpty(message) ? text : text + ": " + message;
            }

            #region IComparable<PolicyRunRecord> Members

            /// <summary>
            /// Orders runs by status, then statistic type, then database name with the default
            /// culture string comparison.
            /// </summary>
            public int CompareTo(PolicyRunRecord other)
            {
                int result = CompareStatus(statusCode, other.statusCode);
                if (result == 0)
                    result = statisticType.CompareTo(other.statisticType);
                if (result == 0)
                    result = databaseName.CompareTo(other.databaseName);
                return result;
            }

            #endregion IComparable<PolicyRunRecord> Members

            #endregion Methods
        }

        #endregion PolicyRunRecord

        #region PolicyStatisticRow

        /// <summary>
        /// One monitored statistic of a policy, read from a repository row along with its schedule
        /// and latest pending, success and failure times.
        /// </summary>
        private sealed class PolicyStatisticRow
        {
            #region Constructors

            public PolicyStatisticRow(SqlDataReader reader)
            {
                this.policyGuid = (Guid)reader["policy_guid"];
                this.policyType = (PolicyType)reader["policy_type"];
                // A null stat_id becomes -1.
                this.statId = SqlServerHelper.GetColumnValue<int>("stat_id", reader, -1);
                this.statisticType = (DatabaseStatisticType)reader["stat_type"];
                this.databaseId = (int)reader["database_id"];
                // The grace period is stored as a tick count and must be a bigint column for the
                // cast.
                this.gracePeriod = TimeSpan.FromTicks((long)reader["grace_period"]);
                this.schedule = new PolicySchedule();
                this.schedule.Load(reader);
                // With no stored offset, the offset this call returns is used.
                this.utcOffsetHours = SqlServerHelper.GetColumnValue<int>("utc_offset", reader, TimeHelper.GetUtcOffsetHours());
                this.lastPending = SqlServerHelper.GetColumnValue<DateTime>("last_pending", reader);
                this.lastSuccess = SqlServerHelper.GetColumnValue<DateTime>("last_success", reader);
                this.otherSuccess = SqlServerHelper.GetColumnValue<DateTime>("other_success", reader);
                this.lastFailure = SqlServerHelper.GetColumnValue<DateTime>("last_failure", reader);
                this.lastFilename = SqlServerHelper.GetColumnValue<string>("last_filename", reader);
                this.otherFilename = SqlServerHelper.GetColumnValue<string>("other_filename", reader);
            }

            #endregion Constructors

            #region Fields

            public readonly Guid policyGuid;
            public readonly PolicyType policyType;
            public readonly int statId;
            public readonly DatabaseStatisticType statisticType;
            public readonly int databaseId;
            public readonly TimeSpan gracePeriod;
            public readonly PolicySchedule schedule;
            public readonly int utcOffsetHours;
            public readonly DateTime lastPending;
            public readonly DateTime lastSuccess;
            public readonly DateTime otherSuccess;
            public readonly DateTime lastFailure;
            /// <summary>
            /// This is the only mutable field, so code can update it after the row is read.
            /// </summary>
            public DateTime lastChecked;
            public readonly string lastFilename;
            public readonly string otherFilename;
            #endregion Fields
        }

        #endregion PolicyStatisticRow

        #region PolicyIndex

        /// <summary>
        /// Indexes the loaded policies by GUID for lookups while reading results.
        /// </summary>
        private sealed class PolicyIndex
        {
            #region Fields

            private Dictionary<string, List<Policy2>> m_byInstance = new Dictionary<string, List<Policy2>>(StringComparer.CurrentCultureIgnoreCase);
            private Dictionary<Guid, Policy2> m_byGuid = new Dictionary<Guid, Policy2>();

            #endregion Fields

            #region Methods

            public IEnumerable<Policy2> Policies
            {
                get { return m_byGuid.Values; }
            }

            public void Add(Policy2 policy)
            {
                // A second policy with the same GUID replaces the first rather than throwing.
                m_byGuid[policy.policyGuid] = policy;
            }

            /// <summary>The policy with the GUID; null when there is none.</summary>
            public Policy2 Find(Guid policyGuid)
            {
                Policy2 policy;
                return m_byGuid.TryGetValue(policyGuid, out policy) ? policy : null;
            }

            #endregion Methods
        }

        #endregion PolicyIndex

        #region Policy2

        /// <summary>
        /// A policy plus the state it gathers for one alert: the runs to report, the highest
        /// severity among them and the recipient addresses.
        /// </summary>
        private sealed class Policy2
        {
            #region Constructors

            private Policy2(Guid policyGuid, string policyName, bool isEnabled, bool isNotifiable, PolicyType policyType)
            {
                this.policyGuid = policyGuid;
                this.policyName = policyName;
                this.isEnabled = isEnabled;
                this.isNotifiable = isNotifiable;
                this.policyType = policyType;
            }

            /// <summary>
            /// The casts need non-null name, enabled, notify and type columns. Read is the only way
            /// to call this constructor from outside.
            /// </summary>
            private Policy2(SqlDataReader reader)
            {
                this.policyGuid = (Guid)reader["policy_guid"];
                this.policyName = (string)reader["name"];
                this.isEnabled = (bool)reader["enabled"];
                this.isNotifiable = (bool)reader["notify"];
                this.policyType = (PolicyType)reader["policy_type"];
            }

            #endregion Constructors

            #region Fields

            public readonly Guid policyGuid;
            public readonly string policyName;
            public readonly bool isEnabled;
            public readonly bool isNotifiable;
            public readonly PolicyType policyType;

            private OperationStatusLevel notify_level;
            private readonly List<PolicyRunRecord> missed = new List<PolicyRunRecord>();
            private readonly List<string> addresses = new List<string>();
            private StringBuilder subject = new StringBuilder();

            #endregion Fields

            #region Methods

            public static Policy2 Read(SqlDataReader reader)
            {
                return new Policy2(reader);
            }

            public void AddAddress(string address)
            {
                // Duplicate addresses are kept here.
                addresses.Add(address);
            }

            public void AddRun(PolicyRunRecord run)
            {
                missed.Add(run);
                // Keeps the highest level seen by comparing the enum's integer values. Adding a
                // less severe run never lowers it.
                notify_level = (OperationStatusLevel)Math.Max((int)notify_level, (int)LevelOf(run.statusCode));
            }

            /// <summary>
            /// The alert of the runs added since the last report, to the policy's addresses and, with
            /// <paramref name="toEventLog"/>, to the event log; null when there is none.
            /// </summary>
            public ReportGroup CreateReport(bool toEventLog)
            {
                if (missed.Count == 0)
                    return null;

                // Sorting first puts missed[0], which names the subject, at the first status in
                // CompareTo order.
                missed.Sort();
                List<string> lines = new List<string>();
                lines.Add(string.Format("Policy: {0} ({1} policy)", policyName, policyType));
                foreach (PolicyRunRecord run in missed)
                    lines.Add(run.ToString());

                subject.Length = 0;
                subject.AppendFormat("SQLsafe alert for policy \"{0}\": {1}", policyName, missed[0].StatusText);
                if (missed.Count > 1)
                    subject.AppendFormat(" and {0} more", missed.Count - 1);

                List<ReportSection> sections = new List<ReportSection>();
                // Lines pass through DistinctNameList, so lines that differ only by case print
                // once while the subject count still includes them.
                sections.Add(new Callbacks.DistinctNameList(lines));
                if (toEventLog)
                    sections.Add(new EventLogTarget(Logger.EventID.MS_ALERT) { Level = notify_level });
                // Addresses are joined with ";", which ReportGroup.Recipients splits back apart.
                ReportGroup report = new ReportGroup(string.Join(";", addresses.ToArray()), subject.ToString(), sections.ToArray());

                // Clearing the runs and resetting the level means the next call returns null until
                // new runs are added.
                missed.Clear();
                notify_level = OperationStatusLevel.Information;
                return report;
            }

            #endregion Methods
        }

        #endregion Policy2

        /// <summary>
        /// The explicit values match the integers stored in the policy_type column, which are cast
        /// straight to this enum.
        /// </summary>
        private enum PolicyType
        {
            Adhoc = 0,
            Backup = 1,
            LogShip = 2,
            Restore = 3
        }

        #endregion Nested Types
    }
}
