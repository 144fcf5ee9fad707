/*
 * Builds a tree of the three policy groups from the registration model and, beside it, a detail
 * panel whose child controls are shown or hidden according to the selected tree node. Rebuild
 * repopulates the tree from registrationModel, restores the previous selection by object
 * reference, and then calls ShowSelection. Tree_AfterSelect pushes the selected node into the
 * shared model while in Policies mode, requests a job-status check for a newly chosen policy, and
 * also ends in ShowSelection. ShowSelection fills the list with rows from CreateItem and decides
 * which of the four detail controls are visible. The context menu sends new, edit and delete
 * requests to the application's command and menu controllers.
 */
using System;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Policies mode: the backup, log shipping and restore policy groups with their policies, and
	/// the status of the selected group's policies; a group without policies shows the "No
	/// policies" panel and a log shipping policy shows the status of its databases under its own; a policy chosen
	/// has its jobs checked. The tree's menu creates a backup, log shipping or restore policy and
	/// edits or deletes the selected policy.
	/// </summary>
	internal class PoliciesStatusView : RegistrationView
	{
		private readonly TreeView tree;
		private readonly ListView policyList;
		private readonly PolicyStatusMessageBox noPoliciesBox;
		private readonly LogShippingPoliciesNodeDataView logShippingView;
		private readonly PolicyCurrentStatusView statusView;
		private readonly Panel detailPanel;
		/// <summary>
		/// The policy whose job check was last requested, so selecting the same object again does
		/// not request another; it is null after a group is selected.
		/// </summary>
		private PolicyNode checkedPolicy;

		public PoliciesStatusView()
		{
			// HideSelection false keeps the selected node highlighted while focus is in the detail
			// panel.
			tree = new TreeView { Dock = DockStyle.Left, Width = 200, HideSelection = false };
			tree.AfterSelect += Tree_AfterSelect;
			policyList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, Visible = false };
			policyList.Columns.Add("Policy", 180);
			policyList.Columns.Add("Enabled", 70);
			policyList.Columns.Add("Status", 220);
			noPoliciesBox = new PolicyStatusMessageBox { Location = new System.Drawing.Point(12, 12), Visible = false };
			logShippingView = new LogShippingPoliciesNodeDataView { Dock = DockStyle.Fill, Visible = false };
			statusView = new PolicyCurrentStatusView { Dock = DockStyle.Top, Visible = false };
			detailPanel = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White };
			detailPanel.Controls.Add(logShippingView);
			detailPanel.Controls.Add(policyList);
			// WinForms docks controls in reverse order of addition, so statusView, added after the
			// Fill controls, takes the top strip first and the list or log-shipping view fills the
			// space below it.
			detailPanel.Controls.Add(statusView);
			detailPanel.Controls.Add(noPoliciesBox);
			var deleteItem = new ToolStripMenuItem("&Delete Policy");
			deleteItem.Click += delegate { ApplicationMenuController.ShowPolicyDeleteDialog(this); };
			var editItem = new ToolStripMenuItem("&Edit Policy...");
			editItem.Click += delegate { ApplicationMenuController.ShowPolicyEditor(this); };
			var newItem = new ToolStripMenuItem("&New Backup Policy...");
			newItem.Click += delegate { DispatchController.GetCommand(MainForm.Dispid_BackupPolicy).Execute(); };
			var newLogShippingItem = new ToolStripMenuItem("New &Log Shipping Policy...");
			newLogShippingItem.Click += delegate { DispatchController.GetCommand(MainForm.Dispid_LogShippingPolicy).Execute(); };
			var newRestoreItem = new ToolStripMenuItem("New &Restore Policy...");
			newRestoreItem.Click += delegate { DispatchController.GetCommand(MainForm.Dispid_RestorePolicy).Execute(); };
			tree.ContextMenuStrip = new ContextMenuStrip();
			tree.ContextMenuStrip.Items.AddRange(new ToolStripItem[] { newItem, newLogShippingItem, newRestoreItem, editItem, deleteItem });
			// This runs each time the menu opens, and it tests the tree's selected node, which a
			// right-click does not change; on a group or with no selection, Edit and Delete are
			// disabled.
			tree.ContextMenuStrip.Opening += delegate { editItem.Enabled = deleteItem.Enabled = tree.SelectedNode != null && tree.SelectedNode.Tag is PolicyNode; };
			Controls.Add(detailPanel);
			// The tree is added after the Fill panel so that it is docked first on the left and
			// the panel fills the rest.
			Controls.Add(tree);
		}

		internal TreeView Tree
		{
			get { return tree; }
		}

		internal ListView PolicyList
		{
			get { return policyList; }
		}

		internal PolicyStatusMessageBox NoPoliciesBox
		{
			get { return noPoliciesBox; }
		}

		internal PolicyCurrentStatusView StatusView
		{
			get { return statusView; }
		}

		internal LogShippingPoliciesNodeDataView LogShippingView
		{
			get { return logShippingView; }
		}

		internal override void Rebuild()
		{
			// Without a model there is nothing to list, and the tree keeps whatever it already
			// holds.
			if (registrationModel == null)
			{
				return;
			}
			// The selection is read before Nodes.Clear drops it, and it is matched by reference,
			// so it survives only if the model hands back the same node objects.
			object selected = tree.SelectedNode == null ? null : tree.SelectedNode.Tag;
			tree.BeginUpdate();
			try
			{
				tree.Nodes.Clear();
				// The node shown stays selected; when it is gone, the backup policies are.
				TreeNode reselected = null;
				// This array sets the tree order (backup, log shipping, restore), and that order
				// makes the backup group the fallback at index 0.
				foreach (PolicyGroupNode group in new[] { registrationModel.BackupPolicyGroup, registrationModel.LogShippingPolicyGroup, registrationModel.RestorePolicyGroup })
				{
					TreeNode groupNode = tree.Nodes.Add(group.Name);
					groupNode.Tag = group;
					foreach (PolicyNode policy in group.Policies)
					{
						TreeNode policyNode = groupNode.Nodes.Add(policy.Name);
						policyNode.Tag = policy;
						if (ReferenceEquals(selected, policy))
						{
							reselected = policyNode;
						}
					}
					if (ReferenceEquals(selected, group))
					{
						reselected = groupNode;
					}
				}
				// Assigning a new node raises AfterSelect, so Tree_AfterSelect runs here; its
				// checkedPolicy guard stops a second job check for a policy that was already
				// selected.
				tree.SelectedNode = reselected ?? tree.Nodes[0];
				tree.ExpandAll();
			}
			finally
			{
				tree.EndUpdate();
			}
			// This refreshes the panel from the rebuilt groups, whose policy counts may have
			// changed.
			ShowSelection();
		}

		private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			// Any tag that is not a RegistrationModelNode gives null, and a null node neither
			// updates the model nor starts a check.
			var node = e.Node == null ? null : e.Node.Tag as RegistrationModelNode;
			if (model != null && node != null && model.ApplicationMode == ApplicationMode.Policies)
			{
				model.SelectedRegistrationNode = node;
			}
			// A policy chosen (not one chosen again as the tree is rebuilt) has its jobs checked.
			var policy = node as PolicyNode;
			if (policy != null && !ReferenceEquals(policy, checkedPolicy))
			{
				PolicyRegistrationHelper.UpdatePolicyJobStatusAsync(policy, false, null);
			}
			// It is reset even for groups, so going from a policy to a group and back to the same
			// policy checks its jobs again.
			checkedPolicy = policy;
			ShowSelection();
		}

		/// <summary>
		/// A group lists its policies, a policy lists itself; a group with none shows the panel.
		/// </summary>
		private void ShowSelection()
		{
			object selected = tree.SelectedNode == null ? null : tree.SelectedNode.Tag;
			var group = selected as PolicyGroupNode;
			var policy = selected as PolicyNode;
			policyList.BeginUpdate();
			policyList.Items.Clear();
			if (group != null)
			{
				foreach (PolicyNode item in group.Policies)
				{
					policyList.Items.Add(CreateItem(item));
				}
			}
			else if (policy != null)
			{
				policyList.Items.Add(CreateItem(policy));
			}
			policyList.EndUpdate();
			// For example, an empty restore group gives empty true and logShipping false, so only
			// noPoliciesBox is visible.
			bool empty = group != null && group.Policies.Count == 0;
			// A log shipping policy replaces the list with the log-shipping view, while statusView
			// stays visible above it.
			bool logShipping = policy != null && policy.PolicyModel is LogShippingWizardModel;
			noPoliciesBox.Visible = empty;
			logShippingView.Visible = logShipping;
			policyList.Visible = !empty && !logShipping;
			// With nothing selected, only the empty list stays visible; statusView is hidden.
			statusView.Visible = (group != null || policy != null) && !empty;
			if (logShipping)
			{
				logShippingView.UpdateControls();
			}
			if (statusView.Visible && model != null)
			{
				statusView.UpdateControls();
			}
		}

		private static ListViewItem CreateItem(PolicyNode policy)
		{
			string status;
			// A load failure takes priority over any events, so a policy that failed to load shows
			// "Failed to load" even if it has events.
			if (policy.LoadFailed)
			{
				status = "Failed to load";
			}
			else if (!policy.HasEvent())
			{
				status = "No operations yet";
			}
			else
			{
				status = policy.GetMostSeriousStatus().ToString();
			}
			var item = new ListViewItem(new[] { policy.Name, policy.IsEnabled() ? "Yes" : "No", status });
			// The PolicyNode is kept on the row so code handling the list can get back to the
			// policy.
			item.Tag = policy;
			return item;
		}
	}
}
