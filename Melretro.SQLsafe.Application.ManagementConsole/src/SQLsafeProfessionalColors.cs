/*
 * Every property returns a new opaque Color from three RGB components. The values repeat in
 * families. One pale blue starts most bar and margin gradients, and a deeper blue ends them. Three
 * warm shades mark the checked, pressed and selected states. Begin, middle and end often share one
 * value, which gives a flat fill instead of a gradient.
 */
using System.Drawing;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// The console's palette for tool bars and menus (see SQLsafeProfessionalColorTable): pale blue
	/// bars and amber highlights on the hot, pressed and checked buttons.
	/// </summary>
	public static class SQLsafeProfessionalColors
	{
		/// <summary>
		/// Checked buttons use the same amber for every stop and for the highlight; changing one
		/// stop on its own turns the flat fill into a gradient.
		/// </summary>
		public static Color ButtonCheckedGradientBegin { get { return Color.FromArgb(255, 213, 140); } }
		public static Color ButtonCheckedGradientEnd { get { return Color.FromArgb(255, 213, 140); } }
		public static Color ButtonCheckedGradientMiddle { get { return Color.FromArgb(255, 213, 140); } }
		public static Color ButtonCheckedHighlight { get { return Color.FromArgb(255, 213, 140); } }
		/// <summary>
		/// Navy 0,0,128 is the border for highlighted and pressed buttons and for menu items, five
		/// properties in all, so a new accent border means editing all five.
		/// </summary>
		public static Color ButtonCheckedHighlightBorder { get { return Color.FromArgb(0, 0, 128); } }
		public static Color ButtonPressedBorder { get { return Color.FromArgb(0, 0, 128); } }
		/// <summary>
		/// Pressed is the darkest of the three warm shades, 254,142,75, so a press stands out more
		/// than a hover or a check.
		/// </summary>
		public static Color ButtonPressedGradientBegin { get { return Color.FromArgb(254, 142, 75); } }
		public static Color ButtonPressedGradientEnd { get { return Color.FromArgb(254, 142, 75); } }
		public static Color ButtonPressedGradientMiddle { get { return Color.FromArgb(254, 142, 75); } }
		public static Color ButtonPressedHighlight { get { return Color.FromArgb(254, 142, 75); } }
		public static Color ButtonPressedHighlightBorder { get { return Color.FromArgb(0, 0, 128); } }
		/// <summary>
		/// Selected uses the palest warm shade, 255,244,204, which MenuItemSelected and
		/// CheckSelectedBackground repeat.
		/// </summary>
		public static Color ButtonSelectedGradientBegin { get { return Color.FromArgb(255, 244, 204); } }
		public static Color ButtonSelectedGradientEnd { get { return Color.FromArgb(255, 244, 204); } }
		public static Color ButtonSelectedGradientMiddle { get { return Color.FromArgb(255, 244, 204); } }
		public static Color ButtonSelectedHighlight { get { return Color.FromArgb(255, 244, 204); } }
		public static Color ButtonSelectedHighlightBorder { get { return Color.FromArgb(0, 0, 128); } }
		/// <summary>
		/// The check backgrounds reuse the checked, pressed and selected button colors in that
		/// order, so a check box matches a button in the same state.
		/// </summary>
		public static Color CheckBackground { get { return Color.FromArgb(255, 213, 140); } }
		public static Color CheckPressedBackground { get { return Color.FromArgb(254, 142, 75); } }
		public static Color CheckSelectedBackground { get { return Color.FromArgb(255, 244, 204); } }
		/// <summary>
		/// Grip and separator lines share one pair: dark 106,140,203 and white.
		/// </summary>
		public static Color GripDark { get { return Color.FromArgb(106, 140, 203); } }
		public static Color GripLight { get { return Color.FromArgb(255, 255, 255); } }
		/// <summary>
		/// The image margin runs from the common pale blue through 203,225,252 to 123,164,224,
		/// which is darker than the 158,190,245 that ends the bars; the revealed variants repeat
		/// these exactly.
		/// </summary>
		public static Color ImageMarginGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color ImageMarginGradientEnd { get { return Color.FromArgb(123, 164, 224); } }
		public static Color ImageMarginGradientMiddle { get { return Color.FromArgb(203, 225, 252); } }
		public static Color ImageMarginRevealedGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color ImageMarginRevealedGradientEnd { get { return Color.FromArgb(123, 164, 224); } }
		public static Color ImageMarginRevealedGradientMiddle { get { return Color.FromArgb(203, 225, 252); } }
		public static Color MenuItemBorder { get { return Color.FromArgb(0, 0, 128); } }
		/// <summary>
		/// A pressed menu item fills with flat pale blue, not the warm press shade that buttons
		/// use.
		/// </summary>
		public static Color MenuItemPressedGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color MenuItemPressedGradientEnd { get { return Color.FromArgb(227, 239, 255); } }
		public static Color MenuItemSelected { get { return Color.FromArgb(255, 244, 204); } }
		/// <summary>
		/// The menu strip, overflow button, rafting container, status strip, content panel, tool
		/// strip and strip panel all run from 227,239,255 to 158,190,245, so neighbouring strips
		/// match.
		/// </summary>
		public static Color MenuStripGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color MenuStripGradientEnd { get { return Color.FromArgb(158, 190, 245); } }
		public static Color OverflowButtonGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color OverflowButtonGradientEnd { get { return Color.FromArgb(158, 190, 245); } }
		public static Color OverflowButtonGradientMiddle { get { return Color.FromArgb(203, 225, 252); } }
		public static Color RaftingContainerGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color RaftingContainerGradientEnd { get { return Color.FromArgb(158, 190, 245); } }
		public static Color SeparatorDark { get { return Color.FromArgb(106, 140, 203); } }
		public static Color SeparatorLight { get { return Color.FromArgb(255, 255, 255); } }
		public static Color StatusStripGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color StatusStripGradientEnd { get { return Color.FromArgb(158, 190, 245); } }
		/// <summary>
		/// The outline color, 59,97,156, is the darkest blue here and is used for nothing else.
		/// </summary>
		public static Color ToolStripBorder { get { return Color.FromArgb(59, 97, 156); } }
		public static Color ToolStripContentPanelGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color ToolStripContentPanelGradientEnd { get { return Color.FromArgb(158, 190, 245); } }
		/// <summary>
		/// Drop-down menus get a near-white grey, 246,246,246, rather than a blue.
		/// </summary>
		public static Color ToolStripDropDownBackground { get { return Color.FromArgb(246, 246, 246); } }
		public static Color ToolStripGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color ToolStripGradientEnd { get { return Color.FromArgb(158, 190, 245); } }
		public static Color ToolStripGradientMiddle { get { return Color.FromArgb(203, 225, 252); } }
		public static Color ToolStripPanelGradientBegin { get { return Color.FromArgb(227, 239, 255); } }
		public static Color ToolStripPanelGradientEnd { get { return Color.FromArgb(158, 190, 245); } }
	}
}
