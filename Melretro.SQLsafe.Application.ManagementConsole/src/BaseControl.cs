using System.ComponentModel;
using System.Windows.Forms;
using Indispensable.Mvc;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Base of the console's views and panels: gives them the application model and the
	/// application-level dispatch controller on which the main window registers its commands.
	/// </summary>
	public class BaseControl : UserControl
	{
		/// <summary>
		/// The application model; null when the control is built by a designer.
		/// </summary>
		protected ApplicationModel model;

		public BaseControl()
		{
			if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
			{
				model = ApplicationModel.Instance;
			}
		}

		/// <summary>
		/// The application-level dispatch controller (the main window's).
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DispatchController<string> DispatchController
		{
			get { return DispatchController<string>.DefaultInstance; }
		}
	}
}
