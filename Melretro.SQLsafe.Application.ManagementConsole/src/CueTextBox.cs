using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// A text box that shows a prompt while it is empty and does not have the focus.
	/// </summary>
	public class CueTextBox : TextBox
	{
		private readonly Label prompt;
		private bool focusSelect;

		public CueTextBox()
		{
			prompt = new Label { AutoSize = false, Dock = DockStyle.Fill, BackColor = SystemColors.Window, ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
			prompt.Click += delegate { Focus(); };
			Controls.Add(prompt);
		}

		/// <summary>The text shown while the box is empty.</summary>
		[DefaultValue("")]
		public string PromptText
		{
			get { return prompt.Text; }
			set { prompt.Text = value ?? string.Empty; }
		}

		public Font PromptFont
		{
			get { return prompt.Font; }
			set { prompt.Font = value; }
		}

		public Color PromptForeColor
		{
			get { return prompt.ForeColor; }
			set { prompt.ForeColor = value; }
		}

		/// <summary>Whether entering the box selects all of its text.</summary>
		[DefaultValue(false)]
		public bool FocusSelect
		{
			get { return focusSelect; }
			set { focusSelect = value; }
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			UpdatePrompt();
		}

		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			UpdatePrompt();
			if (focusSelect)
			{
				SelectAll();
			}
		}

		protected override void OnLeave(EventArgs e)
		{
			base.OnLeave(e);
			UpdatePrompt();
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged(e);
			prompt.BackColor = Enabled ? BackColor : SystemColors.Control;
		}

		private void UpdatePrompt()
		{
			prompt.Visible = TextLength == 0 && !Focused;
		}
	}
}
