using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// A wizard that creates or edits one policy.
	/// </summary>
	public interface IPolicyWizardDialog
	{
		/// <summary>The policy the wizard edits (a copy of the caller's model).</summary>
		IPolicyModel EditedModel { get; }

		DialogResult ShowDialog(IWin32Window owner);
	}
}
