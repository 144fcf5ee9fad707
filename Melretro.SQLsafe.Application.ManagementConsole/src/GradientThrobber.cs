using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// A thin bar with a Color1-to-Color2 gradient that moves along it: every Speed milliseconds
	/// Position advances by Step (in percent of the width) and wraps at 100.
	/// </summary>
	public class GradientThrobber : Control
	{
		private readonly Timer timer;
		private Color color1 = Color.Orange;
		private Color color2 = Color.Chocolate;
		private float position;
		private float step = 5F;

		public GradientThrobber()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
			timer = new Timer { Interval = 30 };
			timer.Tick += delegate { Position = (position + step) % 100F; };
			timer.Start();
		}

		public Color Color1
		{
			get { return color1; }
			set
			{
				color1 = value;
				Invalidate();
			}
		}

		public Color Color2
		{
			get { return color2; }
			set
			{
				color2 = value;
				Invalidate();
			}
		}

		/// <summary>Where the gradient starts, in percent of the width (0 to 100).</summary>
		[DefaultValue(0F)]
		public float Position
		{
			get { return position; }
			set
			{
				position = Math.Max(0F, Math.Min(100F, value));
				Invalidate();
			}
		}

		/// <summary>Milliseconds between two steps.</summary>
		public double Speed
		{
			get { return timer.Interval; }
			set { timer.Interval = Math.Max(1, (int)value); }
		}

		/// <summary>Percent of the width the gradient moves on each step.</summary>
		public float Step
		{
			get { return step; }
			set { step = value; }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int width = Math.Max(1, ClientSize.Width);
			int height = Math.Max(1, ClientSize.Height);
			float offset = width * position / 100F;
			// Two gradient tiles one width apart make the band wrap around seamlessly.
			for (int i = -1; i <= 0; i++)
			{
				var tile = new RectangleF(offset + i * width, 0, width, height);
				using (var brush = new LinearGradientBrush(new RectangleF(tile.X, 0, width + 1, height), color1, color2, LinearGradientMode.Horizontal))
				{
					var blend = new ColorBlend(3) { Colors = new[] { color1, color2, color1 }, Positions = new[] { 0F, 0.5F, 1F } };
					brush.InterpolationColors = blend;
					e.Graphics.FillRectangle(brush, tile);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				timer.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
