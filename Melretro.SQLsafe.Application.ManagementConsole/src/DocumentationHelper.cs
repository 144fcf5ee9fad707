using System;
using System.IO;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Opens topics of the console's help file (SQLsafe.chm beside the program).
	/// </summary>
	public static class DocumentationHelper
	{
		public const string HelpFileName = "SQLsafe.chm";

		public static string HelpFilePath
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, HelpFileName); }
		}

		/// <summary>
		/// Opens a topic, given by its path inside the help file (e.g. "SQLsafe Help\\X.htm").
		/// </summary>
		public static void ShowHelp(Control parent, string topic)
		{
			try
			{
				if (!File.Exists(HelpFilePath))
				{
					Logger.Warn("Help file " + HelpFilePath + " is not installed; topic " + topic + " not shown.");
					return;
				}
				Help.ShowHelp(parent, HelpFilePath, HelpNavigator.Topic, topic);
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to show help topic " + topic + ": " + ex.Message, ex);
			}
		}
	}
}
