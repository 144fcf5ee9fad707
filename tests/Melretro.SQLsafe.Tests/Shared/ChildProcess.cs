using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>
	/// Runs a test again in a child process whose MONO_REGISTRY_PATH is a fresh folder: Mono fixes the
	/// registry folder at the first registry access of a process, so it cannot change inside this one.
	/// </summary>
	static class ChildProcess
	{
		const string ChildMarker = "SQLSAFE_SHARED_TEST_CHILD";

		/// <summary>The private registry folder of the child (also its scratch folder).</summary>
		public static string RegistryFolder { get { return Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"); } }

		/// <summary>
		/// In the child, returns true and the test goes on. In this process, runs the calling test in a
		/// child through the same xunit runner (without an AppDomain of its own, so the runner is the
		/// entry assembly, as a program is), asserts it passed, and returns false.
		/// </summary>
		public static bool InChild(Type testClass, [CallerMemberName] string method = null)
		{
			if (Environment.GetEnvironmentVariable(ChildMarker) == "1")
				return true;

			string folder = Path.Combine(Path.GetTempPath(), "sqlsafe-registry-" + Guid.NewGuid().ToString("N"));
			var info = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" -noshadow -noappdomain -method \"{2}.{3}\"",
				Environment.GetCommandLineArgs()[0], testClass.Assembly.Location, testClass.FullName, method))
			{ UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables[ChildMarker] = "1";
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = folder;
			Directory.CreateDirectory(folder);
			Process child = null;
			try
			{
				child = Process.Start(info);
				Task<string> errors = child.StandardError.ReadToEndAsync();
				Task<string> output = child.StandardOutput.ReadToEndAsync();
				Assert.True(child.WaitForExit(120000), "The child test did not end in two minutes.");
				string text = output.Result + errors.Result;
				Assert.True(child.ExitCode == 0 && text.Contains("Total: 1, Errors: 0, Failed: 0"), text);
			}
			finally
			{
				if (child != null)
				{
					if (!child.HasExited)
						child.Kill();
					child.Dispose();
				}
				Directory.Delete(folder, true);
			}
			return false;
		}
	}
}
