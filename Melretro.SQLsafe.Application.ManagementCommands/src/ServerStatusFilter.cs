/*
 * Holds the settings that choose which operations appear in a server status listing: a row limit,
 * status and operation kind flags, backup type flags, a date window and an id selection. The
 * constructor fills in defaults and then calls Refresh, so the date window is computed from the
 * default time frame. Refresh recomputes FromDate and ToDate from the current clock for any frame
 * other than Custom. Serialization keeps the flags and dates but not the id selection, which is
 * reset to defaults when an instance is read back, and the row limit is clamped again afterward.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;
using System.Runtime.Serialization;
using System.Text;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    [Serializable()]
    public class ServerStatusFilter : ICloneable
    {
        /// <summary>
        /// Upper bound applied by the MaxItemsReturned setter and applied again after
        /// deserialization.
        /// </summary>
        public const int MaxNumRows = 1000;
        /// <summary>
        /// Row limit that InitDefaults sets for new and deserialized instances.
        /// </summary>
        public const int DefaultNumRows = 100;

        #region private fields

        private int maxItemsReturned;
        private Boolean showQueued;
        private Boolean showProcessing;
        private Boolean showCompleted;
        private Boolean showError;
        private Boolean showCanceled;
        private Boolean showSkipped;
        private Boolean showCompletedWarning;
        private Boolean showDeleted;
        private Boolean showBackup;
        private Boolean showRestore;
        private Boolean showVerify;
        private Boolean showInstantRestore;
        private Boolean showHydrate;
        private DateTime fromDate;
        private DateTime toDate;
        private StatusTimeFrame timeFrame;
        private bool showFullBackup;
        private bool showDiffBackup;
        private bool showLogBackup;
        private bool showFileBackup;

        /// <summary>
        /// These three fields are left out of serialization; OnDeserializingMethod resets idClass
        /// and ids through InitDefaults, while policyUID is not set there.
        /// </summary>
        [NonSerialized]
        private Char idClass;
        [NonSerialized]
        private int[] ids;
        [NonSerialized]
        private int policyUID;
        #endregion

        #region public properties
        public int MaxItemsReturned
        {
            get { return maxItemsReturned; }
            // Only the upper end is clamped: setting 2500 stores 1000, and any value at or below
            // 1000 is stored as given.
            set
            {
                maxItemsReturned = value;
                if (maxItemsReturned > MaxNumRows) maxItemsReturned = MaxNumRows;
            }
        }
        public bool ShowQueued
        {
            get { return showQueued; }
            set { showQueued = value; }
        }

        public bool ShowProcessing
        {
            get { return showProcessing; }
            set { showProcessing = value; }
        }

        public bool ShowCompleted
        {
            get { return showCompleted; }
            set { showCompleted = value; }
        }

        public bool ShowError
        {
            get { return showError; }
            set { showError = value; }
        }

        public bool ShowCanceled
        {
            get { return showCanceled; }
            set { showCanceled = value; }
        }

        public bool ShowSkipped
        {
            get { return showSkipped; }
            set { showSkipped = value; }
        }

        public bool ShowCompletedWarning
        {
            get { return showCompletedWarning; }
            set { showCompletedWarning = value; }
        }

        public bool ShowDeleted
        {
            get { return showDeleted; }
            set { showDeleted = value; }
        }

        public Boolean ShowBackup
        {
            get { return showBackup; }
            set { showBackup = value; }
        }

        public Boolean ShowRestore
        {
            get { return showRestore; }
            set { showRestore = value; }
        }

        public Boolean ShowVerify
        {
            get { return showVerify; }
            set { showVerify = value; }
        }

        public Boolean ShowInstantRestore
        {
            get { return showInstantRestore; }
            set { showInstantRestore = value; }
        }

        public Boolean ShowHydrate
        {
            get { return showHydrate; }
            set { showHydrate = value; }
        }

        public DateTime FromDate
        {
            get { return fromDate; }
            set { fromDate = value; }
        }

        public DateTime ToDate
        {
            get { return toDate; }
            set { toDate = value; }

        }

        /// <summary>
        /// Setting this does not move FromDate or ToDate; the new frame takes effect on the next
        /// Refresh call.
        /// </summary>
        public StatusTimeFrame TimeFrame
        {
            get { return timeFrame; }
            set { timeFrame = value; }
        }

        public bool ShowFullBackup
        {
            get { return showFullBackup; }
            set { showFullBackup = value; }
        }

        public bool ShowDiffBackup
        {
            get { return showDiffBackup; }
            set { showDiffBackup = value; }
        }

        public bool ShowLogBackup
        {
            get { return showLogBackup; }
            set { showLogBackup = value; }
        }

        public bool ShowFileBackup
        {
            get { return showFileBackup; }
            set { showFileBackup = value; }
        }

        public char IdClass
        {
            get { return idClass; }
            set { idClass = value; }
        }

        public int[] Ids
        {
            get { return ids; }
            set { ids = value; }
        }

        public int PolicyUID
        {
            get { return policyUID; }
            set { policyUID = value; }
        }

        /// <summary>
        /// Builds the id selection as text for the current id class.
        /// </summary>
        public string IdsString
        {
            get 
            {
                // With idClass 'P' only the policy id is returned and the ids array is ignored.
                if (idClass == 'P') return policyUID.ToString();
            
                // Otherwise the ids are joined with commas, so {3, 7, 12} gives "3,7,12" and an
                // empty array gives an empty string.
                if (ids.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(ids[0]);
                    for (int i = 1; i < ids.Length; i++)
                    {
                        sb.Append(",");
                        sb.Append(ids[i]);
                    }
                    return sb.ToString();
                }
                return String.Empty;
            }
        }

        #endregion

        #region construction

        /// <summary>
        /// InitDefaults must run first because Refresh reads timeFrame; with the default Last7Days,
        /// the window is filled in at construction.
        /// </summary>
        public ServerStatusFilter()
        {
            InitDefaults();
            Refresh();
        }

        #endregion

        #region methods

        /// <summary>
        /// Replaces, rather than adds to, the four backup type flags, using a list of BackupType
        /// values.
        /// </summary>
        public void SetBackupTypes(IList<Int32> types)
        {
            // All four flags are cleared first, so a null or empty list leaves every backup type
            // off.
            showFullBackup = false;
            showDiffBackup = false;
            showLogBackup = false;
            showFileBackup = false;
            if(types != null)
            {
                for (int n = 0; n < types.Count; n++)
                {
                    // Values matching none of the four cases are ignored, and a repeated value
                    // just sets the same flag again.
                    switch ((BackupType) types[n])
                    {
                        case BackupType.Full:
                            showFullBackup = true;
                            break;
                        case BackupType.Differential:
                            showDiffBackup = true;
                            break;
                        case BackupType.TransactionLog:
                            showLogBackup = true;
                            break;
                        case BackupType.File:
                            showFileBackup = true;
                            break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Recomputes the date window from the current local time; a Custom frame keeps whatever
        /// FromDate and ToDate were set.
        /// </summary>
        public void Refresh()
        {
            if (timeFrame == StatusTimeFrame.Custom) return;

            DateTime now = DateTime.Now;
            // The window always ends at the last second of today.
            toDate = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);
            switch(timeFrame)
            {
                case StatusTimeFrame.Last30Days:
                    // Subtracting days from 23:59:59 keeps that time of day, which the last line
                    // of the method then truncates.
                    fromDate = toDate.AddDays(-30);
                    break;
                case StatusTimeFrame.Last14Days:
                    fromDate = toDate.AddDays(-14);
                    break;
                case StatusTimeFrame.Last7Days:
                    fromDate = toDate.AddDays(-7);
                    break;
                case StatusTimeFrame.YesterdayAndToday:
                    fromDate = toDate.AddDays(-1);
                    break;
                case StatusTimeFrame.Today:
                    fromDate = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
                    break;
                case StatusTimeFrame.Custom:
                    break;
            }
            // Truncating to midnight widens each window to whole days: Last7Days runs from
            // midnight seven days back to 23:59:59 today, covering eight calendar days, and
            // YesterdayAndToday covers two.
            fromDate = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day, 0, 0, 0);
        }

        /// <summary>
        /// Sets every show flag to true, the row limit to 100, the id selection to class 'I' with
        /// no ids, and the frame to Last7Days; the dates are left for Refresh to compute.
        /// </summary>
        private void InitDefaults()
        {
            maxItemsReturned = DefaultNumRows;
            showQueued = true;
            showProcessing = true;
            showCompleted = true;
            showError = true;
            showCanceled = true;
            showBackup = true;
            showRestore = true;
            showVerify = true;
            showInstantRestore = true;
            showHydrate = true;
            showSkipped = true;
            showCompletedWarning = true;
            showDeleted = true;
            showFullBackup = true;
            showDiffBackup = true;
            showLogBackup = true;
            showFileBackup = true;

            idClass = 'I';
            ids = new int[0];
            timeFrame = StatusTimeFrame.Last7Days;
        }

        #endregion


        #region  Serialization Stuff

        /// <summary>
        /// Runs before the stored fields are written into the instance, so InitDefaults supplies
        /// values for the non-serialized fields and the stored fields then overwrite the rest.
        /// </summary>
        [OnDeserializingAttribute()]
        internal void OnDeserializingMethod(StreamingContext context)
        {
            InitDefaults();
        }

        [OnDeserializedAttribute()]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Passing the stored value back through the property setter caps a deserialized limit
            // above MaxNumRows at 1000.
            MaxItemsReturned = maxItemsReturned;
        }

        #endregion

        #region ICloneable

        /// <summary>
        /// MemberwiseClone copies field values, so the copy would share the ids array reference;
        /// cloning the array lets the copy's ids change without affecting this instance.
        /// </summary>
        public object Clone()
        {
            ServerStatusFilter retVal = this.MemberwiseClone() as ServerStatusFilter;
            if ( retVal != null )
                retVal.ids = (int[]) ids.Clone();

            return retVal;
        }

        #endregion ICloneable

    }
}
