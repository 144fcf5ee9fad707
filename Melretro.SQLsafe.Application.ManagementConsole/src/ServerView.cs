using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Servers mode: "SQLsafe Today" and the registered SQL Server instances by group, each with its
	/// databases. The tree is rebuilt when the registration model changes; selecting a node selects
	/// it in the application model. Beside the tree, the Operation Status of the selected node: its
	/// operations under the status filter (today's operations and the savings at SQLsafe Today), the
	/// selected operation's details, and its cancel and delete-archives actions. The list is
	/// refreshed on selection and by the console's global refresh.
	/// </summary>
	internal class ServerView : RegistrationView
	{
		/// <summary>The status filter's flags offered, with their check boxes' text.</summary>
		private static readonly string[,] StatusFlags =
		{
			{ "Queued", "ShowQueued" }, { "Running", "ShowProcessing" }, { "Success", "ShowCompleted" },
			{ "Warning", "ShowCompletedWarning" }, { "Error", "ShowError" }, { "Canceled", "ShowCanceled" },
			{ "Skipped", "ShowSkipped" }, { "Deleted", "ShowDeleted" }
		};

		private readonly TreeView tree;
		private readonly FlowLayoutPanel filterBar;
		private readonly List<CheckBox> statusChecks = new List<CheckBox>();
		private readonly ComboBox timeFrame;
		private readonly Button cancelButton;
		private readonly Button deleteButton;
		private readonly Label roiLabel;
		private readonly ListView statusList;
		private readonly TextBox detailsBox;
		private RegistrationModelNode shownNode;
		private OperationStatusModel shownModel;
		private bool showingFilter;
		private bool rebuilding;

		public ServerView()
		{
			tree = new TreeView { Dock = DockStyle.Left, Width = 220, HideSelection = false };
			tree.AfterSelect += Tree_AfterSelect;
			filterBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
			for (int i = 0; i < StatusFlags.GetLength(0); i++)
			{
				var check = new CheckBox { Text = StatusFlags[i, 0], Tag = StatusFlags[i, 1], AutoSize = true };
				check.CheckedChanged += Filter_Changed;
				statusChecks.Add(check);
				filterBar.Controls.Add(check);
			}
			timeFrame = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
			timeFrame.Items.AddRange(new object[] { StatusTimeFrame.Today, StatusTimeFrame.YesterdayAndToday,
				StatusTimeFrame.Last7Days, StatusTimeFrame.Last14Days, StatusTimeFrame.Last30Days });
			timeFrame.SelectedIndexChanged += Filter_Changed;
			filterBar.Controls.Add(timeFrame);
			cancelButton = new Button { Text = "Cancel Operation", AutoSize = true, Enabled = false };
			cancelButton.Click += CancelButton_Click;
			deleteButton = new Button { Text = "Delete Archives", AutoSize = true, Enabled = false };
			deleteButton.Click += DeleteButton_Click;
			filterBar.Controls.Add(cancelButton);
			filterBar.Controls.Add(deleteButton);
			roiLabel = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 22, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
			statusList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
			statusList.SelectedIndexChanged += StatusList_SelectedIndexChanged;
			detailsBox = new TextBox { Dock = DockStyle.Bottom, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
			var statusPanel = new Panel { Dock = DockStyle.Fill };
			statusPanel.Controls.Add(statusList);
			statusPanel.Controls.Add(detailsBox);
			statusPanel.Controls.Add(roiLabel);
			statusPanel.Controls.Add(filterBar);
			Controls.Add(statusPanel);
			Controls.Add(tree);
		}

		/// <summary>The tree shown: groups, instances and databases.</summary>
		internal TreeView Tree
		{
			get { return tree; }
		}

		/// <summary>The selected node's operations, each item's Tag its status item.</summary>
		internal ListView StatusList
		{
			get { return statusList; }
		}

		/// <summary>The status filter's check boxes, by their text.</summary>
		internal IList<CheckBox> StatusChecks
		{
			get { return statusChecks; }
		}

		internal Button CancelButton
		{
			get { return cancelButton; }
		}

		internal Button DeleteButton
		{
			get { return deleteButton; }
		}

		/// <summary>Today's savings, shown at SQLsafe Today.</summary>
		internal Label RoiLabel
		{
			get { return roiLabel; }
		}

		/// <summary>The selected operation's message and archive files.</summary>
		internal TextBox DetailsBox
		{
			get { return detailsBox; }
		}

		internal override void Rebuild()
		{
			if (registrationModel == null)
			{
				return;
			}
			// The node shown stays selected; at first, the application model's selection. The
			// selections that the tree makes while it is rebuilt are not shown.
			RegistrationModelNode selected = shownNode ?? model.SelectedRegistrationNode;
			rebuilding = true;
			tree.BeginUpdate();
			try
			{
				tree.Nodes.Clear();
				tree.Nodes.Add(new TreeNode(registrationModel.SQLsafeToday.Text) { Tag = registrationModel.SQLsafeToday });
				TreeNode root = AddGroup(tree.Nodes, registrationModel.InstanceGroup);
				root.Text = "SQL Servers";
				tree.ExpandAll();
			}
			finally
			{
				tree.EndUpdate();
				rebuilding = false;
			}
			tree.SelectedNode = FindNode(tree.Nodes, selected) ?? tree.Nodes[0];
		}

		private static TreeNode FindNode(TreeNodeCollection nodes, RegistrationModelNode node)
		{
			foreach (TreeNode treeNode in nodes)
			{
				if (ReferenceEquals(treeNode.Tag, node))
				{
					return treeNode;
				}
				TreeNode found = FindNode(treeNode.Nodes, node);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		private static TreeNode AddGroup(TreeNodeCollection nodes, InstanceGroupNode group)
		{
			TreeNode groupNode = nodes.Add(group.Name);
			groupNode.Tag = group;
			foreach (InstanceGroupNode child in group.InstanceGroups)
			{
				AddGroup(groupNode.Nodes, child);
			}
			foreach (InstanceNode instance in group.Instances)
			{
				TreeNode instanceNode = groupNode.Nodes.Add(GetInstanceText(instance));
				instanceNode.Tag = instance;
				foreach (DatabaseNode database in instance.Databases)
				{
					TreeNode databaseNode = instanceNode.Nodes.Add(database.DatabaseName);
					databaseNode.Tag = database;
				}
			}
			return groupNode;
		}

		private static string GetInstanceText(InstanceNode instance)
		{
			string name = string.IsNullOrEmpty(instance.FriendlyName) || instance.FriendlyName == instance.SqlServerName
				? instance.SqlServerName
				: instance.FriendlyName + " (" + instance.SqlServerName + ")";
			switch (instance.NodeStatus.RequestState)
			{
				case RequestState.Pending:
					return name + " - refreshing";
				case RequestState.Failure:
					return instance.NodeStatus.CriticalMessages.Count > 0
						? name + " - " + instance.NodeStatus.CriticalMessages[0].Text
						: name + " - unavailable";
				default:
					return name;
			}
		}

		private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			var node = e.Node == null || rebuilding ? null : e.Node.Tag as RegistrationModelNode;
			if (model != null && node != null && model.ApplicationMode == ApplicationMode.Servers)
			{
				model.SelectedRegistrationNode = node;
			}
			if (model != null && node != null && !ReferenceEquals(node, shownNode))
			{
				ShowNode(node);
			}
		}

		#region Operation status

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (model == null)
			{
				return;
			}
			model.GlobalRefresh += Model_GlobalRefresh;
			model.TodayStatusModel.ServerStatusItemsChanged += Status_Changed;
			model.TodayStatusModel.RoiChanged += Status_Changed;
			ShowFilter();
		}

		/// <summary>
		/// Shows the node's operations (SQLsafe Today: today's and the savings) and refreshes them.
		/// </summary>
		private void ShowNode(RegistrationModelNode node)
		{
			if (shownModel != null)
			{
				shownModel.ServerStatusItemsChanged -= Status_Changed;
			}
			shownNode = node;
			shownModel = null;
			bool today = ReferenceEquals(node, registrationModel.SQLsafeToday);
			if (!today)
			{
				shownModel = StatusManager.RefreshStatus(node);
				shownModel.ServerStatusItemsChanged += Status_Changed;
			}
			else
			{
				model.TodayStatusModel.RefreshStatus();
			}
			// Today's list has a filter of its own (today's operations).
			filterBar.Enabled = !today;
			roiLabel.Visible = today;
			ShowStatus();
		}

		private void RefreshStatus()
		{
			if (shownModel != null)
			{
				StatusManager.RefreshStatus(shownNode);
			}
			else if (shownNode != null)
			{
				model.TodayStatusModel.RefreshStatus();
			}
		}

		private void Model_GlobalRefresh(object sender, EventArgs e)
		{
			RunOnUiThread(RefreshStatus);
		}

		/// <summary>The status models change on worker threads.</summary>
		private void Status_Changed(object sender, EventArgs e)
		{
			if (sender == shownModel || sender == model.TodayStatusModel)
			{
				RunOnUiThread(ShowStatus);
			}
		}

		private void RunOnUiThread(MethodInvoker action)
		{
			if (IsDisposed || !IsHandleCreated)
			{
				return;
			}
			try
			{
				BeginInvoke(action);
			}
			catch (InvalidOperationException)
			{
			}
		}

		/// <summary>
		/// Lists the status items in the columns that the filter settings hold, newest first as the
		/// repository sends them, and keeps the selected operation selected.
		/// </summary>
		private void ShowStatus()
		{
			ServerStatusItem[] items = shownModel != null ? shownModel.ServerStatusItems : model.TodayStatusModel.ServerStatusItems;
			ServerStatusItem selected = SelectedItem;
			statusList.BeginUpdate();
			statusList.Items.Clear();
			statusList.Columns.Clear();
			List<PropertyInfo> properties = new List<PropertyInfo>();
			foreach (StatusColumnSetting column in model.StatusModel.ServerStatusFilterSettings.Columns)
			{
				PropertyInfo property = typeof(ServerStatusItem).GetProperty(column.ColumnName);
				if (column.IsVisible && property != null)
				{
					properties.Add(property);
					statusList.Columns.Add(column.ColumnChooserName, column.Width > 0 ? column.Width : 100);
				}
			}
			foreach (ServerStatusItem item in items)
			{
				var row = new ListViewItem { Tag = item };
				for (int i = 0; i < properties.Count; i++)
				{
					object value = properties[i].GetValue(item, null);
					string text = value is SpecialProgressValue ? ((SpecialProgressValue)value).Text : Convert.ToString(value);
					if (i == 0)
					{
						row.Text = text;
					}
					else
					{
						row.SubItems.Add(text);
					}
				}
				statusList.Items.Add(row);
				if (item.Equals(selected))
				{
					row.Selected = true;
				}
			}
			statusList.EndUpdate();
			// The items are new: the selected one is selected in its model and its details read.
			StatusList_SelectedIndexChanged(statusList, EventArgs.Empty);
			Roi roi = model.TodayStatusModel.Roi;
			roiLabel.Text = string.Format("Savings today: {0}   this month: {1}   this year: {2}   total: {3}",
				roi.Values[RoiStatisticType.Today], roi.Values[RoiStatisticType.Monthly], roi.Values[RoiStatisticType.Yearly], roi.Values[RoiStatisticType.Total]);
		}

		private ServerStatusItem SelectedItem
		{
			get { return statusList.SelectedItems.Count == 0 ? null : (ServerStatusItem)statusList.SelectedItems[0].Tag; }
		}

		/// <summary>
		/// Selects the item in its model and reads its details from the repository.
		/// </summary>
		private void StatusList_SelectedIndexChanged(object sender, EventArgs e)
		{
			ServerStatusItem item = SelectedItem;
			if (shownModel != null)
			{
				shownModel.SelectedServerStatusItem = item;
			}
			else
			{
				model.TodayStatusModel.SelectedServerStatusItemIndex = item == null ? -1 : statusList.SelectedIndices[0];
			}
			ShowDetails();
			if (item != null)
			{
				ThreadPool.QueueUserWorkItem(delegate
				{
					item.Details.RefreshDetails(RepositoryConnectionManager.RepositoryProvider);
					RunOnUiThread(ShowDetails);
				});
			}
		}

		private void ShowDetails()
		{
			ServerStatusItem item = SelectedItem;
			cancelButton.Enabled = shownModel != null && item != null && item.IsActive();
			deleteButton.Enabled = shownModel != null && item != null && !item.IsDeleted && item.Details.Files.Length > 0;
			if (item == null)
			{
				detailsBox.Text = string.Empty;
				return;
			}
			var text = new StringBuilder();
			text.AppendLine("Result: " + item.ResultText);
			text.AppendLine("Archive files:");
			foreach (string file in item.Details.Files)
			{
				text.AppendLine("  " + file);
			}
			detailsBox.Text = text.ToString();
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			SetOperationProgress((int)OperationStatusCode.Cancelled);
		}

		/// <summary>A status below zero marks the selected operation's archives deleted.</summary>
		private void DeleteButton_Click(object sender, EventArgs e)
		{
			SetOperationProgress(-1);
		}

		private void SetOperationProgress(int status)
		{
			try
			{
				shownModel.SetOperationProgress(status);
			}
			catch (Exception x)
			{
				MessageDialog.Show(this, x.Message, "Operation Status", MessageBoxType.Error);
			}
			RefreshStatus();
		}

		/// <summary>Shows the filter that the status model holds (the user's preference).</summary>
		private void ShowFilter()
		{
			ServerStatusFilter filter = model.StatusModel.ServerStatusFilterSettings.StatusFilter;
			showingFilter = true;
			foreach (CheckBox check in statusChecks)
			{
				check.Checked = (bool)typeof(ServerStatusFilter).GetProperty((string)check.Tag).GetValue(filter, null);
			}
			timeFrame.SelectedItem = filter.TimeFrame;
			showingFilter = false;
		}

		/// <summary>Stores the changed filter in the status model and lists the operations again.</summary>
		private void Filter_Changed(object sender, EventArgs e)
		{
			if (showingFilter)
			{
				return;
			}
			ServerStatusFilterSettings settings = model.StatusModel.ServerStatusFilterSettings;
			foreach (CheckBox check in statusChecks)
			{
				typeof(ServerStatusFilter).GetProperty((string)check.Tag).SetValue(settings.StatusFilter, check.Checked, null);
			}
			if (timeFrame.SelectedItem != null)
			{
				settings.StatusFilter.TimeFrame = (StatusTimeFrame)timeFrame.SelectedItem;
			}
			model.StatusModel.ServerStatusFilterSettings = settings;
			RefreshStatus();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && model != null)
			{
				model.GlobalRefresh -= Model_GlobalRefresh;
				model.TodayStatusModel.ServerStatusItemsChanged -= Status_Changed;
				model.TodayStatusModel.RoiChanged -= Status_Changed;
				if (shownModel != null)
				{
					shownModel.ServerStatusItemsChanged -= Status_Changed;
				}
			}
			base.Dispose(disposing);
		}

		#endregion
	}
}
