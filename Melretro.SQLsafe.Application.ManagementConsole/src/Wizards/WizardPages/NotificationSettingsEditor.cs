using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// One notification event: its severity image and a check box with the event's text. The
	/// page keeps the event's status code in Tag.
	/// </summary>
	public class NotificationSettingsEditor : UserControl
	{
		private readonly PictureBox severity;
		private readonly CheckBox check;

		public NotificationSettingsEditor()
		{
			severity = new PictureBox { Size = new Size(16, 16), Location = new Point(0, 1), SizeMode = PictureBoxSizeMode.CenterImage };
			check = new CheckBox { AutoSize = true, Location = new Point(20, 0) };
			check.CheckedChanged += delegate { OnChanged(EventArgs.Empty); };
			Controls.Add(severity);
			Controls.Add(check);
			AutoSize = true;
		}

		/// <summary>Raised when the check box is checked or cleared.</summary>
		public event EventHandler Changed;

		[DefaultValue(false)]
		public bool Checked
		{
			get { return check.Checked; }
			set { check.Checked = value; }
		}

		public Image SeverityImage
		{
			get { return severity.Image; }
			set { severity.Image = value; }
		}

		[Browsable(true)]
		[EditorBrowsable(EditorBrowsableState.Always)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public override string Text
		{
			get { return check.Text; }
			set { check.Text = value; }
		}

		protected virtual void OnChanged(EventArgs e)
		{
			EventHandler handler = Changed;
			if (handler != null)
			{
				handler(this, e);
			}
		}
	}
}
