using System.Windows.Forms;

namespace Melretro.SQLsafe.UI.GenericDialogs
{
	/// <summary>
	/// The name under which some screens call the console's wait dialog
	/// (<see cref="Melretro.SQLsafe.Application.ManagementConsole.WaitDialog"/>).
	/// </summary>
	internal static class WaitDialog
	{
		/// <summary>
		/// Runs the action on a thread; after delay seconds shows the wait dialog until it ends or
		/// the user cancels (DialogResult.Cancel).
		/// </summary>
		public static DialogResult ShowDialog(IWin32Window owner, int delay, string title, string message, MethodInvoker action)
		{
			return Melretro.SQLsafe.Application.ManagementConsole.WaitDialog.ShowDialog(owner, delay, title, message, action);
		}
	}
}
