// Stand-in for the third-party LoadingCircle control (not on NuGet), written from the console's calls (WaitDialog):
// a ring of spokes whose highlight turns while Active. The callers name the class without a namespace.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// A "busy" indicator: NumberSpoke spokes between InnerCircleRadius and OuterCircleRadius; while
/// Active, the highlighted spoke moves on every RotationSpeed milliseconds.
/// </summary>
public class LoadingCircle : Control
{
	/// <summary>Preset shapes; Custom keeps the radii and spokes set by the caller.</summary>
	public enum StylePresets
	{
		MacOSX,
		Firefox,
		IE7,
		Custom
	}

	private readonly Timer timer;
	private Color color = Color.DarkGray;
	private int innerCircleRadius = 8;
	private int outerCircleRadius = 10;
	private int numberSpoke = 10;
	private int spokeThickness = 4;
	private int progress;
	private StylePresets stylePreset = StylePresets.Custom;

	public LoadingCircle()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
		timer = new Timer { Interval = 80 };
		timer.Tick += delegate
		{
			progress = (progress + 1) % Math.Max(1, numberSpoke);
			Invalidate();
		};
	}

	[DefaultValue(false)]
	public bool Active
	{
		get { return timer.Enabled; }
		set
		{
			timer.Enabled = value;
			Invalidate();
		}
	}

	public Color Color
	{
		get { return color; }
		set
		{
			color = value;
			Invalidate();
		}
	}

	public int InnerCircleRadius
	{
		get { return innerCircleRadius; }
		set
		{
			innerCircleRadius = Math.Max(0, value);
			Invalidate();
		}
	}

	public int OuterCircleRadius
	{
		get { return outerCircleRadius; }
		set
		{
			outerCircleRadius = Math.Max(0, value);
			Invalidate();
		}
	}

	public int NumberSpoke
	{
		get { return numberSpoke; }
		set
		{
			numberSpoke = Math.Max(1, value);
			Invalidate();
		}
	}

	public int SpokeThickness
	{
		get { return spokeThickness; }
		set
		{
			spokeThickness = Math.Max(1, value);
			Invalidate();
		}
	}

	/// <summary>Milliseconds between two steps of the highlight.</summary>
	public int RotationSpeed
	{
		get { return timer.Interval; }
		set { timer.Interval = Math.Max(1, value); }
	}

	public StylePresets StylePreset
	{
		get { return stylePreset; }
		set
		{
			stylePreset = value;
			switch (value)
			{
				case StylePresets.MacOSX:
					SetShape(13, 5, 2, 11);
					break;
				case StylePresets.Firefox:
					SetShape(12, 9, 4, 7);
					break;
				case StylePresets.IE7:
					SetShape(12, 4, 8, 24);
					break;
			}
		}
	}

	private void SetShape(int outer, int inner, int thickness, int spokes)
	{
		outerCircleRadius = outer;
		innerCircleRadius = inner;
		spokeThickness = thickness;
		numberSpoke = spokes;
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		var center = new PointF(ClientSize.Width / 2F, ClientSize.Height / 2F);
		for (int i = 0; i < numberSpoke; i++)
		{
			// The highlighted spoke is drawn in full colour; the ones behind it fade out.
			int distance = (progress - i + numberSpoke) % numberSpoke;
			int alpha = Active ? 255 - distance * 200 / numberSpoke : 80;
			double angle = 2 * Math.PI * i / numberSpoke;
			var inner = new PointF(center.X + (float)(innerCircleRadius * Math.Cos(angle)), center.Y + (float)(innerCircleRadius * Math.Sin(angle)));
			var outer = new PointF(center.X + (float)(outerCircleRadius * Math.Cos(angle)), center.Y + (float)(outerCircleRadius * Math.Sin(angle)));
			using (var pen = new Pen(Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color), spokeThickness))
			{
				pen.StartCap = LineCap.Round;
				pen.EndCap = LineCap.Round;
				e.Graphics.DrawLine(pen, inner, outer);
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
