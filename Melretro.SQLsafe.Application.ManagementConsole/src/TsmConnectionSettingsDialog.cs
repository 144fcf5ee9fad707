/*
 * Builds a fixed-size dialog of four labelled text boxes with OK and Cancel, and moves their
 * contents in and out through the immutable Model. Callers set Value before showing the dialog and
 * read Value after an OK result. Each read builds a new Model from the boxes' current text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Edits how a Backup Agent signs on to a TSM server: node name and password, server address
	/// and port.
	/// </summary>
	public class TsmConnectionSettingsDialog : BaseDialog
	{
		private readonly TextBox nodeName;
		private readonly TextBox nodePassword;
		private readonly TextBox serverAddress;
		private readonly TextBox port;

		/// <summary>
		/// The settings a TSM connection takes.
		/// </summary>
		public sealed class Model
		{
			private readonly string nodeName;
			private readonly string nodePassword;
			private readonly string serverAddress;
			private readonly string port;

			/// <summary>
			/// Null arguments become empty strings, so no property of a Model returns null.
			/// </summary>
			public Model(string nodeName, string nodePassword, string serverAddress, string port)
			{
				this.nodeName = nodeName ?? string.Empty;
				this.nodePassword = nodePassword ?? string.Empty;
				this.serverAddress = serverAddress ?? string.Empty;
				this.port = port ?? string.Empty;
			}

			public string NodeName
			{
				get { return nodeName; }
			}

			public string NodePassword
			{
				get { return nodePassword; }
			}

			public string ServerAddress
			{
				get { return serverAddress; }
			}

			public string Port
			{
				get { return port; }
			}
		}

		/// <summary>
		/// The agent's version names the agent that will use the settings (shown in the title).
		/// </summary>
		public TsmConnectionSettingsDialog(Version agentVersion)
		{
			Text = "TSM Connection Settings";
			ClientSize = new Size(360, 170);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			// Rows sit 30 pixels apart from a top of 12, and the OK and Cancel buttons go below
			// the last row at 135.
			nodeName = AddRow("&Node name:", 12, false);
			nodePassword = AddRow("Node &password:", 42, true);
			serverAddress = AddRow("&Server address:", 72, false);
			port = AddRow("P&ort:", 102, false);
			// The buttons' DialogResult closes the dialog with that result without a click
			// handler; AcceptButton and CancelButton map Enter and Esc to them.
			var okButton = new Button { Text = "OK", Location = new Point(192, 135), Size = new Size(75, 23), DialogResult = DialogResult.OK, UseVisualStyleBackColor = true };
			var cancelButton = new Button { Text = "Cancel", Location = new Point(273, 135), Size = new Size(75, 23), DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
			Controls.AddRange(new Control[] { okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
			// A null version leaves the plain title.
			if (agentVersion != null)
			{
				Text += " (Backup Agent " + agentVersion + ")";
			}
		}

		public Model Value
		{
			// Node name, address and port are trimmed, but the password is kept exactly as typed,
			// so its spaces survive.
			get { return new Model(nodeName.Text.Trim(), nodePassword.Text, serverAddress.Text.Trim(), port.Text.Trim()); }
			set
			{
				// A null value clears every box.
				Model shown = value ?? new Model(null, null, null, null);
				nodeName.Text = shown.NodeName;
				nodePassword.Text = shown.NodePassword;
				serverAddress.Text = shown.ServerAddress;
				port.Text = shown.Port;
			}
		}

		private TextBox AddRow(string text, int top, bool password)
		{
			// The label sits 3 pixels lower than its box so its text lines up with the box's text.
			var label = new Label { Text = text, AutoSize = true, Location = new Point(12, top + 3) };
			var box = new TextBox { Location = new Point(120, top), Size = new Size(228, 21), UseSystemPasswordChar = password };
			Controls.Add(label);
			Controls.Add(box);
			return box;
		}
	}
}
