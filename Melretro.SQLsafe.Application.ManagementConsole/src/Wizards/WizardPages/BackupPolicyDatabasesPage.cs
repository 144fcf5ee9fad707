/*
 * Lets the user pick the registered SQL Server instances a backup policy includes and, for the
 * instance selected, a backup mode and, for a list, its databases. When the page first loads it
 * fills the instance list from the registration model and from the instances the policy model
 * already holds. After that, each check or mode change is written straight into the
 * PolicyWizardModel, marks the policy changed and raises OnPageChanged so the wizard rechecks its
 * buttons. The loading flag mutes the handlers while the code fills the lists itself. Validation
 * needs an instance, and a database for each list, and a full validation also records each host's
 * FIPS state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The backup policy wizard's instances and databases: the registered instances the policy
	/// backs up and, for the one selected, which of its databases (all, all user, all system or
	/// the ones checked).
	/// </summary>
	internal class BackupPolicyDatabasesPage : WizardPage
	{
		/// <summary>
		/// The order matches the mode combo's item texts, so a combo index maps to a mode as
		/// Modes[index], and a mode maps back to an index with Array.IndexOf.
		/// </summary>
		private static readonly DatabaseBackupMode[] Modes =
		{
			DatabaseBackupMode.AllDatabases, DatabaseBackupMode.AllUserDatabases, DatabaseBackupMode.AllSystemDatabases, DatabaseBackupMode.SelectedDatabases
		};

		private readonly PolicyWizardModel wizardModel;
		private readonly CheckedListBox instances;
		private readonly ComboBox mode;
		private readonly CheckedListBox databases;
		/// <summary>
		/// True while the code fills the lists or sets the combo, so that the ItemCheck and
		/// SelectedIndexChanged handlers do not take those fills as user edits.
		/// </summary>
		private bool loading;

		public BackupPolicyDatabasesPage(PolicyWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Instances and Databases";
			Instructions = "Check the SQL Server instances the policy backs up; for the instance selected, choose its databases.";
			// Sorted, so positions differ from the order of adding; items are always read back by
			// their name string, never matched to the model by index.
			instances = new CheckedListBox { Name = "instances", Location = new Point(6, 24), Size = new Size(250, 300), CheckOnClick = true, Sorted = true };
			mode = new ComboBox { Name = "mode", Location = new Point(270, 24), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
			mode.Items.AddRange(new object[] { "All databases", "All user databases", "All system databases", "The databases checked below" });
			databases = new CheckedListBox { Name = "databases", Location = new Point(270, 54), Size = new Size(250, 270), CheckOnClick = true };
			Controls.AddRange(new Control[]
			{
				new Label { Text = "Instances:", Location = new Point(6, 4), Width = 200 }, instances,
				new Label { Text = "Back up:", Location = new Point(270, 4), Width = 200 }, mode, databases
			});
			instances.ItemCheck += Instances_ItemCheck;
			instances.SelectedIndexChanged += delegate { ShowInstance(); };
			mode.SelectedIndexChanged += Mode_SelectedIndexChanged;
			databases.ItemCheck += Databases_ItemCheck;
			// WizardDialog raises PageLoaded only the first time a page is shown, so the instance
			// list is filled once and not duplicated on returning to the page.
			PageLoaded += DatabasesPage_PageLoaded;
			PageValidating += DatabasesPage_PageValidating;
		}

		private void DatabasesPage_PageLoaded(object sender, EventArgs e)
		{
			loading = true;
			foreach (InstanceNode node in model.RegistrationModel.GetAllInstances())
			{
				// Each registered instance is listed, checked when the policy model already holds
				// an entry under that name.
				instances.Items.Add(node.SqlServerName, wizardModel.GetInstance(node.SqlServerName) != null);
			}
			foreach (PolicyInstanceInfo info in wizardModel.Instances)
			{
				// Instances the policy names but the registration lacks are added checked, so
				// every instance already in the policy appears in the list.
				if (!instances.Items.Contains(info.SqlServerName))
				{
					instances.Items.Add(info.SqlServerName, true);
				}
			}
			loading = false;
			if (instances.Items.Count > 0)
			{
				instances.SelectedIndex = 0;
			}
			// When the list is empty no selection change fires, so this call is what disables the
			// mode combo and the database list.
			ShowInstance();
		}

		private PolicyInstanceInfo SelectedInstance
		{
			// Null when nothing is selected or when the selected name has no entry in the policy
			// model, which leaves the mode combo disabled.
			get { return instances.SelectedItem == null ? null : wizardModel.GetInstance((string)instances.SelectedItem); }
		}

		private void Instances_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			if (loading)
			{
				return;
			}
			var name = (string)instances.Items[e.Index];
			if (e.NewValue == CheckState.Checked)
			{
				// The instance's databases come from its registration; an instance not refreshed
				// yet is refreshed first.
				InstanceNode node = model.RegistrationModel.GetInstanceByName(name);
				// A node that is null (an instance not registered) is skipped, and the membership
				// is updated without any refresh.
				if (node != null && node.Databases.Count == 0)
				{
					Cursor = Cursors.WaitCursor;
					RegistrationHelper.RefreshInstanceNode(node, false);
					Cursor = Cursors.Default;
				}
				wizardModel.UpdateInstanceMembership(new List<string> { name }, PolicyMembershipType.Include);
			}
			else
			{
				wizardModel.UpdateInstanceMembership(new List<string> { name }, PolicyMembershipType.Exclude);
			}
			wizardModel.SetPolicyChanged();
			// ItemCheck fires before the list applies the new check state, so ShowInstance is
			// deferred with BeginInvoke until the handler returns. Selecting the item keeps the
			// shown databases in step with the instance just checked or unchecked.
			instances.SelectedIndex = e.Index;
			BeginInvoke(new MethodInvoker(ShowInstance));
			// WizardDialog answers with UpdateButtons, which on the last page reruns the silent
			// validation that enables Finish.
			OnPageChanged();
		}

		/// <summary>
		/// Shows the selected instance's backup mode and, for a list of databases, its databases.
		/// </summary>
		private void ShowInstance()
		{
			PolicyInstanceInfo info = SelectedInstance;
			loading = true;
			databases.Items.Clear();
			mode.Enabled = info != null;
			databases.Enabled = info != null && info.BackupMode == DatabaseBackupMode.SelectedDatabases;
			if (info != null)
			{
				// A mode missing from Modes gives IndexOf -1, which Math.Max turns into 0 ("All
				// databases"). Because loading is set, Mode_SelectedIndexChanged leaves the
				// model's own mode untouched.
				mode.SelectedIndex = Math.Max(0, Array.IndexOf(Modes, info.BackupMode));
				if (info.BackupMode == DatabaseBackupMode.SelectedDatabases)
				{
					// Registered databases are added to the policy first, so the list shows them
					// next to the ones already named.
					AddRegisteredDatabases(info);
					foreach (PolicyDatabaseInfo database in info.Databases)
					{
						databases.Items.Add(database.Name, database.PolicyMembership == PolicyMembershipType.Include);
					}
				}
			}
			loading = false;
		}

		/// <summary>
		/// A list of databases offers the registered databases the policy does not name yet.
		/// </summary>
		private void AddRegisteredDatabases(PolicyInstanceInfo info)
		{
			InstanceNode node = info.GetRegisteredInstanceNode();
			if (node == null)
			{
				return;
			}
			var names = new List<string>();
			foreach (DatabaseNode database in node.Databases)
			{
				if (!info.GetDatabaseNames(PolicyMembershipType.Include).Contains(database.DatabaseName)
					&& !info.GetDatabaseNames(PolicyMembershipType.Exclude).Contains(database.DatabaseName))
				{
					names.Add(database.DatabaseName);
				}
			}
			// Databases the policy names neither way are added as Exclude, so they show unchecked
			// until the user checks them.
			info.UpdateDatabases(names, PolicyMembershipType.Exclude);
		}

		private void Mode_SelectedIndexChanged(object sender, EventArgs e)
		{
			PolicyInstanceInfo info = SelectedInstance;
			// Returns for fills and for an index that maps to the mode already held. For example,
			// with AllUserDatabases held and index 3 picked, Modes[3] is SelectedDatabases, so the
			// model changes.
			if (loading || info == null || info.BackupMode == Modes[mode.SelectedIndex])
			{
				return;
			}
			info.BackupMode = Modes[mode.SelectedIndex];
			wizardModel.SetPolicyChanged();
			// Redrawn so that switching to SelectedDatabases enables and fills the database list,
			// and switching away clears it.
			ShowInstance();
			OnPageChanged();
		}

		private void Databases_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			PolicyInstanceInfo info = SelectedInstance;
			if (loading || info == null)
			{
				return;
			}
			// The new state comes from e.NewValue, because the list has not applied the check yet
			// when ItemCheck fires.
			info.UpdateDatabases(new List<string> { (string)databases.Items[e.Index] },
				e.NewValue == CheckState.Checked ? PolicyMembershipType.Include : PolicyMembershipType.Exclude);
			wizardModel.SetPolicyChanged();
			OnPageChanged();
		}

		/// <summary>
		/// The policy needs an instance, and an instance backing up a list needs a database in it.
		/// Before the page is left, each host's Backup Agent tells whether it runs in FIPS mode.
		/// </summary>
		private void DatabasesPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			if (wizardModel.Instances.Count == 0)
			{
				// Each message carries the control WizardDialog focuses after showing it.
				// Returning at the first problem means one message at most.
				e.CriticalMessages.Add(new ValidationMessage("Check at least one SQL Server instance.", instances));
				return;
			}
			foreach (PolicyInstanceInfo info in wizardModel.Instances)
			{
				if (info.BackupMode == DatabaseBackupMode.SelectedDatabases && info.GetDatabaseNames(PolicyMembershipType.Include).Count == 0)
				{
					// The message names the instance, yet it focuses the database list even when
					// another instance is selected there.
					e.CriticalMessages.Add(new ValidationMessage(string.Format("Check at least one database of {0}.", info.SqlServerName), databases));
					return;
				}
			}
			if (!e.Silent)
			{
				// Only full validations (Next and Finish) ask the hosts about FIPS. The silent one
				// run for Finish's state skips it. The states are reset before each host's result
				// is stored.
				wizardModel.ResetFipsStates();
				foreach (KeyValuePair<string, bool> host in ProcessFips(wizardModel.HostNames, new List<ValidationMessage>()))
				{
					wizardModel.SetHostFipsState(host.Key, host.Value);
				}
			}
		}
	}
}
