/*
 * Sets the shared path to a private folder in a child process, then checks that a CLI logger
 * writes nothing until debug mode is on, drops debug lines above the enabled level, and stops
 * writing once its scope is disposed. The log file is read only after the using block ends.
 */
using System;
using System.IO;
using Melretro.SQLsafe.Shared;
using Microsoft.Win32;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>Logger: a program's log file under the shared path, its debug mode and levels.</summary>
	public class LoggerTests
	{
		[Fact]
		public void ProgramLogsToItsFileInDebugMode()
		{
			// Outside the child process the test returns at once.
			if (!ChildProcess.InChild(GetType())) return;
			using (RegistryKey root = Registry.LocalMachine.CreateSubKey(@"Software\Melretro\SQLsafe"))
				root.SetValue("Shared Path", ChildProcess.RegistryFolder);
			// The file is named after the host program xunit.console, not the "SQLsafeCmd" passed
			// to Initialize.
			string file = Path.Combine(ChildProcess.RegistryFolder, "Log", "xunit.console.log");

			using (Logger.Initialize(Logger.EventApplication.CLI, "SQLsafeCmd", false, false, false))
			{
				Logger.Debug("before debug mode");
				// Before SetDebugMode a debug line creates no file at all.
				Assert.False(File.Exists(file));
				Logger.SetDebugMode(DebugFlag.ServiceLevel1, 0, new ByteSize(1, ByteSizeUnit.Mebibyte));
				Assert.True(Logger.IsEnabled(DebugFlag.ServiceLevel1));
				Assert.False(Logger.IsEnabled(DebugFlag.ServiceLevel2));
				Logger.Debug("debug line");
				Logger.Debug(DebugFlag.ServiceLevel2, "level 2 line");
				Logger.InfoFormat("info {0}", "line");
				Logger.Warn("warn line");
				Logger.Error("error line", new InvalidOperationException("boom"));
			}
			// Written after disposal, this line must be missing from the file.
			Logger.Debug("after the scope");

			string log = File.ReadAllText(file);
			Assert.Contains("Logging of xunit.console version", log);
			// Each level has its own marker: "| |" debug, "|i|" info, "|!|" warn, "|x|" error.
			Assert.Contains("| | debug line", log);
			Assert.Contains("|i| info line", log);
			Assert.Contains("|!| warn line", log);
			Assert.Contains("|x| error line", log);
			Assert.Contains("boom", log);
			Assert.DoesNotContain("before debug mode", log);
			Assert.DoesNotContain("level 2 line", log);
			Assert.DoesNotContain("after the scope", log);
		}
	}
}
