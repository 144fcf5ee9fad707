/*
 * A one-line file-name control that places a caption, an editable name, a browse button and an
 * optional remove button, and re-raises their events as its own. LayoutParts works leftward from
 * the right edge: it places remove when shown, then browse, and gives the text box the width left
 * between InputMargin and browse. Layout reruns on construction, on resize, and when InputMargin
 * or RemoveVisible change. The control opens nothing and removes nothing itself; it only raises
 * BrowseClicked and RemoveClicked for the host.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// A file name on one line: a label, the name, and Browse and Remove buttons.
	/// </summary>
	public class FilenameBox : UserControl
	{
		private readonly Label label;
		private readonly TextBox filename;
		private readonly Button browse;
		private readonly Button remove;
		/// <summary>
		/// X of the text box in pixels; 100 matches the DefaultValue on InputMargin.
		/// </summary>
		private int inputMargin = 100;
		/// <summary>
		/// Layout reads this flag rather than remove.Visible, because a WinForms Visible getter
		/// reads false while the parent is not shown.
		/// </summary>
		private bool removeVisible = true;

		public FilenameBox()
		{
			label = new Label { AutoSize = true, Location = new Point(0, 4) };
			filename = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
			browse = new Button { Text = "...", Size = new Size(26, 21), Anchor = AnchorStyles.Right | AnchorStyles.Top, UseVisualStyleBackColor = true };
			remove = new Button { Text = "X", Size = new Size(26, 21), Anchor = AnchorStyles.Right | AnchorStyles.Top, UseVisualStyleBackColor = true };
			// Handlers receive the FilenameBox as sender with EventArgs.Empty, not the inner
			// control or its arguments.
			filename.TextChanged += delegate { Raise(FileTextChanged); };
			browse.Click += delegate { Raise(BrowseClicked); };
			remove.Click += delegate { Raise(RemoveClicked); };
			Controls.AddRange(new Control[] { label, filename, browse, remove });
			Size = new Size(400, 23);
			// At 400 wide with remove shown: remove at x 374, browse at 344, and the text box from
			// 100 with width 344 - 4 - 100 = 240.
			LayoutParts();
		}

		public event EventHandler FileTextChanged;
		public event EventHandler BrowseClicked;
		public event EventHandler RemoveClicked;

		/// <summary>The file name.</summary>
		[Browsable(true)]
		[EditorBrowsable(EditorBrowsableState.Always)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public override string Text
		{
			get { return filename.Text; }
			set { filename.Text = value; }
		}

		public string LabelText
		{
			get { return label.Text; }
			set { label.Text = value; }
		}

		public Font LabelFont
		{
			get { return label.Font; }
			set { label.Font = value; }
		}

		/// <summary>Where the file name starts, from the left edge.</summary>
		[DefaultValue(100)]
		public int InputMargin
		{
			get { return inputMargin; }
			set
			{
				inputMargin = value;
				LayoutParts();
			}
		}

		public bool BrowseEnabled
		{
			get { return browse.Enabled; }
			set { browse.Enabled = value; }
		}

		public bool RemoveEnabled
		{
			get { return remove.Enabled; }
			set { remove.Enabled = value; }
		}

		public bool RemoveVisible
		{
			get { return removeVisible; }
			set
			{
				removeVisible = value;
				remove.Visible = value;
				LayoutParts();
			}
		}

		/// <summary>
		/// Removes the handlers of the three events, for a box that is taken off its page.
		/// </summary>
		public void ClearEventListeners()
		{
			// Field-like events can be set to null from inside their class, which drops every
			// handler at once.
			FileTextChanged = null;
			BrowseClicked = null;
			RemoveClicked = null;
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			LayoutParts();
		}

		private void LayoutParts()
		{
			// A resize can arrive before the constructor has created the parts; remove is created
			// last, so a non-null remove means all four exist.
			if (remove == null)
			{
				return;
			}
			int right = ClientSize.Width;
			if (removeVisible)
			{
				right -= remove.Width;
				remove.Location = new Point(right, 0);
				right -= 4;
			}
			right -= browse.Width;
			browse.Location = new Point(right, 0);
			filename.Location = new Point(inputMargin, 0);
			// The width is at least 20 when the box is narrow, e.g. at 150 wide with remove shown,
			// 94 - 4 - 100 = -10 becomes 20.
			filename.Width = Math.Max(20, right - 4 - inputMargin);
		}

		private void Raise(EventHandler handler)
		{
			// With no handler attached, nothing is raised.
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
