using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// A heading line: the text, then a rule to the right edge.
	/// </summary>
	public class GroupHeaderPanel : Control
	{
		private bool hardLeftAlign;

		public GroupHeaderPanel()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
			Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			Size = new Size(200, 20);
		}

		/// <summary>
		/// Draws the text at the left edge, without the usual indent.
		/// </summary>
		[DefaultValue(false)]
		public bool HardLeftAlign
		{
			get { return hardLeftAlign; }
			set
			{
				hardLeftAlign = value;
				Invalidate();
			}
		}

		protected override void OnTextChanged(System.EventArgs e)
		{
			base.OnTextChanged(e);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int x = hardLeftAlign ? 0 : 6;
			Size textSize = TextRenderer.MeasureText(e.Graphics, Text, Font);
			int y = (ClientSize.Height - textSize.Height) / 2;
			TextRenderer.DrawText(e.Graphics, Text, Font, new Point(x, y), ForeColor);
			int lineY = ClientSize.Height / 2;
			int lineX = x + textSize.Width + 4;
			if (lineX < ClientSize.Width)
			{
				e.Graphics.DrawLine(SystemPens.ControlDark, lineX, lineY, ClientSize.Width - 1, lineY);
			}
		}
	}
}
