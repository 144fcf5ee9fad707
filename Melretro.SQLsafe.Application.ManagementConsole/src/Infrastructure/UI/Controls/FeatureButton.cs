/*
 * Draws a clickable feature tile itself. The mouse enter and leave handlers set a hover flag, and
 * each property setter and each hover change invalidates the control. OnPaint then draws the
 * highlight, the image and the two text lines from those fields. Null texts are stored as empty
 * strings, so painting never sees null.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Infrastructure.UI.Controls
{
	/// <summary>
	/// A flat button with an image, a bold header and a description line; it is highlighted
	/// while the mouse is over it.
	/// </summary>
	public class FeatureButton : Control
	{
		private string headerText = string.Empty;
		private string descriptionText = string.Empty;
		private Image image;
		private bool hot;

		public FeatureButton()
		{
			// Selectable lets the control take focus; the other styles make painting
			// double-buffered and redo it on every resize.
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
			Cursor = Cursors.Hand;
			Size = new Size(250, 40);
		}

		public string HeaderText
		{
			get { return headerText; }
			set
			{
				headerText = value ?? string.Empty;
				Invalidate();
			}
		}

		public string DescriptionText
		{
			get { return descriptionText; }
			set
			{
				descriptionText = value ?? string.Empty;
				Invalidate();
			}
		}

		[DefaultValue(null)]
		public Image Image
		{
			get { return image; }
			set
			{
				image = value;
				Invalidate();
			}
		}

		protected override void OnMouseEnter(System.EventArgs e)
		{
			hot = true;
			Invalidate();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(System.EventArgs e)
		{
			hot = false;
			Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Rectangle bounds = ClientRectangle;
			if (hot)
			{
				using (var brush = new SolidBrush(Color.FromArgb(255, 244, 204)))
				{
					e.Graphics.FillRectangle(brush, bounds);
				}
				// Width and height shrink by one because DrawRectangle's outline covers one pixel
				// past the given size, which would fall outside the client area.
				e.Graphics.DrawRectangle(Pens.Goldenrod, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
			}
			int x = 4;
			if (image != null)
			{
				e.Graphics.DrawImage(image, x, (bounds.Height - image.Height) / 2, image.Width, image.Height);
				// The text starts 6 pixels right of the image: a 32-pixel-wide image moves it from
				// x 4 to x 42.
				x += image.Width + 6;
			}
			using (var bold = new Font(Font, FontStyle.Bold))
			{
				TextRenderer.DrawText(e.Graphics, headerText, bold, new Point(x, 4), Color.Navy);
			}
			// The description sits below the header by the regular font's height, not the bold
			// one's; with a 13-pixel font it starts at y 19.
			TextRenderer.DrawText(e.Graphics, descriptionText, Font, new Point(x, 4 + Font.Height + 2), ForeColor);
		}
	}
}
