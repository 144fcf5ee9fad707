/*
 * Shows the status of a log-shipping policy as cards in a two-column table, with the primary
 * database in the first cell and one card per secondary database after it. UpdateDatabaseViews
 * reads the selected policy model and adds cards until there is one per secondary, hiding any
 * surplus. It then resizes the table and scroll area and fills each card from the policy and the
 * registration model. Each new card takes its table cell from the Tag of the card added before it,
 * so secondaryDatabaseViews must stay in insertion order. A background worker started and
 * cancelled with the view's visibility requests status refreshes at the user's interval, and the
 * Refresh button reloads policies and requests one at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Application.ManagementConsole.Properties;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.UI.Controls;
using DatabaseNode = Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration.DatabaseNode;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// view for showing the status of log shipping policies
    /// </summary>
    [ToolboxItem(true)]
    internal class LogShippingPoliciesNodeDataView : BaseControl
    {
        #region fields
        /// <summary>
        /// Every secondary card created so far, in the order their cells were assigned. Cards are
        /// hidden rather than removed when a policy has fewer secondaries, so this list only grows.
        /// Each card's Tag holds its table cell as a Point.
        /// </summary>
        private List<LogShippingPoliciesStatusDatabaseView> secondaryDatabaseViews;
        private IContainer components;
        private TableLayoutPanel tableLayoutPanel1;
        private Button btnRefresh;
        private GroupHeaderPanel groupHeaderPanel1;
        private LogShippingPoliciesStatusDatabaseView primaryDatabaseView;
        private Panel pnlStatusScroll;
        /// <summary>
        /// Runs the polling loop in statusWorker_DoWork. It is started and cancelled from the
        /// visibility handlers.
        /// </summary>
        private BackgroundWorker statusWorker;
        #endregion

        #region constructors
        /// <summary>
        /// Two secondary cards with placeholder text are created up front, filling cells (1,0) and
        /// (0,1). UpdateDatabaseViews later adds cards or hides them to match the selected policy.
        /// </summary>
        public LogShippingPoliciesNodeDataView()
        {
            InitializeComponent();
            primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.Name, "<db name>");
            primaryDatabaseView.IsPrimary = true;
            secondaryDatabaseViews = new List<LogShippingPoliciesStatusDatabaseView>();
            for (int i = 0; i < 2; i++)
            {
                AddSecondaryDatabase();
            }
        }
        
        
        #endregion

        #region event handlers
        /// <summary>
        /// handle form load event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LogShippingPoliciesNodeDataView_Load(object sender, 
            EventArgs e)
        {
           
            UpdateControls();
        }
        #endregion

        #region updates
        /// <summary>
        /// update all databases and graphs
        /// </summary>
        public void UpdateControls()
        {
            UpdateDatabaseViews();
            UpdateGraphViews();
        }

        /// <summary>
        /// update database panels to display current values
        /// </summary>
        private void UpdateDatabaseViews()
        {
            LogShippingWizardModel logShippingModel = PolicyModelHelper.GetSelectedPolicyModel() as LogShippingWizardModel;
            PolicyNode policyNode = model.SelectedRegistrationNode as PolicyNode;
            // Returns without touching any card when the selected policy is not a log-shipping
            // policy or failed to load, so the cards keep their earlier or placeholder text.
            if (logShippingModel == null || policyNode.LoadFailed)
            {
                return;
            }

            // adjust the number of controls based on the policy
            int diffControls = logShippingModel.SecondaryDatabases.Count - secondaryDatabaseViews.Count;
            // With 2 cards and 3 secondaries, diffControls is 1, one card is added and numControls
            // is 3. With 2 cards and 1 secondary, diffControls is -1 and numControls is 2 + (-1) =
            // 1. In both branches numControls ends up equal to the policy's secondary count.
            int numControls = logShippingModel.SecondaryDatabases.Count;
            if (diffControls > 0)
            {
                for (int i = 0; i < diffControls; i++)
                {
                    AddSecondaryDatabase();
                }
            }
            else
            {
                numControls = secondaryDatabaseViews.Count + diffControls;
            }
            // show/hide secondary database status contorls as necessary
            for (int i = 0; i < secondaryDatabaseViews.Count; i++)
            {
                // Cards past the policy's count are hidden, not disposed, so a later policy with
                // more secondaries can reuse them.
                if (i < numControls)
                {
                    secondaryDatabaseViews[i].Visible = true;
                }
                else
                {
                    secondaryDatabaseViews[i].Visible = false;
                }
            }

            // resize the table layout and the scroll area based on the number of status controls visible
            int numVisibleControls = logShippingModel.SecondaryDatabases.Count + 1;
            // The primary card fills one cell and two cells share a row, so rows = ceil(cells /
            // 2), each the primary card height plus 6 pixels. With 3 secondaries, 4 cells give 2
            // rows, and with the designer's 144-pixel card the height is 2 * 150 = 300.
            int actualHeight = ((numVisibleControls / 2) + (numVisibleControls % 2)) * (primaryDatabaseView.Height + 6);
            tableLayoutPanel1.Height = actualHeight;
            // Keeps the outer panel's scroll range in step with the table height while leaving its
            // width unchanged.
            pnlStatusScroll.AutoScrollMinSize =
                new Size(pnlStatusScroll.AutoScrollMinSize.Width, actualHeight);

            // update panel data
            LogShippingDatabaseStatusInfo statusInfo = logShippingModel.StatusInfo;
            DatabaseNode primaryDatabase = model.RegistrationModel.GetDatabaseByName(
                logShippingModel.Connection.InstanceName, logShippingModel.Connection.DatabaseName);
            string progress = statusInfo.OperationProgress.ToString();
            // A LastSuccess of DateTime.MinValue is treated as no backup having run yet.
            string lastSuccess = (statusInfo.LastSuccess > DateTime.MinValue)
                                     ? statusInfo.GetNonLocalTimeString(statusInfo.LastSuccess)
                                     : "Never backed up";
            primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.Instance, logShippingModel.Connection.InstanceName);
            primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.Name, logShippingModel.Connection.DatabaseName);
            primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.TimeOfLastOperation, lastSuccess);
            primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.OperationStatus, progress);
            primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.IsActive,
                logShippingModel.Enabled.ToString());
            primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.Threshold,
                GetThresholdString(logShippingModel.TLogBackupGracePeriod));
            primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.Schedule,
                logShippingModel.BackupSchedule.ToShortString());
            // IsUp and State are written only when the database is found in the registration
            // model. Otherwise only DbCanConnect is set to false, and the other two keep whatever
            // the card showed before.
            if (primaryDatabase != null)
            {
                primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.IsUp, (!primaryDatabase.IsOffline).ToString());
                primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.State, DatabaseStatusDescriptor.ToString(primaryDatabase.DatabaseStatus));
                primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.DbCanConnect, true.ToString());
            }
            else
            {
                primaryDatabaseView.SetData(LogShippingDatabaseViewProperty.DbCanConnect, false.ToString());
            }

            // Secondary i of the policy is written to card i, and only the first numControls cards
            // are filled.
            for (int i = 0; i < numControls; i++)
            {
                LogShippingWizardModel.SecondaryDatabaseModel secondaryData = logShippingModel.SecondaryDatabases[i];
                DatabaseNode secondaryDatabase = model.RegistrationModel.GetDatabaseByName(
                    secondaryData.Connection.InstanceName, secondaryData.Connection.DatabaseName);
                statusInfo = secondaryData.StatusInfo;
                progress = statusInfo.OperationProgress.ToString();
                lastSuccess = (statusInfo.LastSuccess > DateTime.MinValue)
                                  ? statusInfo.GetNonLocalTimeString(statusInfo.LastSuccess)
                                  : "Never Restored";
                // A restore delta is shown only after at least one successful restore. Before that
                // the card shows N/A.
                string restoreDelta = (statusInfo.LastSuccess > DateTime.MinValue)
                                  ? statusInfo.GetRestoreDeltaString()
                                  : "N/A";
                secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.Instance, secondaryData.Connection.InstanceName);
                secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.Name, secondaryData.Connection.DatabaseName);
                secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.TimeOfLastOperation, lastSuccess);
                secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.OperationStatus, progress);
                secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.RestoreDelta, restoreDelta);
                // Every secondary card shows the whole policy's Enabled flag, not a value of its
                // own.
                secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.IsActive,
                    logShippingModel.Enabled.ToString());
                secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.Threshold,
                    GetThresholdString(secondaryData.TLogRestoreGracePeriod));
                secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.Schedule,
                    secondaryData.RestoreSchedule.ToShortString());
                if (secondaryDatabase != null)
                {
                    secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.IsUp,
                                                      (!secondaryDatabase.IsOffline).ToString());
                    secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.State,
                                                      Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration.DatabaseStatusDescriptor.ToString(
                                                          secondaryDatabase.DatabaseStatus));
                    secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.DbCanConnect,true.ToString());
                }
                else
                {
                    secondaryDatabaseViews[i].SetData(LogShippingDatabaseViewProperty.DbCanConnect, false.ToString());
                }
            }
        }

        /// <summary>
        /// update graph controls with current data
        /// </summary>
        private void UpdateGraphViews()
        {
        }

        private string GetThresholdString(TimeSpan threshold)
        {           
            return TimeHelper.GetTimeSpanElapsedString(threshold);
        }
        #endregion

        #region database and graph adding

        /// <summary>
        /// add a new secondary database control
        /// </summary>
        private void AddSecondaryDatabase()
        {
            // Order matters here. The cell must be computed from the last card before this card
            // joins the list, and its row must exist before the card is placed into the table.
            Point cellLocation = GetNextSecondaryDbViewLocation();
            AddRowIfNeeded(cellLocation);
            LogShippingPoliciesStatusDatabaseView sds = new LogShippingPoliciesStatusDatabaseView();
            // Placeholder text, shown until UpdateDatabaseViews fills the card.
            sds.SetData(LogShippingDatabaseViewProperty.Name, "<db name>");
            sds.SetData(LogShippingDatabaseViewProperty.State, "Online");
            sds.SetData(LogShippingDatabaseViewProperty.TimeOfLastOperation, DateTime.MinValue.ToShortDateString());
            sds.SetData(LogShippingDatabaseViewProperty.RestoreDelta, "15 mins");
            sds.IsPrimary = false;
            sds.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Recording the cell here lets the next GetLastSecondaryDbViewLocation call continue
            // from this card.
            sds.Tag = cellLocation;
            sds.Width = primaryDatabaseView.Width;
            sds.Height = primaryDatabaseView.Height;
            secondaryDatabaseViews.Add(sds);
            tableLayoutPanel1.Controls.Add(sds, cellLocation.X, cellLocation.Y);
        }

        /// <summary>
        /// add a row to the table layout if needed to accommodate the control at cellLocation
        /// </summary>
        /// <param name="cellLocation"></param>
        private void AddRowIfNeeded(Point cellLocation)
        {
            // A Y equal to or beyond RowCount means the cell's row does not exist yet. One row per
            // call is enough, because cells advance at most one row at a time.
            if (tableLayoutPanel1.RowCount > cellLocation.Y)
            {
                return; // no need to add
            }
            // The new row uses the same height per row as UpdateDatabaseViews: the primary card
            // height plus 6.
            tableLayoutPanel1.Height += primaryDatabaseView.Height + 6;
            tableLayoutPanel1.RowCount += 1;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, primaryDatabaseView.Height + 6));
        }

        /// <summary>
        /// get the next location a secondary database view should be added
        /// </summary>
        /// <returns></returns>
        private Point GetNextSecondaryDbViewLocation()
        {
            Point last = GetLastSecondaryDbViewLocation();
            return IncrementDbViewLocation(last);
        }

        /// <summary>
        /// get the location that the last secondary database view was added to
        /// </summary>
        /// <returns></returns>
        private Point GetLastSecondaryDbViewLocation()
        {
            // With no secondary cards yet, the primary's cell (0,0) counts as the last one filled,
            // so the first secondary lands at (1,0).
            if (secondaryDatabaseViews.Count == 0)
            {
                return new Point(0, 0);
            }
            // Depends on every secondary card's Tag holding the Point set in AddSecondaryDatabase.
            // A card added any other way would make this cast fail.
            return (Point)secondaryDatabaseViews[secondaryDatabaseViews.Count - 1].Tag;
        }

        /// <summary>
        /// increment db view location in table layout
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private Point IncrementDbViewLocation(Point p)
        {
            // Cells advance left to right across the two columns: (0,0), (1,0), (0,1), (1,1).
            // Point is a struct, so changing p leaves the caller's value alone.
            if (p.X == 1)
            {
                p.Y += 1;
                p.X = 0;
            }
            else
            {
                p.X = 1;
            }
            return new Point(p.X, p.Y);
        }
        
        #endregion

        /// <summary>
        /// get status for this policy
        /// </summary>
        private void GetStatus()
        {
            // The refresh is requested only when the application runs as the management console.
            // In any other mode this method does nothing.
            if (model.ApplicationMode == ApplicationMode.ManagementConsole)
            {
                PolicyRegistrationHelper.RefreshPolicyStatusAsync();
            }
        }
        /// <summary>
        /// Reloads the policies, then re-reads instance data for the selected log-shipping policy
        /// when its primary instance info is present, and finally requests a status refresh. It
        /// does not call UpdateControls itself.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // reload the policy and refresh the display
            model.ReloadPolicies();

            PolicyNode pc = model.SelectedRegistrationNode as PolicyNode;
            if (pc != null)
            {
                LogShippingWizardModel lsModel = pc.PolicyModel as LogShippingWizardModel;
                if (lsModel != null)
                {
                    if (lsModel.PrimaryInstanceInfo != null)
                    {
                        lsModel.RefreshPolicyInstances();
                    }
                }
            }

            GetStatus();

        }

        /// <summary>
        /// Runs on the worker thread until CancelAsync is called. The interval is in seconds, and
        /// -1 turns polling off, leaving the loop to wake each second to check for cancellation or
        /// a changed preference. Cancellation is seen only after the current sleep ends, so with a
        /// 60-second interval a hidden view can keep the worker busy for up to a minute.
        /// </summary>
        private void statusWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            while (!worker.CancellationPending)
            {
                // The preference is read again on every pass, so a change takes effect once the
                // current sleep ends.
                if (model.UserPreferences.ServerStatusRefreshInterval.Value != -1)
                {
                    GetStatus();
                    System.Threading.Thread.Sleep(model.UserPreferences.ServerStatusRefreshInterval.Value * 1000);
                }
                else
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        private void LogShippingPoliciesNodeDataView_VisibleChanged(object sender, EventArgs e)
        {
            // Hiding the view stops the refresh loop, and showing it starts the loop again. If the
            // worker is still busy, a new run starts when the old one completes.
            if (!Visible)
            {
                statusWorker.CancelAsync();
            }
            else if (!statusWorker.IsBusy)
            {
                statusWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Checking IsDisposed keeps a new run from starting on a control that has already been
        /// disposed.
        /// </summary>
        private void statusWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // restart the loop if the view was shown again while the old run was ending
            if (Visible && !IsDisposed && !statusWorker.IsBusy)
            {
                statusWorker.RunWorkerAsync();
            }
        }

        #region component designer

        /// <summary>
        /// clean up any resources being used
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes components only on an explicit Dispose call, not when called from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a two-column table with 50% columns and one row holding the primary card at
        /// (0,0), inside a scrolling panel below the header, with the Refresh button at top right.
        /// The worker must support cancellation because the visibility handler calls CancelAsync,
        /// which throws otherwise. The 500-pixel scroll height set here is replaced by
        /// UpdateDatabaseViews.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.primaryDatabaseView = new LogShippingPoliciesStatusDatabaseView();
            this.btnRefresh = new Button();
            this.groupHeaderPanel1 = new GroupHeaderPanel();
            this.pnlStatusScroll = new Panel();
            this.statusWorker = new BackgroundWorker();
            this.tableLayoutPanel1.SuspendLayout();
            this.pnlStatusScroll.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tableLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.primaryDatabaseView, 0, 0);
            this.tableLayoutPanel1.Location = new Point(3, 3);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 151F));
            this.tableLayoutPanel1.Size = new Size(792, 151);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // primaryDatabaseView
            // 
            this.primaryDatabaseView.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.primaryDatabaseView.BackColor = Color.White;
            this.primaryDatabaseView.IsPrimary = true;
            this.primaryDatabaseView.Location = new Point(3, 3);
            this.primaryDatabaseView.Name = "primaryDatabaseView";
            this.primaryDatabaseView.Padding = new Padding(3);
            this.primaryDatabaseView.Size = new Size(390, 144);
            this.primaryDatabaseView.TabIndex = 0;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnRefresh.BackColor = SystemColors.Control;
            this.btnRefresh.FlatAppearance.BorderSize = 0;
            this.btnRefresh.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 192, 128);
            this.btnRefresh.FlatStyle = FlatStyle.Flat;
            this.btnRefresh.Image = Resources.Refresh_16x16;
            this.btnRefresh.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnRefresh.Location = new Point(728, 0);
            this.btnRefresh.Margin = new Padding(0);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new Size(70, 19);
            this.btnRefresh.TabIndex = 34;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.TextAlign = ContentAlignment.MiddleRight;
            this.btnRefresh.UseVisualStyleBackColor = false;
            this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);
            // 
            // groupHeaderPanel1
            // 
            this.groupHeaderPanel1.BackColor = SystemColors.Control;
            this.groupHeaderPanel1.Dock = DockStyle.Top;
            this.groupHeaderPanel1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.groupHeaderPanel1.HardLeftAlign = false;
            this.groupHeaderPanel1.Location = new Point(0, 0);
            this.groupHeaderPanel1.Name = "groupHeaderPanel1";
            this.groupHeaderPanel1.Size = new Size(798, 20);
            this.groupHeaderPanel1.TabIndex = 35;
            this.groupHeaderPanel1.Text = "Operation Details";
            // 
            // pnlStatusScroll
            // 
            this.pnlStatusScroll.AutoScroll = true;
            this.pnlStatusScroll.AutoScrollMinSize = new Size(798, 500);
            this.pnlStatusScroll.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.pnlStatusScroll.Controls.Add(this.tableLayoutPanel1);
            this.pnlStatusScroll.Dock = DockStyle.Fill;
            this.pnlStatusScroll.Location = new Point(0, 20);
            this.pnlStatusScroll.Name = "pnlStatusScroll";
            this.pnlStatusScroll.Size = new Size(798, 515);
            this.pnlStatusScroll.TabIndex = 36;
            // 
            // statusWorker
            // 
            this.statusWorker.WorkerReportsProgress = true;
            this.statusWorker.WorkerSupportsCancellation = true;
            this.statusWorker.DoWork += new DoWorkEventHandler(this.statusWorker_DoWork);
            this.statusWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.statusWorker_RunWorkerCompleted);
            // 
            // LogShippingPoliciesNodeDataView
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.pnlStatusScroll);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.groupHeaderPanel1);
            this.Name = "LogShippingPoliciesNodeDataView";
            this.Size = new Size(798, 535);
            this.Load += new EventHandler(this.LogShippingPoliciesNodeDataView_Load);
            this.VisibleChanged += new EventHandler(this.LogShippingPoliciesNodeDataView_VisibleChanged);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.pnlStatusScroll.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
