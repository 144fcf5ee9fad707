/*
 * Combines the history events of one log-shipping database into a single status. RegisterEvent
 * keeps the newest success time, the newest failure time, and the status and UTC offset of the
 * newest event. It also stores the newest event for each status code. RestoreDelta compares this
 * database's last success with that of the primary model's status. Reset clears the combined state
 * so that a new set of events can be registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQLsafe = Melretro.SQLsafe;
using SQLsafeBackup = Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    [Serializable]
    public class LogShippingDatabaseStatusInfo
    {
        /// <summary>
        /// Source of the reference success time for RestoreDelta, read through its StatusInfo.
        /// </summary>
        LogShippingWizardModel primary;
        double operationProgress;
        PolicySyncState syncState;
        List<string> errorMessages;

        // Synthesized status from selected events
        DateTime lastSuccess;
        DateTime lastFailure;
        SQLsafeBackup.OperationStatusCode lastStatus;
        DateTime lastStatusTime;
        int utcOffset;

        /// <summary>
        /// One event per status code, the latest by LastStatusTime, so lookups by code return at
        /// most one event.
        /// </summary>
        Dictionary<SQLsafeBackup.OperationStatusCode, EventInfo> eventTypes;

        public LogShippingDatabaseStatusInfo(LogShippingWizardModel primary)
        {
            this.primary = primary;
            this.errorMessages = new List<string>();
            this.eventTypes = new Dictionary<SQLsafeBackup.OperationStatusCode,EventInfo>();
        }

        public double OperationProgress
        {
            get
            {
                // An error status replaces the progress with the negated status code value, so a
                // negative progress signals an error rather than a percentage.
                if (SQLsafeBackup.OperationStatus.IsErrorStatus(this.lastStatus))
                    return -(int)this.lastStatus;
                return this.operationProgress;
            }
            set { this.operationProgress = value; }
        }

        public PolicySyncState SyncState
        {
            get { return this.syncState; }
            set { this.syncState = value; }
        }

        public TimeSpan RestoreDelta
        {
            // If the primary last succeeded at 10:00 and this database at 09:30, the delta is 30
            // minutes.
            get { return this.primary.StatusInfo.lastSuccess - this.lastSuccess; }
        }

        public int UtcOffset
        {
            get { return this.utcOffset; }
        }

        public DateTime LastSuccess
        {
            get { return this.lastSuccess; }
        }

        public DateTime LastFailure
        {
            get { return this.lastFailure; }
        }

        public SQLsafeBackup.OperationStatusCode LastStatus
        {
            get { return this.lastStatus; }
        }

        public DateTime LastStatusTime
        {
            get { return this.lastStatusTime; }
        }

        public IList<string> ErrorMessages
        {
            get { return errorMessages.AsReadOnly();  }
        }

        public string GetRestoreDeltaString()
        {
            return SQLsafe.Shared.TimeHelper.GetTimeSpanElapsedString(this.RestoreDelta);
        }

        public void ResetErrorMessages()
        {
            this.errorMessages.Clear();
        }

        public void AddErrorMessage(string message)
        {
            this.errorMessages.Add(message);
        }

        /// <summary>
        /// utcOffset and syncState keep their values; only the event-derived times, status,
        /// progress, messages and stored events are cleared.
        /// </summary>
        public void Reset()
        {
            this.operationProgress = 0;
            this.errorMessages.Clear();
            this.lastSuccess = DateTime.MinValue;
            this.lastFailure = DateTime.MinValue;
            this.lastStatus = SQLsafeBackup.OperationStatusCode.Queued;
            this.lastStatusTime = DateTime.MinValue;
            this.eventTypes.Clear();
        }

        public void RegisterEvent(EventInfo evt)
        {
            // Fields start at DateTime.MinValue, so the first registered event sets each of them.
            if (this.lastSuccess < evt.LastSuccess)
                this.lastSuccess = evt.LastSuccess;
            if (this.lastFailure < evt.LastFailure)
                this.lastFailure = evt.LastFailure;
            // Status and offset are taken only from a strictly newer event; an event with an equal
            // time leaves them unchanged.
            if (this.lastStatusTime < evt.LastStatusTime)
            {
                this.lastStatusTime = evt.LastStatusTime;
                this.lastStatus = evt.LastStatus;
                this.utcOffset = evt.UtcOffset;
            }

            EventInfo existingEvent;
            if (this.eventTypes.TryGetValue(evt.LastStatus, out existingEvent))
            {
                // On equal times the event registered first is kept.
                if (evt.LastStatusTime > existingEvent.LastStatusTime)
                {
                    this.eventTypes[evt.LastStatus] = evt;
                }
            }
            else
            {
                this.eventTypes[evt.LastStatus] = evt;
            }
        }

        public int GetEventCount(SQLsafeBackup.OperationStatusCode code)
        {
            // Returns 0 or 1 because the dictionary holds at most one event per code.
            return this.eventTypes.ContainsKey(code) ? 1 : 0;
        }

        public bool HasEvent()
        {
            return this.eventTypes.Count > 0;
        }

        public bool HasEvent(SQLsafeBackup.OperationStatusCode code)
        {
            return this.eventTypes.ContainsKey(code);
        }

        public EventInfo GetEvent(SQLsafeBackup.OperationStatusCode code)
        {
            EventInfo evt;
            // Returns null when no event with this code has been registered.
            this.eventTypes.TryGetValue(code, out evt);
            return evt;
        }

        /// <summary>
        /// Prints non-local time as a user-friendly string
        /// </summary>
        /// <param name="time">Time in Universal time or time in database's currently selected time zone.</param>
        /// <returns>A user-friendly string representation of the date.</returns>
        public string GetNonLocalTimeString(System.DateTime time)
        {
            // The three format sections give positive, negative and zero offsets: 2 prints
            // "GMT+2", -5 prints "GMT-5" and 0 prints "GMT".
            return string.Format("{0} ({1:'GMT+'0;'GMT-'0;GMT})", time.AddHours(this.utcOffset), this.utcOffset);
        }
    }
}
