using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.CustomControls
{
	/// <summary>
	/// The strip at the bottom of a dialog that holds its buttons, set off from the content by a
	/// line along its top.
	/// </summary>
	internal class DialogButtonPanel : Panel
	{
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.DrawLine(SystemPens.ControlDark, 0, 0, ClientSize.Width, 0);
		}
	}
}
