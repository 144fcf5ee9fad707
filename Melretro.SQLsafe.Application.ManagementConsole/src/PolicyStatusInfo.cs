namespace Melretro.SQLsafe.Application.ManagementConsole
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using Melretro.SQLsafe.Application.ManagementCommands;
    using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
    using Melretro.SQLsafe.Shared;
    using Melretro.SQLsafe.Shared.Service.Backup;

    /// <summary>
    ///  Backup policy sync status container.
    ///  </summary>
    public sealed class PolicyStatusInfo
    {
        #region Fields

        /// <summary>
        /// Reference to the policy being tracked.
        /// </summary>
        private readonly PolicyWizardModel policyModel;

        /// <summary>
        /// Current synchronization state of the policy.
        /// Asynchronous agents can change this value, which
        /// plugs into the icon that shows if the policy is in sync
        /// or not with the data we have on the repository.
        /// Note that writing this directly DOES NOT enqueue
        /// a resync to the real server repository - you need to
        /// enqueue that yourself.
        /// </summary>
        private volatile PolicySyncState syncState;

        /// <summary>
        ///  Info about policy events, organized by type.
        ///  </summary>
        private System.Collections.Generic.Dictionary<OperationStatusCode, System.Collections.Generic.List<EventInfo>> events;

        /// <summary>
        ///  Last time of success, local time.
        ///  </summary>
        private DateTime lastSuccess;

        /// <summary>
        ///  Last time of failure, local time.
        ///  </summary>
        private DateTime lastFailure;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructs a new policy status container.
        /// </summary>
        /// <param name="policyModel">Backup policy being tracked.</param>
        public PolicyStatusInfo(PolicyWizardModel policyModel)
        {
            this.policyModel = policyModel;
            // A new container starts in sync; it only changes when an agent sets SyncState.
            syncState = PolicySyncState.InSync;
            events = new System.Collections.Generic.Dictionary<OperationStatusCode, System.Collections.Generic.List<EventInfo>>();
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        ///  Current synchronization state of the policy.
        ///  Asynchronous agents can change this value, which
        ///  plugs into the icon that shows if the policy is in sync
        ///  or not with the data we have on the repository.
        ///  Note that writing this directly DOES NOT enqueue
        ///  a resync to the real server repository - you need to
        ///  enqueue that yourself.
        ///  </summary>
        public PolicySyncState SyncState
        {
            // The field is volatile so a write by a background agent is seen by the UI thread
            // without a lock; setting it schedules no resync.
            get { return syncState; }
            set { syncState = value; }
        }

        /// <summary>
        /// Time of last success, local time.
        /// </summary>
        public DateTime LastSuccess
        {
            get { return lastSuccess; }
        }

        /// <summary>
        /// Formatted time of last success, local time.
        /// </summary>
        public string LastSuccessString
        {
            get
            {
                // MinValue means no event has recorded a time yet; Reset puts it back to that
                // value.
                if (lastSuccess != DateTime.MinValue)
                {
                    // Converts with the helper's current time zone and the "G" general pattern,
                    // for example a short date plus long time.
                    return TimeHelper.GetCurrentTimeZone().ToLocalTime(lastSuccess).ToString(@"G");
                }
                else
                {
                    return @"None";
                }
            }
        }

        /// <summary>
        /// Last time of failure.
        /// </summary>
        public DateTime LastFailure
        {
            get { return lastFailure; }
        }

        /// <summary>
        /// Formatted last time of failure.
        /// </summary>
        public string LastFailureString
        {
            get
            {
                if (lastFailure != DateTime.MinValue)
                {
                    return TimeHelper.GetCurrentTimeZone().ToLocalTime(lastFailure).ToString(@"G");
                }
                else
                {
                    return @"None";
                }
            }
        }


        /// <summary>
        /// Resets all events managed here, preparing for a new set.
        /// </summary>
        public void Reset()
        {
            events.Clear();
            // Both times return to MinValue so the next batch of events can raise them from
            // scratch through the "<" comparisons in RegisterEvent.
            lastSuccess = DateTime.MinValue;
            lastFailure = DateTime.MinValue;
        }

        /// <summary>
        /// Groups policy events according to type.
        /// </summary>
        /// <param name="evt">The EventInfo event to group.</param>
        public void RegisterEvent(EventInfo evt)
        {
            System.Collections.Generic.List<EventInfo> eventList;
            // Events are grouped by their last status; the first event of a status creates its
            // list, so every stored list has at least one entry.
            if (!events.TryGetValue(evt.LastStatus, out eventList))
            {
                eventList = new System.Collections.Generic.List<EventInfo>();
                events.Add(evt.LastStatus, eventList);
            }
            eventList.Add(evt);

            // Keeps the latest time across all events; an event whose time is MinValue can never
            // lower the stored value.
            if (lastFailure < evt.LastFailure)
            {
                lastFailure = evt.LastFailure;
            }
            if (lastSuccess < evt.LastSuccess)
            {
                lastSuccess = evt.LastSuccess;
            }
        }


        /// <summary>
        /// Returns number of events of the given type.
        /// </summary>
        /// <param name="code">Type of events to get counts for.</param>
        /// <returns>Number of events of type code</returns>
        public int GetEventCount(OperationStatusCode code)
        {
            System.Collections.Generic.List<EventInfo> eventList;
            if (events.TryGetValue(code, out eventList))
            {
                return eventList.Count;
            }
            return 0;
        }

        /// <summary>
        /// Returns true if the database has any events.
        /// </summary>
        /// <returns>There is an event</returns>
        public bool HasEvent()
        {
            // Since lists are only created when an event is added, a present key always means at
            // least one event.
            return events.Count > 0;
        }

        /// <summary>
        /// Returns true if the database has a specific event.
        /// </summary>
        /// <param name="code">Type to check.</param>
        /// <returns>Event is present</returns>
        public bool HasEvent(OperationStatusCode code)
        {
            return this.events.ContainsKey(code);
        }

        /// <summary>
        /// Gets the most serious of the operation status codes for our policy.
        /// </summary>
        /// <returns>The most serious (highest ranked) operation status of any in our events</returns>
        public OperationStatusCode GetMostSeriousStatus()
        {
            // A lower rank means more serious; 1000 is a starting ceiling that any real rank is
            // expected to beat.
            int rank = 1000, newRank;
            // With no events, or if no rank falls below 1000, this undefined code (-1) is returned
            // rather than Success.
            OperationStatusCode severestStatusCode = (OperationStatusCode)(-1);
            foreach (OperationStatusCode key in events.Keys)
            {
                newRank = OperationStatus.RankOperationStatusCode(key);
                // Strict comparison keeps the first key met on a tie, and dictionary key order is
                // not defined, so ties may resolve either way.
                if (rank > newRank)
                {
                    rank = newRank;
                    severestStatusCode = key;
                }
            }
            return severestStatusCode;
        }

        /// <summary>
        /// Gets the event's databases.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IPolicyEventDatabase> GetEventDatabases(OperationStatusCode code)
        {
            List<EventInfo> list;
            if (this.events.TryGetValue(code, out list))
            {
                // Lazy iterator: the list is read only when the caller enumerates, so a Reset or
                // RegisterEvent before then changes what is seen.
                foreach (EventInfo evt in list)
                {
                    yield return evt;
                }
            }
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Tracks the policy view type and raises an event when it changes.
    ///  </summary>
    public sealed class PolicyStatusModel
    {
        private PolicyViewType viewType;

        public PolicyStatusModel()
        {
            viewType  = PolicyViewType.BackupPolicyAll;
        }

        public PolicyViewType ViewType
        {
            get
            {
                return viewType;
            }
            set
            {
                // The event is raised only on an actual change, so setting the same view twice
                // notifies nobody.
                if (viewType != value)
                {
                    viewType = value;
                    EventHelper.Raise(PolicyViewTypeChanged, this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler PolicyViewTypeChanged;
    }

    /// <summary>
    /// Event arguments for potential events that might resolve into a change
    /// of selection of registration nodes.
    /// </summary>
    public class RegistrationModelSelectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The desired application mode we want to be in.
        /// </summary>
        readonly ApplicationMode appMode;

        /// <summary>
        /// The nodes we want to have selected.
        /// </summary>
        readonly System.Collections.Generic.List<RegistrationModelNode> nodes;

        /// <summary>
        /// Constructor for a selection event with no options supplied.  This is
        /// appropriate when you wish the UI to change modes but not a fundamental
        /// UI perspective, and the UI simply chooses from it's defaults.
        /// </summary>
        /// <param name="appMode">Fundamental application mode to switch to.</param>
        public RegistrationModelSelectionChangedEventArgs(ApplicationMode appMode)
        {
            this.appMode = appMode;
            // An empty list means the UI picks its own default selection for this mode.
            this.nodes = new System.Collections.Generic.List<RegistrationModelNode>();
        }

        /// <summary>
        /// Constructor for a selection event with a single node selected.
        /// </summary>
        /// <param name="appMode">Fundamental application mode to switch to.</param>
        /// <param name="node">Node to select.</param>
        public RegistrationModelSelectionChangedEventArgs(ApplicationMode appMode, RegistrationModelNode node)
            : this(appMode)
        {
            // A null node is added as given, so FirstNode can return null even when Nodes has one
            // entry.
            nodes.Add(node);
        }

        /// <summary>
        /// Constructor for a selection event with a any set of nodes.
        /// </summary>
        /// <param name="appMode">Fundamental application mode to switch to.</param>
        /// <param name="nodes">Nodes to select.</param>
        public RegistrationModelSelectionChangedEventArgs(ApplicationMode appMode, System.Collections.Generic.IEnumerable<RegistrationModelNode> nodes)
        {
            this.appMode = appMode;
            if (nodes == null)
            {
                // A null sequence becomes an empty list, so Nodes is never null.
                this.nodes = new System.Collections.Generic.List<RegistrationModelNode>(0);
            }
            else
            {
                // The sequence is copied, so later changes to the caller's collection do not
                // affect this event.
                this.nodes = new System.Collections.Generic.List<RegistrationModelNode>(nodes);
            }
        }

        /// <summary>
        /// Fundamental desired application mode to switch to.
        /// </summary>
        public ApplicationMode ApplicationMode
        {
            get { return appMode; }
        }

        /// <summary>
        /// Nodes to select.
        /// </summary>
        public System.Collections.Generic.List<RegistrationModelNode> Nodes
        {
            get { return nodes; }
        }

        /// <summary>
        /// The first node, if any, in the selection.
        /// </summary>
        public RegistrationModelNode FirstNode
        {
            // Returns null instead of throwing when the selection is empty.
            get { return nodes.Count > 0 ? nodes[0] : null; }
        }
    }
}
