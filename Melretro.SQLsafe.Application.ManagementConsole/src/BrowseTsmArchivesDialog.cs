/*
 * Takes TSM connection settings and the name of a server whose Backup Agent reaches the TSM
 * server. Browse asks that agent, through ServerDiagnostic.DiagnoseTsm, for the backup archives it
 * finds, and lists them with check boxes. OK is enabled only while at least one row is checked.
 * Clicking OK copies the checked rows' headers into Headers, which the caller reads once the
 * dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Finds the backup archives a TSM server holds, through the Backup Agent of a server that
	/// reaches it (the agent's BrowseTape), and chooses among their backup sets.
	/// </summary>
	public class BrowseTsmArchivesDialog : BaseDialog
	{
		private readonly TextBox server;
		private readonly TextBox configFile;
		private readonly TextBox nodeName;
		private readonly TextBox password;
		private readonly TextBox serverAddress;
		private readonly TextBox highLevel;
		private readonly ListView archives;
		private readonly Button okButton;
		/// <summary>
		/// Filled only by the OK click handler. It is cleared first, so a second OK does not add
		/// sets twice.
		/// </summary>
		private readonly List<BackupSetHeaderWithArchive> headers = new List<BackupSetHeaderWithArchive>();

		public BrowseTsmArchivesDialog()
		{
			Text = "Browse TSM";
			ClientSize = new Size(560, 400);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			// Each AddText call places a label and box at the given top, and these tops space the
			// rows 27 pixels apart.
			server = AddText("server", "&Backup Agent on:", 12);
			configFile = AddText("configFile", "&Options file:", 39);
			nodeName = AddText("nodeName", "&Node name:", 66);
			password = AddText("password", "&Password:", 93);
			password.UseSystemPasswordChar = true;
			serverAddress = AddText("serverAddress", "TSM &server:", 120);
			highLevel = AddText("highLevel", "&High level:", 147);
			var browseButton = new Button { Name = "browseButton", Text = "B&rowse", Location = new Point(473, 146), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			archives = new ListView { Name = "archives", Location = new Point(12, 177), Size = new Size(536, 180), View = View.Details, CheckBoxes = true, FullRowSelect = true };
			foreach (string column in new[] { "Instance", "Database", "Type", "Start Time", "Object" })
			{
				archives.Columns.Add(column, 105);
			}
			okButton = new Button { Text = "OK", Location = new Point(392, 367), Size = new Size(75, 23), DialogResult = DialogResult.OK, Enabled = false, UseVisualStyleBackColor = true };
			var cancelButton = new Button { Text = "Cancel", Location = new Point(473, 367), Size = new Size(75, 23), DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
			browseButton.Click += delegate { Browse(); };
			// Runs on every check and uncheck, so unchecking the last row disables OK again.
			archives.ItemChecked += delegate { okButton.Enabled = archives.CheckedItems.Count > 0; };
			// The button's DialogResult closes the form only after this handler has run, so
			// Headers is complete when ShowDialog returns.
			okButton.Click += delegate
			{
				headers.Clear();
				foreach (ListViewItem item in archives.CheckedItems)
				{
					headers.Add((BackupSetHeaderWithArchive)item.Tag);
				}
			};
			Controls.AddRange(new Control[] { browseButton, archives, okButton, cancelButton });
			// Enter in a text box starts a search rather than closing the dialog.
			AcceptButton = browseButton;
			CancelButton = cancelButton;
		}

		/// <summary>The backup sets checked when the dialog closed with OK.</summary>
		public IList<BackupSetHeaderWithArchive> Headers
		{
			get { return headers; }
		}

		/// <summary>Lists the backup archives the agent finds on the TSM server with the settings given.</summary>
		private void Browse()
		{
			string host = server.Text.Trim();
			// A blank host stops here with a message, before the registration model is asked for
			// the server.
			if (host.Length == 0)
			{
				MessageDialog.Show(this, "Enter the server whose Backup Agent reaches the TSM server.", Text, MessageBoxType.Error);
				return;
			}
			// The password is passed as typed, while every other field is trimmed.
			var options = new TsmConfigModel { ConfigFile = configFile.Text.Trim(), ClientNode = nodeName.Text.Trim(), ClientOwnerPassword = password.Text,
				TcpServerAddress = serverAddress.Text.Trim(), HighLevel = highLevel.Text.Trim() };
			var diagnostic = new ServerDiagnostic(ApplicationModel.Instance.RegistrationModel.GetServer(host), this);
			TapeBrowseResult result;
			// The finally block restores the cursor even when the diagnostic throws.
			Cursor = Cursors.WaitCursor;
			try
			{
				// When the diagnostic fails, its messages are joined with <br> and shown, and the
				// rows already listed are kept.
				if (!diagnostic.DiagnoseTsm(options, ServerDiagnostic.DiagnoseTsmFlags.Interactive, out result))
				{
					MessageDialog.Show(this, string.Join("<br>", diagnostic.Messages.ToArray()), Text, MessageBoxType.Error);
					return;
				}
			}
			finally
			{
				Cursor = Cursors.Default;
			}
			archives.Items.Clear();
			// A null Results lists nothing. Items that are not BackupSetHeaderWithArchive are
			// skipped.
			foreach (object found in result.Results ?? new System.Collections.ArrayList())
			{
				var header = found as BackupSetHeaderWithArchive;
				if (header != null)
				{
					// The columns show the instance, database, backup type, local start time and
					// archive file name. Tag keeps the header for the OK handler.
					archives.Items.Add(new ListViewItem(new[] { header.SetHeader.ServerInstanceName, header.SetHeader.Database, header.SetHeader.BackupType.ToString(),
						DateTimeHelper.ToLocalTimeCurrentCultureString(header.SetHeader.StartTime), header.BackupArchiveFilename }) { Tag = header });
				}
			}
		}

		private TextBox AddText(string name, string text, int top)
		{
			// Boxes start at x 130 and labels at x 12. Each label sits 3 pixels lower than its
			// box.
			var box = new TextBox { Name = name, Location = new Point(130, top), Size = new Size(330, 21) };
			Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(12, top + 3) });
			Controls.Add(box);
			return box;
		}
	}
}
