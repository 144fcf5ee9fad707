/*
 * Lets the user pick a log shipping policy's primary SQL Server instance and database, and writes
 * that choice into the shared wizard model. When the page loads, it fills the instance list from
 * the registration model and the model's current connection, lists that instance's databases, and
 * restores the saved database. Choosing an instance relists its databases. Choosing a database
 * builds a new connection token and records the server version. Validation requires a database,
 * and a non-silent pass also records whether the primary host uses FIPS mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The log shipping policy wizard's primary database: a registered SQL Server instance and the
	/// database whose log backups it ships. A policy opened for edit keeps its primary.
	/// </summary>
	internal class LogShippingPrimaryDatabasePage : WizardPage
	{
		private readonly LogShippingWizardModel wizardModel;
		private readonly ComboBox instance;
		private readonly ComboBox database;
		/// <summary>
		/// True only inside PageLoaded, so the selection events raised while the lists are filled
		/// neither replace the model's connection nor read an instance from the server.
		/// </summary>
		private bool loading;

		public LogShippingPrimaryDatabasePage(LogShippingWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Primary Database";
			Instructions = "Choose the SQL Server instance and the database whose transaction logs are shipped.";
			instance = new ComboBox { Name = "primaryInstance", Location = new Point(110, 12), Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, Sorted = true };
			database = new ComboBox { Name = "primaryDatabase", Location = new Point(110, 42), Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, Sorted = true };
			Controls.AddRange(new Control[]
			{
				new Label { Text = "SQL Server:", Location = new Point(6, 15), Width = 100 }, instance,
				new Label { Text = "Database:", Location = new Point(6, 45), Width = 100 }, database
			});
			instance.SelectedIndexChanged += delegate { ShowDatabases(); };
			database.SelectedIndexChanged += Database_SelectedIndexChanged;
			PageLoaded += PrimaryDatabasePage_PageLoaded;
			PageValidating += PrimaryDatabasePage_PageValidating;
		}

		private void PrimaryDatabasePage_PageLoaded(object sender, EventArgs e)
		{
			loading = true;
			SqlServerConnectionToken connection = wizardModel.Connection;
			ShowInstances(instance, connection);
			ShowDatabases();
			// Set after ShowDatabases because that method clears and refills the database list,
			// which would drop any earlier selection.
			database.SelectedItem = connection == null ? null : connection.DatabaseName;
			// A policy opened for edit keeps its primary, so both lists are filled to show it but
			// stay read-only.
			instance.Enabled = !wizardModel.OpenedForEdit;
			database.Enabled = !wizardModel.OpenedForEdit;
			loading = false;
		}

		/// <summary>
		/// Lists the registered instances (and the connection's, should it be unregistered) and
		/// selects the connection's.
		/// </summary>
		internal static void ShowInstances(ComboBox instance, SqlServerConnectionToken connection)
		{
			foreach (InstanceNode node in ApplicationModel.Instance.RegistrationModel.GetAllInstances())
			{
				instance.Items.Add(node.SqlServerName);
			}
			// Keeps a saved but unregistered instance selectable, so the SelectedItem assignment
			// below finds a match.
			if (connection != null && !instance.Items.Contains(connection.InstanceName))
			{
				instance.Items.Add(connection.InstanceName);
			}
			instance.SelectedItem = connection == null ? null : connection.InstanceName;
		}

		/// <summary>
		/// Lists the chosen instance's databases; an instance not read yet is read first.
		/// </summary>
		private void ShowDatabases()
		{
			database.Items.Clear();
			InstanceNode node = instance.SelectedItem == null ? null : model.RegistrationModel.GetInstanceByName((string)instance.SelectedItem);
			if (node == null)
			{
				return;
			}
			// An instance with no databases listed is read from the server first, but not during
			// loading.
			if (node.Databases.Count == 0 && !loading)
			{
				Cursor = Cursors.WaitCursor;
				RegistrationHelper.RefreshInstanceNode(node, false);
				Cursor = Cursors.Default;
			}
			foreach (DatabaseNode databaseNode in node.Databases)
			{
				database.Items.Add(databaseNode.DatabaseName);
			}
			// Raised even when the list ends up empty, so the wizard sees that the previous
			// database choice is gone.
			OnPageChanged();
		}

		private void Database_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (loading || database.SelectedItem == null)
			{
				return;
			}
			// The node is looked up again from the instance list so that its auth token and
			// version match the chosen instance.
			InstanceNode node = model.RegistrationModel.GetInstanceByName((string)instance.SelectedItem);
			wizardModel.Connection = new SqlServerConnectionToken(new SqlServerDatabaseToken(node.SqlServerName, (string)database.SelectedItem), node.AuthToken);
			wizardModel.PrimarySqlServerVersion = node.Version;
			OnPageChanged();
		}

		/// <summary>
		/// The primary is needed. Before the page is left, the primary's Backup Agent tells whether
		/// it runs in FIPS mode.
		/// </summary>
		private void PrimaryDatabasePage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			if (wizardModel.Connection == null || database.SelectedItem == null)
			{
				// Points the message at the instance list when no instance is chosen, and
				// otherwise at the database list.
				e.CriticalMessages.Add(new ValidationMessage("Choose the primary SQL Server and database.", instance.SelectedItem == null ? instance : database));
				return;
			}
			// Silent validation skips the agent query. ProcessFips returns results keyed by host,
			// and the single host passed is read back here.
			if (!e.Silent)
			{
				string host = wizardModel.Connection.Hostname;
				wizardModel.PrimaryIsFipsEnabled = ProcessFips(new[] { host }, new List<ValidationMessage>())[host];
			}
		}
	}
}
