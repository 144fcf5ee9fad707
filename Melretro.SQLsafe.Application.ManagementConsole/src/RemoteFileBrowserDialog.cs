using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Indispensable.Collections;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Chooses files by their paths on a server (the host of a SQL Server and its Backup Agent).
	/// The agents list no folders, so the paths are typed, one a line when several may be chosen.
	/// On OK, BeforeSelect is raised for each path; a path whose selection is cancelled is left out,
	/// and the dialog stays open when none is left.
	/// </summary>
	public class RemoteFileBrowserDialog : BaseDialog
	{
		private readonly TextBox server;
		private readonly TextBox files;
		private readonly Label filesLabel;
		private readonly List<string> selectedFiles = new List<string>();
		private LookupTable<RemoteFileInfo, BackupSetHeaderWithArchive> selectedData;
		private bool multiSelect;

		public RemoteFileBrowserDialog()
		{
			Text = "Browse Server";
			ClientSize = new Size(480, 200);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			var serverLabel = new Label { Text = "&Server:", AutoSize = true, Location = new Point(12, 15) };
			server = new TextBox { Location = new Point(110, 12), Size = new Size(358, 21) };
			filesLabel = new Label { Text = "&File name:", AutoSize = true, Location = new Point(12, 45) };
			files = new TextBox { Location = new Point(110, 42), Size = new Size(358, 21), AcceptsReturn = false };
			var okButton = new Button { Text = "OK", Location = new Point(312, 165), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			var cancelButton = new Button { Text = "Cancel", Location = new Point(393, 165), Size = new Size(75, 23), DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
			okButton.Click += okButton_Click;
			Controls.AddRange(new Control[] { serverLabel, server, filesLabel, files, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
		}

		/// <summary>
		/// Raised on OK for each path chosen; cancelling it leaves the path out.
		/// </summary>
		public event EventHandler<RemoteFileSelectEventArgs> BeforeSelect;

		/// <summary>The server whose files are chosen.</summary>
		public string PreferredServer
		{
			get { return server.Text.Trim(); }
			set { server.Text = value ?? string.Empty; }
		}

		/// <summary>Whether several files may be chosen, one a line.</summary>
		public bool MultiSelect
		{
			get { return multiSelect; }
			set
			{
				multiSelect = value;
				files.Multiline = value;
				files.AcceptsReturn = value;
				files.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None;
				files.Height = value ? 110 : 21;
				filesLabel.Text = value ? "&File names:" : "&File name:";
			}
		}

		/// <summary>The first file chosen; setting it starts the dialog on that path.</summary>
		public string SelectedFile
		{
			get { return selectedFiles.Count > 0 ? selectedFiles[0] : files.Text.Trim(); }
			set { files.Text = value ?? string.Empty; }
		}

		/// <summary>Data that the caller keeps per chosen file; the dialog does not use it.</summary>
		public LookupTable<RemoteFileInfo, BackupSetHeaderWithArchive> SelectedData
		{
			get { return selectedData; }
			set { selectedData = value; }
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			selectedFiles.Clear();
			foreach (string line in files.Lines)
			{
				string path = line.Trim();
				if (path.Length == 0 || selectedFiles.Contains(path))
				{
					continue;
				}
				var args = new RemoteFileSelectEventArgs(path, false);
				EventHandler<RemoteFileSelectEventArgs> handler = BeforeSelect;
				if (handler != null)
				{
					handler(this, args);
				}
				if (!args.Cancel)
				{
					selectedFiles.Add(path);
				}
				if (!multiSelect)
				{
					break;
				}
			}
			if (selectedFiles.Count > 0)
			{
				DialogResult = DialogResult.OK;
			}
		}
	}

	/// <summary>
	/// A file about to be chosen (or, with Unselecting, no longer chosen).
	/// </summary>
	public class RemoteFileSelectEventArgs : CancelEventArgs
	{
		private readonly string path;
		private readonly bool unselecting;

		public RemoteFileSelectEventArgs(string path, bool unselecting)
		{
			this.path = path;
			this.unselecting = unselecting;
		}

		public string Path
		{
			get { return path; }
		}

		public bool Unselecting
		{
			get { return unselecting; }
		}
	}
}
