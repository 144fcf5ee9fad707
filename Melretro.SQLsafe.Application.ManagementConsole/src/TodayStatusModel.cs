/*
 * Keeps what the today status page shows: filtered server status items, the selected item index,
 * and return-on-investment savings. RefreshStatus refreshes the filter, starts an asynchronous
 * status command and queues RefreshRoi on the thread pool. The command's state-change handler then
 * replaces the item array. RefreshRoi replaces the Roi after reading one row from a stored
 * procedure. Each value sits in a Synchronized wrapper, since RefreshRoi sets Roi from a
 * thread-pool thread, and each setter raises its own change event after storing.
 */
using System;
using System.Threading;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Indispensable.Threading;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class TodayStatusModel
    {
        #region Events

        public event EventHandler<EventArgs> ServerStatusFilterSettingsChanged;
        public event EventHandler<EventArgs> ServerStatusItemsChanged;
        public event EventHandler<EventArgs> SelectedServerStatusItemIndexChanged;
        public event EventHandler RoiChanged;

        #endregion

        #region Member variables

        /// <summary>
        /// A single command instance is reused for every refresh; its running state is what
        /// RefreshStatus and Refreshing check.
        /// </summary>
        readonly GetOperationStatusCommand getOperationStatusCommand;
        readonly Synchronized<ServerStatusFilterSettings> serverStatusFilterSettings;
        readonly Synchronized<ServerStatusItem[]> serverStatusItems;
        /// <summary>
        /// -1 means no item is selected, which is where the constructor starts it.
        /// </summary>
        readonly Synchronized<int> selectedServerStatusItemIndex;
        readonly Synchronized<Roi> roiItem;

        #endregion

        #region Constructors

        public TodayStatusModel()
        {
            serverStatusFilterSettings = new Synchronized<ServerStatusFilterSettings>(new ServerStatusFilterSettings());
            serverStatusItems = new Synchronized<ServerStatusItem[]>(new ServerStatusItem[0]);
            selectedServerStatusItemIndex = new Synchronized<int>(-1);
            roiItem = new Synchronized<Roi>(new Roi());

            // The filter starts on the Today time frame with class 'T' and is refreshed once after
            // these settings are made.
            serverStatusFilterSettings.Value.StatusFilter.TimeFrame = StatusTimeFrame.Today;
            serverStatusFilterSettings.Value.StatusFilter.IdClass = 'T';
            serverStatusFilterSettings.Value.StatusFilter.Refresh();

            getOperationStatusCommand = new GetOperationStatusCommand();
            // Subscribing once here means every later success or failure of the shared command
            // updates ServerStatusItems.
            getOperationStatusCommand.StateChanged += new EventHandler<CommandStateChangedEventArgs>(GetStatusCommand_StateChanged);
        }

        #endregion

        #region Public properties

        public ServerStatusFilterSettings ServerStatusFilterSettings
        {
            get { return serverStatusFilterSettings.Value; }
            set
            {
                // The change event is raised even when the same settings object is assigned again.
                serverStatusFilterSettings.Value = value;
                EventHelper.Raise<EventArgs>(ServerStatusFilterSettingsChanged, this, EventArgs.Empty);
            }
        }

        public ServerStatusItem[] ServerStatusItems
        {
            get { return serverStatusItems.Value; }
            // Private, so only the command's state handler replaces the items.
            private set
            {
                serverStatusItems.Value = value;
                EventHelper.Raise<EventArgs>(ServerStatusItemsChanged, this, EventArgs.Empty);
            }
        }

        public int SelectedServerStatusItemIndex
        {
            get { return selectedServerStatusItemIndex.Value; }
            set
            {
                // There is no range check: any int, including -1 or an index past the end of the
                // array, is stored and announced.
                selectedServerStatusItemIndex.Value = value;
                EventHelper.Raise<EventArgs>(SelectedServerStatusItemIndexChanged, this, EventArgs.Empty);
            }
        }

        public Roi Roi
        {
            get { return roiItem.Value; }
            set
            {
                roiItem.Value = value;
                EventHelper.Raise(RoiChanged, this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// True only while the command is running; a command that has succeeded or failed reads as
        /// not refreshing.
        /// </summary>
        public bool Refreshing
        {
            get { return getOperationStatusCommand.State.Category == CommandStateCategory.Running; }
        }

        #endregion

        #region Public methods and functions

        public void RefreshStatus()
        {
            try
            {
                // Ignore refresh requests if we are already busy refreshing
                if (getOperationStatusCommand.State.Category == CommandStateCategory.Running)
                {
                    return;
                }

                // The filter is refreshed first, and that same instance is then handed to the
                // command, so the query uses the current filter state.
                ServerStatusFilterSettings.StatusFilter.Refresh();
                getOperationStatusCommand.Filter = ServerStatusFilterSettings.StatusFilter;
                getOperationStatusCommand.Repository = RepositoryConnectionManager.RepositoryProvider;
                // ExecuteAsync returns at once and results arrive through
                // GetStatusCommand_StateChanged. RefreshRoi runs on its own thread-pool thread, so
                // the two results can arrive in either order.
                getOperationStatusCommand.ExecuteAsync();
                ThreadPool.QueueUserWorkItem(RefreshRoi);
            }
            catch (Exception ex)
            {
                // Errors while starting the refresh are logged and swallowed; exceptions inside
                // the queued RefreshRoi are outside this try.
                Logger.Error("Failed to refresh SQLsafe Today status.", ex);
            }
        }

        #endregion


        private void GetStatusCommand_StateChanged(object sender, CommandStateChangedEventArgs e)
        {
            // Other state categories, such as Running, leave the items as they are.
            if (e.State.Category == CommandStateCategory.Succeeded)
            {
                // Array.Clone makes a new array, so later changes to the command's array do not
                // reach the model's items.
                ServerStatusItems = getOperationStatusCommand.StatusItems.Clone() as ServerStatusItem[];
            }
            else if (e.State.Category == CommandStateCategory.Failed)
            {
                // On failure the list is emptied rather than left showing the previous results.
                ServerStatusItems = new ServerStatusItem[0];
                Logger.Debug("SQLsafeTodayStatusModel: GetStatusCommand failed. Reason: " + getOperationStatusCommand.State.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, and stateInfo is not used. When the query does not
        /// succeed, Roi keeps its previous value and RoiChanged is not raised.
        /// </summary>
        private void RefreshRoi(object stateInfo)
        {
            decimal savedValue = 0.0M;
            decimal savedPercentage = 0.0M;

            DataTable dataTable;
            // Builds a new Roi only when the query succeeds, and expects the result to have at
            // least one row.
            if (RepositoryConnectionManager.TryExecQuerySP("mc_GetROI", out dataTable))
            {
                Roi roi = new Roi();
                DataRow row = dataTable.Rows[0];

                #region Yearly
                // Each column goes through ToString and then Convert.ToDecimal, which parses with
                // the current culture, and DBNull becomes 0. Example: yearly_savings 1536.5 and
                // yearly_ratio 42 give a Yearly MbSaved of 1536.5 and a CompressionRatio of 42.
                savedValue = !(row["yearly_savings"] is DBNull) ? Convert.ToDecimal(row["yearly_savings"].ToString()) : 0;
                savedPercentage = !(row["yearly_ratio"] is DBNull) ? Convert.ToDecimal(row["yearly_ratio"].ToString()) : 0;

                roi.SetStatisticValues(RoiStatisticType.Yearly, savedValue, savedPercentage);
                #endregion

                #region Monthly
                savedValue = !(row["monthly_savings"] is DBNull) ? Convert.ToDecimal(row["monthly_savings"].ToString()) : 0;
                savedPercentage = !(row["monthly_ratio"] is DBNull) ? Convert.ToDecimal(row["monthly_ratio"].ToString()) : 0;

                roi.SetStatisticValues(RoiStatisticType.Monthly, savedValue, savedPercentage);
                #endregion

                #region Daily
                // The daily columns fill the Today period.
                savedValue = !(row["daily_savings"] is DBNull) ? Convert.ToDecimal(row["daily_savings"].ToString()) : 0;
                savedPercentage = !(row["daily_ratio"] is DBNull) ? Convert.ToDecimal(row["daily_ratio"].ToString()) : 0;

                roi.SetStatisticValues(RoiStatisticType.Today, savedValue, savedPercentage);
                #endregion

                #region total
                savedValue = !(row["total_savings"] is DBNull) ? Convert.ToDecimal(row["total_savings"].ToString()) : 0;
                savedPercentage = !(row["total_ratio"] is DBNull) ? Convert.ToDecimal(row["total_ratio"].ToString()) : 0;

                roi.SetStatisticValues(RoiStatisticType.Total, savedValue, savedPercentage);
                #endregion

                // Assigning through the property swaps in the whole new Roi at once and raises
                // RoiChanged, so readers see either the old four periods or the new ones.
                Roi = roi;
            }
        }
    }
}
