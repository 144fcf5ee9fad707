using System;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.Output
{
	/// <summary>
	/// Diagnostic output of the command line tools, written to the standard error stream so it stays
	/// apart from the command's own output.
	/// </summary>
	public static class Trace
	{
		/// <summary>Writes an error and the exception that caused it.</summary>
		public static void Error(string message, Exception e)
		{
			if (e == null)
				Console.Error.WriteLine("Error: {0}", message);
			else
				Console.Error.WriteLine("Error: {0} {1}", message, e.Message);
		}
	}
}
