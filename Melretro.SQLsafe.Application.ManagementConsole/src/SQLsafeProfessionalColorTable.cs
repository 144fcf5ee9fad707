/*
 * Supplies the console's own colours to WinForms tool strip and menu painting by overriding
 * ProfessionalColorTable, which a ToolStripProfessionalRenderer reads while it draws. Each
 * overridden getter forwards to a same-named or related member of SQLsafeProfessionalColors, so
 * colour values are defined in one place and this class only maps them. Several properties
 * deliberately reuse another entry's colour, so changing one entry there can restyle more than one
 * element here. Any colour property the base class offers that is not overridden here keeps the
 * base class value.
 */
using System.Drawing;
using System.Windows.Forms;


namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// A renderer asks this table for a colour each time it paints a part, so a getter's result
    /// applies to every strip or menu drawn with a renderer built on an instance of this class.
    /// </summary>
    public class SQLsafeProfessionalColorTable: ProfessionalColorTable
    {
        #region Members
        /// <summary>
        /// The checked-button Begin, Middle and End colours feed one gradient, so they should be
        /// changed together to keep the blend smooth.
        /// </summary>
        public override Color ButtonCheckedGradientBegin { get { return SQLsafeProfessionalColors.ButtonCheckedGradientBegin; } }
        public override Color ButtonCheckedGradientEnd { get { return SQLsafeProfessionalColors.ButtonCheckedGradientEnd; } }
        public override Color ButtonCheckedGradientMiddle { get { return SQLsafeProfessionalColors.ButtonCheckedGradientMiddle; } }
        public override Color ButtonCheckedHighlight { get { return SQLsafeProfessionalColors.ButtonCheckedHighlight; } }
        public override Color ButtonCheckedHighlightBorder { get { return SQLsafeProfessionalColors.ButtonCheckedHighlightBorder; } }
        /// <summary>
        /// The pressed-button getters cover the border, the gradient stops and the highlight shown
        /// while the mouse button is held down.
        /// </summary>
        public override Color ButtonPressedBorder { get { return SQLsafeProfessionalColors.ButtonPressedBorder; } }
        public override Color ButtonPressedGradientBegin { get { return SQLsafeProfessionalColors.ButtonPressedGradientBegin; } }
        public override Color ButtonPressedGradientEnd { get { return SQLsafeProfessionalColors.ButtonPressedGradientEnd; } }
        public override Color ButtonPressedGradientMiddle { get { return SQLsafeProfessionalColors.ButtonPressedGradientMiddle; } }
        public override Color ButtonPressedHighlight { get { return SQLsafeProfessionalColors.ButtonPressedHighlight; } }
        public override Color ButtonPressedHighlightBorder { get { return SQLsafeProfessionalColors.ButtonPressedHighlightBorder; } }
        /// <summary>
        /// This returns the pressed border, not a separate selected border, so a hovered button and
        /// a pressed button share one border colour.
        /// </summary>
        public override Color ButtonSelectedBorder { get { return SQLsafeProfessionalColors.ButtonPressedBorder; } }
        public override Color ButtonSelectedGradientBegin { get { return SQLsafeProfessionalColors.ButtonSelectedGradientBegin; } }
        public override Color ButtonSelectedGradientEnd { get { return SQLsafeProfessionalColors.ButtonSelectedGradientEnd; } }
        public override Color ButtonSelectedGradientMiddle { get { return SQLsafeProfessionalColors.ButtonSelectedGradientMiddle; } }
        public override Color ButtonSelectedHighlight { get { return SQLsafeProfessionalColors.ButtonSelectedHighlight; } }
        public override Color ButtonSelectedHighlightBorder { get { return SQLsafeProfessionalColors.ButtonSelectedHighlightBorder; } }
        /// <summary>
        /// The check colours are used behind the check mark or image of a checked item, with
        /// separate values for its normal, pressed and hovered states.
        /// </summary>
        public override Color CheckBackground { get { return SQLsafeProfessionalColors.CheckBackground; } }
        public override Color CheckPressedBackground { get { return SQLsafeProfessionalColors.CheckPressedBackground; } }
        public override Color CheckSelectedBackground { get { return SQLsafeProfessionalColors.CheckSelectedBackground; } }
        /// <summary>
        /// GripDark and GripLight form the two tones of the dotted drag grip at the edge of a
        /// movable tool strip.
        /// </summary>
        public override Color GripDark { get { return SQLsafeProfessionalColors.GripDark; } }
        public override Color GripLight { get { return SQLsafeProfessionalColors.GripLight; } }
        /// <summary>
        /// The ImageMargin getters colour the column beside drop-down items, and the Revealed
        /// variants are used when that margin is drawn in its revealed form.
        /// </summary>
        public override Color ImageMarginGradientBegin { get { return SQLsafeProfessionalColors.ImageMarginGradientBegin; } }
        public override Color ImageMarginGradientEnd { get { return SQLsafeProfessionalColors.ImageMarginGradientEnd; } }
        public override Color ImageMarginGradientMiddle { get { return SQLsafeProfessionalColors.ImageMarginGradientMiddle; } }
        public override Color ImageMarginRevealedGradientBegin { get { return SQLsafeProfessionalColors.ImageMarginRevealedGradientBegin; } }
        public override Color ImageMarginRevealedGradientEnd { get { return SQLsafeProfessionalColors.ImageMarginRevealedGradientEnd; } }
        public override Color ImageMarginRevealedGradientMiddle { get { return SQLsafeProfessionalColors.ImageMarginRevealedGradientMiddle; } }
        /// <summary>
        /// The menu border and the menu item border share one source colour, so editing
        /// MenuItemBorder in SQLsafeProfessionalColors changes both outlines.
        /// </summary>
        public override Color MenuBorder { get { return SQLsafeProfessionalColors.MenuItemBorder; } }
        public override Color MenuItemBorder { get { return SQLsafeProfessionalColors.MenuItemBorder; } }
        public override Color MenuItemPressedGradientBegin { get { return SQLsafeProfessionalColors.MenuItemPressedGradientBegin; } }
        public override Color MenuItemPressedGradientEnd { get { return SQLsafeProfessionalColors.MenuItemPressedGradientEnd; } }
        /// <summary>
        /// The pressed menu item's middle stop takes the revealed image margin's middle colour,
        /// while its Begin and End stops come from the menu item's own pressed entries.
        /// </summary>
        public override Color MenuItemPressedGradientMiddle { get { return SQLsafeProfessionalColors.ImageMarginRevealedGradientMiddle; } }
        public override Color MenuItemSelected { get { return SQLsafeProfessionalColors.MenuItemSelected; } }
        /// <summary>
        /// The selected menu item gradient reuses the selected-button Begin and End colours, which
        /// keeps hovered menu items and hovered buttons matching.
        /// </summary>
        public override Color MenuItemSelectedGradientBegin { get { return SQLsafeProfessionalColors.ButtonSelectedGradientBegin; } }
        public override Color MenuItemSelectedGradientEnd { get { return SQLsafeProfessionalColors.ButtonSelectedGradientEnd; } }
        /// <summary>
        /// The MenuStrip gradient colours the background of the top-level menu bar.
        /// </summary>
        public override Color MenuStripGradientBegin { get { return SQLsafeProfessionalColors.MenuStripGradientBegin; } }
        public override Color MenuStripGradientEnd { get { return SQLsafeProfessionalColors.MenuStripGradientEnd; } }
        /// <summary>
        /// The overflow button is the chevron shown when a tool strip is too narrow for all its
        /// items.
        /// </summary>
        public override Color OverflowButtonGradientBegin { get { return SQLsafeProfessionalColors.OverflowButtonGradientBegin; } }
        public override Color OverflowButtonGradientMiddle { get { return SQLsafeProfessionalColors.OverflowButtonGradientMiddle; } }
        public override Color OverflowButtonGradientEnd { get { return SQLsafeProfessionalColors.OverflowButtonGradientEnd; } }
        /// <summary>
        /// The rafting container colours come from SQLsafeProfessionalColors like the rest, with
        /// their own Begin and End entries.
        /// </summary>
        public override Color RaftingContainerGradientBegin { get { return SQLsafeProfessionalColors.RaftingContainerGradientBegin; } }
        public override Color RaftingContainerGradientEnd { get { return SQLsafeProfessionalColors.RaftingContainerGradientEnd; } }
        /// <summary>
        /// SeparatorDark and SeparatorLight are drawn together as the two lines of an item
        /// separator.
        /// </summary>
        public override Color SeparatorDark { get { return SQLsafeProfessionalColors.SeparatorDark; } }
        public override Color SeparatorLight { get { return SQLsafeProfessionalColors.SeparatorLight; } }
        /// <summary>
        /// The status strip gets its own gradient pair, separate from the tool strip gradient.
        /// </summary>
        public override Color StatusStripGradientBegin { get { return SQLsafeProfessionalColors.StatusStripGradientBegin; } }
        public override Color StatusStripGradientEnd { get { return SQLsafeProfessionalColors.StatusStripGradientEnd; } }
        /// <summary>
        /// The tool strip border, content panel and drop-down background each read their own
        /// same-named entry.
        /// </summary>
        public override Color ToolStripBorder { get { return SQLsafeProfessionalColors.ToolStripBorder; } }
        public override Color ToolStripContentPanelGradientBegin { get { return SQLsafeProfessionalColors.ToolStripContentPanelGradientBegin; } }
        public override Color ToolStripContentPanelGradientEnd { get { return SQLsafeProfessionalColors.ToolStripContentPanelGradientEnd; } }
        /// <summary>
        /// The drop-down background colours the body of menus and drop-downs behind their items.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return SQLsafeProfessionalColors.ToolStripDropDownBackground; } }
        /// <summary>
        /// ToolStripGradientBegin, Middle and End are the three stops of the gradient behind a tool
        /// strip's items.
        /// </summary>
        public override Color ToolStripGradientBegin { get { return SQLsafeProfessionalColors.ToolStripGradientBegin; } }
        public override Color ToolStripGradientMiddle { get { return SQLsafeProfessionalColors.ToolStripGradientMiddle; } }
        public override Color ToolStripGradientEnd { get { return SQLsafeProfessionalColors.ToolStripGradientEnd; } }
        /// <summary>
        /// The ToolStripPanel pair colours the panel area that hosts tool strips, apart from the
        /// strips themselves.
        /// </summary>
        public override Color ToolStripPanelGradientBegin { get { return SQLsafeProfessionalColors.ToolStripPanelGradientBegin; } }
        public override Color ToolStripPanelGradientEnd { get { return SQLsafeProfessionalColors.ToolStripPanelGradientEnd; } }
        #endregion  
    }
}
