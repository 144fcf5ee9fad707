// Stand-in for Bamboo.Prevalence (not on NuGet), written from the members Shared's StatusManager uses.
namespace Bamboo.Prevalence.Configuration
{
	/// <summary>Process-wide settings of the prevalence engines.</summary>
	public static class PrevalenceSettings
	{
		private static volatile bool _flushAfterCommand = true;

		/// <summary>
		/// When true, the command log is flushed to disk after every command, so a command that returned
		/// survives a crash. When false, the operating system decides when the log reaches the disk.
		/// </summary>
		public static bool FlushAfterCommand
		{
			get { return _flushAfterCommand; }
			set { _flushAfterCommand = value; }
		}
	}
}
