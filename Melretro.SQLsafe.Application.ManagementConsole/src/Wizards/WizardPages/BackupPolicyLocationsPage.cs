/*
 * Stacks one disk-location control per backup type (full, differential, log), each under a header,
 * in a scrolling top-down panel. On every entry to the page it hides the header and control of
 * each operation the policy model has disabled. This way a change made on another page shows up
 * here. Validation is passed on to the location controls.
 */
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The backup policy wizard's locations: for each backup operation the policy runs, the disk
	/// location of its archives (DatabasePolicyLocationDiskControl), which validates itself.
	/// </summary>
	internal class BackupPolicyLocationsPage : WizardPage
	{
		/// <summary>
		/// Parallel arrays: index i pairs a backup type with its header text and control name. For
		/// example, index 1 gives DatabaseDifferential, "Differential" and "locationDifferential".
		/// </summary>
		private static readonly BackupType[] BackupTypes = { BackupType.Database, BackupType.DatabaseDifferential, BackupType.TransactionLog };
		private static readonly string[] Headers = { "Full", "Differential", "Log" };

		private readonly PolicyWizardModel wizardModel;
		private readonly GroupHeaderPanel[] headers = new GroupHeaderPanel[BackupTypes.Length];
		private readonly DatabasePolicyLocationDiskControl[] locations = new DatabasePolicyLocationDiskControl[BackupTypes.Length];

		public BackupPolicyLocationsPage(PolicyWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Backup Locations";
			Instructions = "Choose where each backup writes its archives.";
			var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
			for (int i = 0; i < BackupTypes.Length; i++)
			{
				headers[i] = new GroupHeaderPanel { Text = Headers[i], Size = new Size(620, 20) };
				locations[i] = new DatabasePolicyLocationDiskControl(wizardModel, BackupTypes[i]) { Name = "location" + Headers[i] };
				panel.Controls.Add(headers[i]);
				panel.Controls.Add(locations[i]);
			}
			Controls.Add(panel);
			// PageEnter rather than PageLoaded, because the enabled operations can change on other
			// pages between visits.
			PageEnter += delegate { ShowEnabledOperations(); };
			PageValidating += LocationsPage_PageValidating;
		}

		private void ShowEnabledOperations()
		{
			for (int i = 0; i < BackupTypes.Length; i++)
			{
				bool enabled = wizardModel.GetOperation(BackupTypes[i]).Enabled;
				headers[i].Visible = enabled;
				locations[i].Visible = enabled;
			}
		}

		/// <summary>Each shown location validates itself (a hidden one does not).</summary>
		private void LocationsPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			foreach (DatabasePolicyLocationDiskControl location in locations)
			{
				// All controls add to the same event args, so WizardDialog shows their critical
				// messages together in one dialog and focuses the first one's control.
				location.Validate(e);
			}
		}
	}
}
