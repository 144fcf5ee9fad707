using System;
using System.Collections.Generic;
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
		const string ChildMarker = "SQLSAFE_TEST_CHILD";

		/// <summary>True in the child process.</summary>
		public static bool IsChild { get { return Environment.GetEnvironmentVariable(ChildMarker) == "1"; } }

		/// <summary>The private registry folder of the child (also its scratch folder).</summary>
		public static string RegistryFolder { get { return Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"); } }

		/// <summary>
		/// In the child, returns true and the test goes on. In this process, runs the calling test in a
		/// child (see Run) and returns false.
		/// </summary>
		public static bool InChild(Type testClass, [CallerMemberName] string method = null)
		{
			if (IsChild)
				return true;

			string folder = Path.Combine(Path.GetTempPath(), "sqlsafe-registry-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				Run(testClass, method, new Dictionary<string, string> { { "MONO_REGISTRY_PATH", folder } });
			}
			finally
			{
				Directory.Delete(folder, true);
			}
			return false;
		}

		/// <summary>
		/// Runs the test in a child through the same xunit runner (without an AppDomain of its own, so
		/// the runner is the entry assembly, as a program is), with the given environment, and asserts
		/// it passed.
		/// </summary>
		public static void Run(Type testClass, string method, IDictionary<string, string> environment)
		{
			var info = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" -noshadow -noappdomain -method \"{2}.{3}\"",
				Environment.GetCommandLineArgs()[0], testClass.Assembly.Location, testClass.FullName, method))
			{ UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables[ChildMarker] = "1";
			foreach (KeyValuePair<string, string> pair in environment)
				info.EnvironmentVariables[pair.Key] = pair.Value;
			using (Process child = Process.Start(info))
			{
				try
				{
					Task<string> errors = child.StandardError.ReadToEndAsync();
					Task<string> output = child.StandardOutput.ReadToEndAsync();
					Assert.True(child.WaitForExit(120000), "The child test did not end in two minutes.");
					string text = output.Result + errors.Result;
					// The runner's summary tells the result: Mono 6.8 sometimes aborts at exit while it
					// stops the background threads, after the summary is written.
					Assert.True(text.Contains("Total: 1, Errors: 0, Failed: 0"), text);
				}
				finally
				{
					if (!child.HasExited)
						child.Kill();
				}
			}
		}
	}
}
