using System;
using System.Resources;
using System.Windows.Forms;
using Indispensable.Mvc;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Base of the console's modal dialogs: a dispatch controller for the dialog's own commands,
	/// the console's text resources, error logging and an error message box.
	/// </summary>
	public class BaseDialog : BaseForm
	{
		/// <summary>
		/// The dialog's own command controller; a dialog that binds commands creates it.
		/// </summary>
		protected DispatchController<string> dispatchController;

		public BaseDialog()
		{
			ShowInTaskbar = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
		}

		/// <summary>
		/// The console's resources, used for command texts.
		/// </summary>
		protected ResourceManager ResourceManager
		{
			get { return Properties.Resources.ResourceManager; }
		}

		protected void LogError(Exception ex)
		{
			Logger.Error(Text + ": " + ex.Message, ex);
		}

		protected void ShowErrorMessage(string message)
		{
			MessageDialog.Show(this, message, Text, MessageBoxType.Error);
		}
	}
}
