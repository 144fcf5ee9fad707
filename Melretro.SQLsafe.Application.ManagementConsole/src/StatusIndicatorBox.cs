/*
 * Draws a status sign as a filled circle with a white glyph centred on it, picking colour and
 * glyph from StatusType each time it paints. The circle scales with the control, and a resize
 * repaints it through ResizeRedraw.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Ordered by severity: callers compare with &lt; and &gt;.
	/// </summary>
	public enum StatusIndicatorType
	{
		OK,
		Info,
		Warning,
		Error,
		Disabled
	}

	/// <summary>
	/// A round status sign: green tick (OK), blue "i" (Info), amber "!" (Warning), red cross
	/// (Error) or grey (Disabled).
	/// </summary>
	public class StatusIndicatorBox : Control
	{
		private StatusIndicatorType statusType = StatusIndicatorType.OK;

		public StatusIndicatorBox()
		{
			// Double-buffered user painting avoids flicker, and transparent back colour support
			// lets the parent show through around the circle.
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
			BackColor = Color.Transparent;
			Size = new Size(48, 48);
		}

		[DefaultValue(StatusIndicatorType.OK)]
		public StatusIndicatorType StatusType
		{
			get { return statusType; }
			set
			{
				// Repaints only on a real change, so setting the same status again costs nothing.
				if (statusType != value)
				{
					statusType = value;
					Invalidate();
				}
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Color color;
			string glyph;
			switch (statusType)
			{
				case StatusIndicatorType.Info:
					color = Color.SteelBlue;
					glyph = "i";
					break;
				case StatusIndicatorType.Warning:
					color = Color.Orange;
					glyph = "!";
					break;
				case StatusIndicatorType.Error:
					color = Color.Firebrick;
					glyph = "\u00d7";
					break;
				case StatusIndicatorType.Disabled:
					color = Color.Gray;
					glyph = "-";
					break;
				// Covers OK and also any value outside the enum, which is drawn as OK.
				default:
					color = Color.ForestGreen;
					glyph = "\u2713";
					break;
			}
			// Diameter is the smaller client side minus 2, so the circle drawn at offset 1 keeps
			// its antialiased edge inside the control. A 48x48 box gives 46, and a box narrower
			// than 3 pixels still gets 1.
			int size = System.Math.Max(1, System.Math.Min(ClientSize.Width, ClientSize.Height) - 2);
			var circle = new Rectangle(1, 1, size, size);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			using (var brush = new SolidBrush(color))
			{
				e.Graphics.FillEllipse(brush, circle);
			}
			// Glyph height is 45% of the diameter, at least 6 pixels: a diameter of 46 gives 20.7
			// pixels.
			using (var font = new Font("Arial", System.Math.Max(6F, size * 0.45F), FontStyle.Bold, GraphicsUnit.Pixel))
			using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
			{
				e.Graphics.DrawString(glyph, font, Brushes.White, circle, format);
			}
		}
	}
}
