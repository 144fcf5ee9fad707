/*
 * Paints a panel's background as a vertical band of colors that depend on the current theme.
 * OnPaintBackground asks GetColors for begin, middle and end colors chosen from
 * ThemeHelper.CurrentTheme. It then fills the whole area with one begin-to-end gradient or, on
 * taller panels, a solid middle with short gradient strips at the top and bottom edges. The
 * constructor subscribes to SystemEvents.UserPreferenceChanged and Dispose removes that
 * subscription, so the two stay paired.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

using Microsoft.Win32;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// A panel that paints a gradient background behind itself.
    /// </summary>
    class Gradient : Panel
    {
        /// <summary>
        /// Creates a new, empty <see cref="Gradient"/> instance.
        /// </summary>
        public Gradient()
        {
            // Double buffering together with ResizeRedraw makes each resize repaint the full
            // gradient without flicker, since the layout depends on the whole height.
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);

            SystemEvents.UserPreferenceChanged += 
                new UserPreferenceChangedEventHandler(SystemEvents_UserPreferenceChanged);
        }

        static void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
        }

        /// <summary>
        /// Paint background.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rc = new Rectangle(0, 0, Width, Height);
            Color begin, middle, end;
            GetColors(out begin, out middle, out end);
            // Returns before any brush is created, since a gradient brush cannot be built over a
            // zero-width or zero-height rectangle.
            if (rc.Width == 0 || rc.Height == 0)
            {
                return;
            }

            Rectangle top = rc, bottom = rc;
            // Above 24 pixels the 12-pixel top strip and the 13-pixel bottom strip fit without
            // overlapping. For example, a height of 100 gives a top strip over rows 0 to 11 and a
            // bottom strip starting at row 87, with plain middle color between them.
            bool two = rc.Height > 24;
            top.Height = 12;
            bottom.Height = 13;
            bottom.Y = rc.Bottom - bottom.Height;

            if (two)
            {
                using(Brush brush = new SolidBrush(middle))
                {
                    // The solid fill goes first, so the strips drawn next overwrite only the
                    // edges.
                    g.FillRectangle(brush, rc);
                }
               
                using(Brush brush = new LinearGradientBrush(top, begin, middle, 
                    LinearGradientMode.Vertical))
                {
                    g.FillRectangle(brush, top);
                }

                using(LinearGradientBrush brush = new LinearGradientBrush(bottom, middle, end, 
                    LinearGradientMode.Vertical))
                {
                    bottom.X += 1;
                    g.FillRectangle(brush, bottom);
                }
            }
            else
            {
                // Short panels get a single gradient from begin to end across the whole height.
                using(Brush brush = new LinearGradientBrush(rc, begin, end, 
                    LinearGradientMode.Vertical))
                {
                    g.FillRectangle(brush, rc);
                }                
            }
        }
        
        static void GetColors(out Color begin, out Color middle, out Color end)
        {
            // Classic, Royale and Aero share one palette, and the three Luna variants share
            // another.
            switch (ThemeHelper.CurrentTheme)
            {
                case ThemeHelper.KnownTheme.Classic:
                case ThemeHelper.KnownTheme.Royale:
                case ThemeHelper.KnownTheme.Aero:
                    begin = ProfessionalColors.SeparatorDark;
                    middle = ProfessionalColors.OverflowButtonGradientEnd;
                    end = ProfessionalColors.MenuBorder;
                    break;
                case ThemeHelper.KnownTheme.LunaBlue:
                case ThemeHelper.KnownTheme.LunaGreen:
                case ThemeHelper.KnownTheme.LunaSilver:
                    begin = ProfessionalColors.OverflowButtonGradientBegin;
                    middle = ProfessionalColors.OverflowButtonGradientMiddle;
                    end = ProfessionalColors.OverflowButtonGradientEnd;
                    break;
                case ThemeHelper.KnownTheme.Unknown:
                default:
                    // All three colors are equal, so any theme not listed paints one flat color.
                    begin = SystemColors.ControlDark;
                    middle = SystemColors.ControlDark;
                    end = SystemColors.ControlDark;
                    break;
            }
        }

        
        /// <summary>
        /// Gets or sets the control's background color.
        /// </summary>
        public override Color BackColor
        {
            get { return base.BackColor; }
            // Assignments are discarded, so setting BackColor through this property leaves the
            // color unchanged.
            set { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                      // Removes the handler added in the constructor. Delegates over the same
                      // static method compare equal, so this removal matches the earlier
                      // subscription.
                      SystemEvents.UserPreferenceChanged -= 
                          new UserPreferenceChangedEventHandler(SystemEvents_UserPreferenceChanged);
            }
            base.Dispose(disposing);
        }
    }
}
