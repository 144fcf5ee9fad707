using System;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Starts the management console.
	/// </summary>
	internal static class Program
	{
		internal const string ApplicationName = "SQLsafe Management Console";

		[STAThread]
		private static void Main()
		{
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
			// Like the services: Info and above go to the event log under the console's event ids.
			Logger.Initialize(Logger.EventApplication.ManagementConsole, ApplicationName, true, false, true);

			ApplicationModel model = ApplicationModel.Instance;
			try
			{
				using (var mainForm = new MainForm())
				{
					model.MainForm = mainForm;
					model.InitializeApplication();
					model.OnApplicationInitializationComplete();
					System.Windows.Forms.Application.Run(mainForm);
				}
			}
			finally
			{
				model.Shutdown();
			}
		}
	}
}
