/*
 * Records, for one policy identified by a GUID, which operation status codes trigger notifications
 * and how often. A code with no entry means Never. The setters never store Never, so the number of
 * entries equals the number of enabled events. Save flattens the map into two parallel
 * comma-separated lists for one stored procedure, and Load rebuilds it from the rows another
 * stored procedure returns. The keyword methods convert between the map and command-line mail
 * options. Subscribers to Changed are notified through OnChanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    [Serializable]
    public sealed class PolicyNotificationEventSettings
    {
        private Guid policyGuid;
        /// <summary>
        /// Sorted by status code, so Save, GetHashCode and GetEventKeywords always walk the entries
        /// in ascending code order. Equal contents therefore produce the same strings.
        /// </summary>
        private SortedDictionary<OperationStatusCode, NotificationFrequency> settings;
        /// <summary>
        /// Backing delegate for Changed. The Synchronized attribute on add and remove makes those
        /// two accessors run one at a time on an instance.
        /// </summary>
        private EventHandler changedHandlers;

        public event EventHandler Changed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { changedHandlers += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { changedHandlers -= value; }
        }

        /// <summary>
        /// Copies the GUID and all entries but no subscribers; Clone uses it.
        /// </summary>
        private PolicyNotificationEventSettings(PolicyNotificationEventSettings other)
            :this(other.policyGuid)
        {
            foreach (var key in other.settings.Keys)
                this.settings[key] = other.settings[key];
        }

        public PolicyNotificationEventSettings(Guid policyGuid)
        {
            this.policyGuid = policyGuid;
            this.settings = new SortedDictionary<OperationStatusCode, NotificationFrequency>();
        }

        public bool IsAnyEventSet()
        {
            return settings.Count > 0;
        }
        /// <summary>
        /// Returns true if any stored code has this frequency. Passing Never always returns false,
        /// because Never is never stored.
        /// </summary>
        public bool IsAnyEventSet(NotificationFrequency frequency)
        {
            foreach (var val in settings.Values)
            {
                if (frequency == val) return true;
            }
            return false;
        }
        /// <summary>
        /// Gives every code already present the new frequency and never adds codes. For example,
        /// with Error=Once and Success=NoLimit, calling this with Once changes only Success and
        /// raises Changed once. Passing Never instead removes every entry.
        /// </summary>
        public void UpdateEvents(NotificationFrequency frequency)
        {
            // Clear settings if frequency is Never.
            if(frequency == NotificationFrequency.Never && settings.Count > 0)
            {
                settings.Clear();
                return;
            }

            // Codes that need a new value are collected first and written in the loop below, so
            // the dictionary is not modified while it is being enumerated.
            List<OperationStatusCode> list = new List<OperationStatusCode>(); // Used to avoid exception for modifying collection (settings) while enumerating it
            foreach (OperationStatusCode key in settings.Keys)
            {
                if (settings[key] != frequency)
                    list.Add(key);
            }
            foreach (OperationStatusCode key in list)
            {
                settings[key] = frequency;
            }
            if (list.Count > 0)      // No reason to raise event is nothing changed
                OnChanged();
        }
        /// <summary>
        /// A code with no entry reports Never.
        /// </summary>
        public NotificationFrequency GetEvent(OperationStatusCode code)
        {
            return settings.ContainsKey(code) ? settings[code] : NotificationFrequency.Never;
        }
        /// <summary>
        /// Never removes the code if it is present. Any other frequency is stored when the code is
        /// new or its value differs. Changed is raised only when one of those happens, so setting a
        /// value that is already stored does nothing.
        /// </summary>
        public void SetEvent(OperationStatusCode code, NotificationFrequency frequency)
        {
            if(frequency == NotificationFrequency.Never && settings.ContainsKey(code))
            {
                settings.Remove(code);
                OnChanged();
            }
            else if(frequency != NotificationFrequency.Never && (!settings.ContainsKey(code) || settings[code] != frequency))
            {
                settings[code] = frequency;
                OnChanged();
            }
        }

        public void Save(SqlConnection connection, SqlTransaction transaction)
        {
            var codes = new StringBuilder();
            var freqs = new StringBuilder();
            foreach(var pair in settings)
            {
                if(pair.Value != NotificationFrequency.Never)
                {
                    codes.AppendFormat("{0},", (int)pair.Key);
                    switch (pair.Value)
                    {
                        case NotificationFrequency.NoLimit:
                            freqs.Append("1,");
                            break;
                        case NotificationFrequency.Once:
                            freqs.Append("NULL,");
                            break;
                        default:
                            throw new InvalidOperationException("Unknown notification frequency.");
                    }
                }
            }
            
            // Trim trailing comma
            if (codes.Length > 0)
                codes.Length -= 1;
            if (freqs.Length > 0)
                freqs.Length -= 1;

            SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5,
                                                      "mc_set_policy_alert_statuses",
                                                      SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, policyGuid),
                                                      SqlServerHelper.NewParameter("@status", SqlDbType.VarChar, codes.ToString()),
                                                      SqlServerHelper.NewParameter("@notify_limit", SqlDbType.VarChar, freqs.ToString())
                                                      );
        }
        /// <summary>
        /// Replaces the stored GUID and clears the map without raising Changed. Each row returned
        /// is then applied through SetEvent, which raises Changed once for every code added. A null
        /// query result leaves the map empty.
        /// </summary>
        public void Load(Guid policyGuid, SqlConnection connection)
        {
            this.policyGuid = policyGuid;

            settings.Clear();

            using (var qry = SqlServerHelper.ExecuteStoredProcedureQuery(
                    connection,
                    "mc_get_policy_alert_statuses",
                    SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, this.policyGuid)))
            {
                if (qry != null)
                {
                    foreach (DataRow row in qry.Rows)
                    {
                        var code = (OperationStatusCode) row["status"];
                        // A NULL limit is read as Once and a limit (1) as NoLimit, matching how Save
                        // writes them.
                        var freq = row.IsNull("notify_limit") ? NotificationFrequency.Once : NotificationFrequency.NoLimit;

                        this.SetEvent(code, freq);
                    }
                }
            }
        }
        
        /// <summary>
        /// The copy has the same GUID and entries but no Changed subscribers.
        /// </summary>
        public PolicyNotificationEventSettings Clone()
        {
            return new PolicyNotificationEventSettings(this);
        }

        /// <summary>
        /// Replaces the GUID and all entries with the other object's, then raises Changed even if
        /// nothing differs. A null argument throws NullReferenceException.
        /// </summary>
        public void Apply(PolicyNotificationEventSettings other)
        {
            policyGuid = other.policyGuid;
            this.settings.Clear();
            foreach (var key in other.settings.Keys)
            {
                this.settings[key] = other.settings[key];
            }
            OnChanged();
        }

        /// <summary>
        /// Only adds entries, never removes them. Each matching mail option sets its code to Once,
        /// which also turns an existing NoLimit into Once. Error is then set to Once whenever any
        /// event is present, including entries that existed before this call. For example, keywords
        /// matching only the success option leave Success=Once and Error=Once.
        /// </summary>
        public void Apply(IEnumerable<string> keywords)
        {
            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnCancel))
                SetEvent(OperationStatusCode.Cancel, NotificationFrequency.Once);

            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnSkip))
                SetEvent(OperationStatusCode.Skip, NotificationFrequency.Once);

            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnSuccess))
                SetEvent(OperationStatusCode.Success, NotificationFrequency.Once);

            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnWarning))
                SetEvent(OperationStatusCode.Warning, NotificationFrequency.Once);

            if (IsAnyEventSet())
                SetEvent(OperationStatusCode.Error, NotificationFrequency.Once);
        }

        /// <summary>
        /// Requires the same GUID and the same number of entries, with every code of this object
        /// present in the other with the same frequency. Because the counts match, the two maps
        /// hold exactly the same pairs.
        /// </summary>
        public override bool Equals(object obj)
        {
            PolicyNotificationEventSettings other = obj as PolicyNotificationEventSettings;
            if (other != null && other.policyGuid == this.policyGuid && other.settings.Count == this.settings.Count)
            {
                foreach(var key in settings.Keys)
                {
                    if (!other.settings.ContainsKey(key)) return false;
                    if (other.settings[key] != settings[key]) return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Concatenates each key and value in sorted order and hashes the resulting string. The
        /// GUID is left out, which still agrees with Equals because equal objects build the same
        /// string. The result changes whenever the entries change.
        /// </summary>
        public override int GetHashCode()
        {
            var str = new StringBuilder();
            foreach (var key in settings.Keys)
            {
                str.Append(key);
                str.Append(',');
                str.Append(settings[key]);
            }
            return str.ToString().GetHashCode();
        }

        /// <summary>
        /// For each stored code, yields the first name of the matching mail option, in ascending
        /// code order. Codes without a case here yield nothing.
        /// </summary>
        public IEnumerable<string> GetEventKeywords()
        {
            foreach(var code in settings.Keys)
                switch (code)
                {
                    case OperationStatusCode.Cancel:
                        yield return CliOption.MailTo_OnCancel[0];
                        break;
                    case OperationStatusCode.Skip:
                        yield return CliOption.MailTo_OnSkip[0];
                        break;
                    case OperationStatusCode.Success:
                        yield return CliOption.MailTo_OnSuccess[0];
                        break;
                    case OperationStatusCode.Warning:
                        yield return CliOption.MailTo_OnWarning[0];
                        break;
                    case OperationStatusCode.Error:
                        yield return CliOption.MailTo_OnError[0];
                        break;
                }   
        }

        /// <summary>
        /// Returns the live key collection, so changing the settings while a caller is enumerating
        /// it throws InvalidOperationException.
        /// </summary>
        public IEnumerable<OperationStatusCode> GetEvents()
        {
            return settings.Keys;
        }
        
        private void OnChanged()
        {
            // Copies the delegate to a local first, so a handler removed between the null check
            // and the call cannot leave a null delegate to invoke.
            EventHandler temp = changedHandlers;
            if (temp != null)
                temp(this, EventArgs.Empty);
        }
    }
}
