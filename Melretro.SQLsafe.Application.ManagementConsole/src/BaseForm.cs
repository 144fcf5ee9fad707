using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Base of the console's windows.
	/// </summary>
	public class BaseForm : Form
	{
		public BaseForm()
		{
			Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
		}
	}
}
