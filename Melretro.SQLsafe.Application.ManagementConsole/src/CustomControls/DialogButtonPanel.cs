using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.CustomControls
{
	/// <summary>The strip at the bottom of a dialog that holds its buttons.</summary>
	internal class DialogButtonPanel : Panel
	{
	}
}
