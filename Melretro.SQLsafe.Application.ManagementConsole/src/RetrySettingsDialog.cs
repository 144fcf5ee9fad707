/*
 * Edits three retry limits in seconds, each in a NumericUpDown that runs from 0 to 86400 (one
 * day), and builds a new IoErrorRetrySettings from them on every read of RetrySettings. A null
 * settings object is shown as IoErrorRetrySettings.DefaultOn. OK and Cancel close the dialog
 * through their DialogResult values. In read-only mode the spinners and OK are disabled, so Cancel
 * is the only way out.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Edits how long a backup retries writes after a network or disk error.
	/// </summary>
	public class RetrySettingsDialog : BaseDialog
	{
		private readonly NumericUpDown retryInterval;
		private readonly NumericUpDown retrySeconds;
		private readonly NumericUpDown totalRetrySeconds;

		/// <summary>
		/// Shows the settings; with readOnly they can be seen but not changed.
		/// </summary>
		public RetrySettingsDialog(IoErrorRetrySettings settings, bool readOnly)
		{
			Text = "Network Resiliency Options";
			ClientSize = new Size(380, 150);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			retryInterval = AddRow("&Wait between retries (seconds):", 12);
			retrySeconds = AddRow("&Retry an error for up to (seconds):", 42);
			totalRetrySeconds = AddRow("&Retry in all for up to (seconds):", 72);
			var okButton = new Button { Text = "OK", Location = new Point(212, 115), Size = new Size(75, 23), DialogResult = DialogResult.OK, UseVisualStyleBackColor = true };
			var cancelButton = new Button { Text = "Cancel", Location = new Point(293, 115), Size = new Size(75, 23), DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
			Controls.AddRange(new Control[] { okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;

			IoErrorRetrySettings shown = settings ?? IoErrorRetrySettings.DefaultOn;
			// Setting Value above Maximum throws ArgumentOutOfRangeException, so each value is
			// clamped first; a stored 100000, for example, shows as 86400.
			retryInterval.Value = Math.Min(retryInterval.Maximum, shown.RetryInterval);
			retrySeconds.Value = Math.Min(retrySeconds.Maximum, shown.RetrySeconds);
			totalRetrySeconds.Value = Math.Min(totalRetrySeconds.Maximum, shown.TotalRetrySeconds);
			retryInterval.Enabled = retrySeconds.Enabled = totalRetrySeconds.Enabled = okButton.Enabled = !readOnly;
		}

		/// <summary>The settings as edited.</summary>
		public IoErrorRetrySettings RetrySettings
		{
			// The uint cast drops any fraction, and the 0 to 86400 range keeps it from
			// overflowing.
			get { return new IoErrorRetrySettings((uint)retryInterval.Value, (uint)retrySeconds.Value, (uint)totalRetrySeconds.Value); }
		}

		/// <summary>
		/// Puts a label and its spinner on one row at the given top; the label sits 3 pixels lower
		/// so it lines up with the spinner's text.
		/// </summary>
		private NumericUpDown AddRow(string text, int top)
		{
			var label = new Label { Text = text, AutoSize = true, Location = new Point(12, top + 3) };
			var value = new NumericUpDown { Location = new Point(270, top), Size = new Size(98, 21), Maximum = 86400 };
			Controls.Add(label);
			Controls.Add(value);
			return value;
		}
	}
}
