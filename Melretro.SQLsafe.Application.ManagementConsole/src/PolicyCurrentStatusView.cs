/*
 * Shows the current status of the selected policy or policy group: a status icon, a message, a
 * resync link and, for a single loaded policy, a row of settings links and a row of task links.
 * UpdateControls reads the model's selected registration node, gets the icon and message from
 * GetStatusState, and rebuilds the LinkLabel texts with link ranges whose LinkData names the
 * action. The click handlers read that LinkData, and the node stored in linkOperations.Tag, to
 * pick the dialog or command to open. UpdateControls runs on load when a model is set and from the
 * items-refreshed handler, and it moves itself onto the UI thread.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	[ToolboxItem(true)]
	internal class PolicyCurrentStatusView : BaseControl
	{
		/// <summary>
		/// Used when a node has no event yet, and as a case label in GetStatusState that picks the
		/// "Waiting for first ..." messages.
		/// </summary>
		private const OperationStatusCode NoEventStatus = (OperationStatusCode)(-1);

		private IContainer components;
		private Label lblMessage;
		private StatusIndicatorBox statusIndicator;
		private GroupHeaderPanel groupHeaderPanel1;
		private LinkLabel linkSettings;
		private LinkLabel resync;
		private Panel panelPolicyInfo;
		private LinkLabel linkOperations;
		private Label policyTaskLabel;

		public PolicyCurrentStatusView()
		{
			InitializeComponent();
		}

		private void PolicyCurrentStatusView_Load(object sender, EventArgs e)
		{
			// Without a model there is no selected node to read, so the designer placeholder texts
			// stay as they are.
			if (model == null)
			{
				return;
			}

			UpdateControls();
		}

		private void PolicyStatusModel_PolicyItemsRefreshed(object sender, EventArgs e)
		{
			UpdateControls();
		}

		private void linkViewSummary_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// This local hides the inherited model field; it holds whichever policy model the
			// helper reports as selected.
			IPolicyModel model = PolicyModelHelper.GetSelectedPolicyModel();
			if (model == null)
			{
				return;
			}
			
			using (var dialog = new PolicySummaryDialog(model))
			{
				dialog.ShowDialog(this);
			}
		}

		#region Infrastructure

		/// <summary>
		/// Rebuilds every status control from the currently selected node. The checks run in order:
		/// disabled, then empty group, then event status. A selection that is not an IPolicyNode
		/// returns early and leaves the previous display in place.
		/// </summary>
		public void UpdateControls()
		{
			// Invoke blocks until the UI thread has run the same method. The return stops the body
			// from running a second time on the calling thread.
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(UpdateControls));
				return;
			}

			IPolicyNode policyNode = model.SelectedRegistrationNode as IPolicyNode;
			if (policyNode == null)
			{
				return;
			}

			if (policyNode.IsEnabled() == false)
			{
				statusIndicator.StatusType = StatusIndicatorType.Disabled;
				lblMessage.Text = (policyNode is PolicyGroupNode) ? "All policies are disabled" : "Policy is disabled";
				resync.Visible = false;
			}
			else if (policyNode is PolicyGroupNode && ((PolicyGroupNode)policyNode).Policies.Count == 0)
			{
				statusIndicator.StatusType = StatusIndicatorType.Info;
				lblMessage.Text = "No policies exist";
			}
			else
			{
				// A node with no events gets the sentinel, so GetStatusState shows a waiting
				// message instead of reading a status that does not exist.
				OperationStatusCode status = policyNode.HasEvent() ? policyNode.GetMostSeriousStatus() : NoEventStatus;
				StatusIndicatorType statusType;
				string message;
				GetStatusState(policyNode, status, out statusType, out message);
				
				statusIndicator.StatusType = statusType;
				lblMessage.Text = message;

				// Only a single PolicyNode carries a model with a sync state, so a group node
				// never shows the resync link here.
				IPolicyModel policyModel = (policyNode is PolicyNode) ? ((PolicyNode)policyNode).PolicyModel : null;

				if (policyModel != null && policyModel.SyncState == PolicySyncState.NeedsUpdate)
				{
					SetOutOfSyncMessage(policyNode);
					resync.Visible = true;
					// This relies on the numeric order of StatusIndicatorType. A value below
					// Warning, such as OK, is raised to Warning. Any other value is kept.
					if (statusIndicator.StatusType < StatusIndicatorType.Warning)
					{
						statusIndicator.StatusType = StatusIndicatorType.Warning;
					}
				}
				else
				{
					resync.Visible = false;
				}
			}

			if (policyNode is PolicyNode && ((PolicyNode)policyNode).PolicyModel != null)
			{
				// The link ranges are character offsets into the text below. "View Policy
				// Settings" is 20 characters, and each "  |  " separator adds 5, so Edit starts at
				// 25 and its 11 characters end at 36. Disable or Enable then starts at 41, with a
				// length of 14 or 13.
				linkSettings.Links.Clear();
				if (policyNode.IsEnabled())
				{
					linkSettings.Text = @"View Policy Settings  |  Edit Policy  |  Disable Policy";
					linkSettings.Links.Add(0, 20, "view");
					linkSettings.Links.Add(25, 11, "edit");
					linkSettings.Links.Add(41, 14, "disable");
				}
				else
				{
					linkSettings.Text = @"View Policy Settings  |  Edit Policy  |  Enable Policy";
					linkSettings.Links.Add(0, 20, "view");
					linkSettings.Links.Add(25, 11, "edit");
					linkSettings.Links.Add(41, 13, "enable");
				}

				// Inside this block the node is always a PolicyNode, so this reduces to disabling
				// the settings links when loading the policy failed.
				linkSettings.Enabled = !(policyNode is PolicyNode) || !((PolicyNode)policyNode).LoadFailed;


				linkOperations.Links.Clear();

				switch (policyNode.PolicyType)
				{
					case PolicyType.Backup:
						// Each enabled operation appends its 18-character label plus the
						// 5-character separator, so each link starts at Length - 23. For example,
						// with Full and Diff enabled the links start at 0 and 23.
						PolicyWizardModel backupPolicy = (PolicyWizardModel) ((PolicyNode) policyNode).PolicyModel;

						var operations = new System.Text.StringBuilder();
						if (backupPolicy.FullBackupOperation.Enabled)
						{
							operations.Append(@"Start Full Backups  |  ");
							linkOperations.Links.Add(operations.Length - 23, 18, BackupType.Full);
						}
						if (backupPolicy.DiffBackupOperation.Enabled)
						{
							operations.Append(@"Start Diff Backups  |  ");
							linkOperations.Links.Add(operations.Length - 23, 18, BackupType.Diff);
						}
						if (backupPolicy.LogBackupOperation.Enabled)
						{
							operations.Append(@"Start Log Backups");
							linkOperations.Links.Add(operations.Length - 17, 17, BackupType.Log);
						}

						// A trailing space means the last entry written was a separator, because
						// "Start Log Backups" ends in 's'. Cutting 5 characters removes it; for
						// example, Full and Diff only gives 46 characters, trimmed to 41. With no
						// operation enabled the text stays empty.
						if (operations.Length > 0 && operations[operations.Length - 1] == ' ')
						{
							operations.Length = operations.Length - 5;
						}
						linkOperations.Text = operations.ToString();

						policyTaskLabel.Text = @"Backup Tasks";
						break;

					case PolicyType.LogShipping:
						policyTaskLabel.Text = @"Log Shipping Tasks";
						linkOperations.Text = @"Start Log Backup  |  Start Log Restores";
						// "Start Log Backup  |  " is 21 characters, so the second link starts at
						// 21. Its LinkData is cast back to PolicyOperationType in
						// linkOperations_LinkClicked.
						linkOperations.Links.Add(0, 16, PolicyOperationType.ShippingPrimary);
						linkOperations.Links.Add(21, 18, PolicyOperationType.ShippingSecondary);
						break;
					
					case PolicyType.Restore:
						policyTaskLabel.Text = @"Restore Task";
						linkOperations.Text = @"Start Full Restore";
						// No LinkData is set because the restore branch of the click handler never
						// reads it.
						linkOperations.Links.Add(0, linkOperations.Text.Length);
						break;
				}
				linkOperations.Enabled = policyNode.IsEnabled();
				// The node is kept in Tag so the click handler can choose a dialog by policy type
				// without reading the model again.
				linkOperations.Tag = policyNode;

				panelPolicyInfo.Visible = true;
			}
			else
			{
				panelPolicyInfo.Visible = false;
			}

			// Group nodes and nodes without a model hide both the resync link and the settings
			// links.
			bool showPolicyInfo = policyNode is PolicyNode && ((PolicyNode)policyNode).PolicyModel != null;
			if (!showPolicyInfo)
			{
				resync.Visible = false;
			}
			linkSettings.Visible = showPolicyInfo;
		}

		/// <summary>
		/// Maps a status code to an indicator and message. Group nodes use their own wording, and
		/// any code not listed there, including the sentinel, falls through to OK. Single policies
		/// get wording by policy type, and an unknown type throws.
		/// </summary>
		private void GetStatusState(IPolicyNode policyNode, OperationStatusCode code, out StatusIndicatorType statusType, out string message)
		{
			statusType = StatusIndicatorType.OK;
			message = string.Empty;
			if (policyNode is PolicyGroupNode)
			{
				switch (code)
				{
					case OperationStatusCode.Error:
					case OperationStatusCode.ConnectionFailed:
						statusType = StatusIndicatorType.Error;
						message = "Some policies have errors";
						return;

					case OperationStatusCode.Warning:
					case OperationStatusCode.DelayedRestore:
					case OperationStatusCode.ValidationFailed:
					case OperationStatusCode.RestoreSizeExceeded:
						statusType = StatusIndicatorType.Warning;
						message = "Some policies have warnings";
						return;

					default:
						statusType = StatusIndicatorType.OK;
						message = "All policies are OK";
						return;
				}
			}

			switch (policyNode.PolicyType)
			{
				case PolicyType.Backup:
					switch (code)
					{
						case NoEventStatus:
							statusType = StatusIndicatorType.Info;
							message = "Waiting for first backup to start";
							break;

						case OperationStatusCode.Error:
						case OperationStatusCode.ConnectionFailed:
							statusType = StatusIndicatorType.Error;
							message = "Some backups have errors";
							break;

						case OperationStatusCode.Warning:
						case OperationStatusCode.DelayedRestore:
						case OperationStatusCode.ValidationFailed:
						case OperationStatusCode.RestoreSizeExceeded:
							statusType = StatusIndicatorType.Warning;
							message = "Some backups have warnings";
							break;

						default:
							statusType = StatusIndicatorType.OK;
							message = "All backups are OK";
							break;
					}
					break;
				case PolicyType.LogShipping:
					switch (code)
					{
						case NoEventStatus:
							statusType = StatusIndicatorType.Info;
							message = "Waiting for first log backup to ship";
							break;

						case OperationStatusCode.Error:
						case OperationStatusCode.ConnectionFailed:
							statusType = StatusIndicatorType.Error;
							message = "Some backups or restores have errors";
							break;

						case OperationStatusCode.Warning:
						case OperationStatusCode.DelayedRestore:
						case OperationStatusCode.ValidationFailed:
						case OperationStatusCode.RestoreSizeExceeded:
							statusType = StatusIndicatorType.Warning;
							message = "Some backups are restores have warnings";
							break;

						default:
							statusType = StatusIndicatorType.OK;
							message = "All transaction logs are OK";
							break;
					}
					break;
				case PolicyType.Restore:
					switch (code)
					{
						case NoEventStatus:
							statusType = StatusIndicatorType.Info;
							message = "Waiting for first restore to start";
							break;

						case OperationStatusCode.Error:
						case OperationStatusCode.ConnectionFailed:
							statusType = StatusIndicatorType.Error;
							message = "Some restores have errors";
							break;

						case OperationStatusCode.Warning:
						case OperationStatusCode.DelayedRestore:
						case OperationStatusCode.ValidationFailed:
						case OperationStatusCode.RestoreSizeExceeded:
							statusType = StatusIndicatorType.Warning;
							message = "Some restores have warnings";
							break;

						default:
							statusType = StatusIndicatorType.OK;
							message = "All restores are OK";
							break;
					}
					break;
				default:
					throw new System.InvalidOperationException("Invalid PolicyType");
			}

			// An OK result on a policy whose jobs need updating keeps its text and gains a suffix,
			// for example "All backups are OK, but jobs are out of date". The raise to Warning
			// happens in UpdateControls, not here.
			if (statusType == StatusIndicatorType.OK && ((PolicyNode)policyNode).PolicyModel != null && ((PolicyNode)policyNode).PolicyModel.SyncState == PolicySyncState.NeedsUpdate)
			{
				if (code == NoEventStatus)
				{
					message += " and jobs are out of date";
				}
				else
				{
					message += ", but jobs are out of date";
				}
			}
		}

		private void SetOutOfSyncMessage(IPolicyNode node)
		{
			if (node is PolicyGroupNode)
			{
				resync.Text = @"Some policy jobs are out of date. Click here to update them.";
			}
			else
			{
				resync.Text = @"Some jobs for this policy are out of date. Click here to update them.";
			}
		}

		private void resync_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// The action runs through the main form's dispatch command for resyncing jobs, not
			// through code in this control.
			var command = DispatchController.GetCommand(MainForm.Dispid_ResyncJobs);
			command.Execute();
		}


		private void linkOperations_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Tag is set in UpdateControls; before that it is null and the click is ignored.
			var currentPolicy = linkOperations.Tag as PolicyNode;
			if (currentPolicy == null)
			{
				return;
			}

			switch (currentPolicy.PolicyType)
			{
				case PolicyType.Backup:
					// The cast matches the BackupType values stored as LinkData when the backup
					// links were built.
					ApplicationMenuController.ShowBackupPolicyRunJobsDialog(this, (BackupType)e.Link.LinkData);
					return;
				case PolicyType.LogShipping:
					ApplicationMenuController.ShowLogShipPolicyRunJobsDialog(this, (PolicyOperationType)e.Link.LinkData);
					return;
				case PolicyType.Restore:
					ApplicationMenuController.ShowRestorePolicyRunJobsDialog(this);
					return;
			}
		}

		private void linkSettings_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			IPolicyModel model = PolicyModelHelper.GetSelectedPolicyModel();
			if (model == null)
			{
				return;
			}


			// The strings match the LinkData set in UpdateControls. Enable and disable open the
			// same dialog.
			string data = e.Link.LinkData as string;
			switch (data)
			{
				case "view":
					using (var dialog = new PolicySummaryDialog(model))
					{
						dialog.ShowDialog(this);
					}
					return;

				case "edit":
					ApplicationMenuController.ShowPolicyEditor(this);
					return;

				case "enable":
				case "disable":
					ApplicationMenuController.ShowPolicyDisableDialog(this);
					return;
			}
		}

		#endregion

		/// <summary>
		/// Disposes the designer component container, if one exists, before the base control's
		/// cleanup.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Creates and lays out the child controls, attaches the Load and LinkClicked handlers, and
		/// sets placeholder texts that UpdateControls replaces.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblMessage = new System.Windows.Forms.Label();
			this.statusIndicator = new StatusIndicatorBox();
			this.groupHeaderPanel1 = new GroupHeaderPanel();
			this.linkSettings = new System.Windows.Forms.LinkLabel();
			this.resync = new System.Windows.Forms.LinkLabel();
			this.panelPolicyInfo = new System.Windows.Forms.Panel();
			this.policyTaskLabel = new System.Windows.Forms.Label();
			this.linkOperations = new System.Windows.Forms.LinkLabel();
			this.panelPolicyInfo.SuspendLayout();
			this.SuspendLayout();
			// 
			// lblMessage
			// 
			this.lblMessage.AutoSize = true;
			this.lblMessage.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.lblMessage.Location = new System.Drawing.Point(57, 29);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(187, 16);
			this.lblMessage.TabIndex = 38;
			this.lblMessage.Text = "<overall status message>";
			// 
			// statusIndicator
			// 
			this.statusIndicator.Location = new System.Drawing.Point(5, 25);
			this.statusIndicator.Name = "statusIndicator";
			this.statusIndicator.Size = new System.Drawing.Size(49, 48);
			this.statusIndicator.StatusType = StatusIndicatorType.OK;
			this.statusIndicator.TabIndex = 37;
			// 
			// groupHeaderPanel1
			// 
			this.groupHeaderPanel1.BackColor = System.Drawing.SystemColors.Control;
			this.groupHeaderPanel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupHeaderPanel1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.groupHeaderPanel1.HardLeftAlign = false;
			this.groupHeaderPanel1.Location = new System.Drawing.Point(0, 0);
			this.groupHeaderPanel1.Name = "groupHeaderPanel1";
			this.groupHeaderPanel1.Size = new System.Drawing.Size(383, 20);
			this.groupHeaderPanel1.TabIndex = 47;
			this.groupHeaderPanel1.Text = "Current Status";
			// 
			// linkSettings
			// 
			this.linkSettings.ActiveLinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(163)))), ((int)(((byte)(255)))));
			this.linkSettings.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.linkSettings.ForeColor = System.Drawing.Color.DarkGray;
			this.linkSettings.LinkArea = new System.Windows.Forms.LinkArea(0, 4);
			this.linkSettings.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
			this.linkSettings.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(102)))), ((int)(((byte)(204)))));
			this.linkSettings.Location = new System.Drawing.Point(58, 50);
			this.linkSettings.Name = "linkSettings";
			this.linkSettings.Size = new System.Drawing.Size(310, 13);
			this.linkSettings.TabIndex = 76;
			this.linkSettings.TabStop = true;
			this.linkSettings.Text = "View  |  Edit  |  Disable";
			this.linkSettings.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.linkSettings.UseCompatibleTextRendering = true;
			this.linkSettings.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkSettings_LinkClicked);
			// 
			// resync
			// 
			this.resync.AutoSize = true;
			this.resync.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.resync.ForeColor = System.Drawing.Color.Red;
			this.resync.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
			this.resync.LinkColor = System.Drawing.Color.Red;
			this.resync.Location = new System.Drawing.Point(57, 67);
			this.resync.Name = "resync";
			this.resync.Size = new System.Drawing.Size(285, 13);
			this.resync.TabIndex = 79;
			this.resync.TabStop = true;
			this.resync.Text = "Some jobs are out of date.  Click here to update them.";
			this.resync.Visible = false;
			this.resync.VisitedLinkColor = System.Drawing.Color.Red;
			this.resync.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.resync_LinkClicked);
			// 
			// panelPolicyInfo
			// 
			this.panelPolicyInfo.Controls.Add(this.policyTaskLabel);
			this.panelPolicyInfo.Controls.Add(this.linkOperations);
			this.panelPolicyInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelPolicyInfo.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.panelPolicyInfo.Location = new System.Drawing.Point(0, 102);
			this.panelPolicyInfo.Name = "panelPolicyInfo";
			this.panelPolicyInfo.Size = new System.Drawing.Size(383, 43);
			this.panelPolicyInfo.TabIndex = 80;
			// 
			// policyTaskLabel
			// 
			this.policyTaskLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.policyTaskLabel.AutoSize = true;
			this.policyTaskLabel.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.policyTaskLabel.ForeColor = System.Drawing.SystemColors.WindowText;
			this.policyTaskLabel.Location = new System.Drawing.Point(1, 6);
			this.policyTaskLabel.Name = "policyTaskLabel";
			this.policyTaskLabel.Size = new System.Drawing.Size(85, 17);
			this.policyTaskLabel.TabIndex = 80;
			this.policyTaskLabel.Text = "Backup Tasks";
			// 
			// linkOperations
			// 
			this.linkOperations.ActiveLinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(163)))), ((int)(((byte)(255)))));
			this.linkOperations.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.linkOperations.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.linkOperations.ForeColor = System.Drawing.Color.DarkGray;
			this.linkOperations.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
			this.linkOperations.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(102)))), ((int)(((byte)(204)))));
			this.linkOperations.Location = new System.Drawing.Point(2, 28);
			this.linkOperations.Name = "linkOperations";
			this.linkOperations.Size = new System.Drawing.Size(324, 13);
			this.linkOperations.TabIndex = 77;
			this.linkOperations.TabStop = true;
			this.linkOperations.Text = "Start Full Job  |  Start Log Job";
			this.linkOperations.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.linkOperations.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkOperations_LinkClicked);
			// 
			// PolicyCurrentStatusView
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.resync);
			this.Controls.Add(this.statusIndicator);
			this.Controls.Add(this.linkSettings);
			this.Controls.Add(this.groupHeaderPanel1);
			this.Controls.Add(this.lblMessage);
			this.Controls.Add(this.panelPolicyInfo);
			this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Margin = new System.Windows.Forms.Padding(0);
			this.Name = "PolicyCurrentStatusView";
			this.Size = new System.Drawing.Size(383, 145);
			this.Load += new System.EventHandler(this.PolicyCurrentStatusView_Load);
			this.panelPolicyInfo.ResumeLayout(false);
			this.panelPolicyInfo.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
