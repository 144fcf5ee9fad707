using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Management;

namespace Melretro.SQLsafe.Tests.ManagementService
{
	/// <summary>
	/// The management service started under mono-service as Melretro.SQLsafe.Service.Management/start.sh starts it: its own
	/// registry (MONO_REGISTRY_PATH) and shared path in a temporary folder, free TCP ports, and the
	/// repository connection of the given database on the SQL Server stand-in, and more settings of
	/// its key when given (C# statements on "key"); its event log is Mono's local event log in the
	/// temporary folder. Disposing kills it.
	/// </summary>
	internal sealed class ManagementServiceHost : ServiceProcess
	{
		public ManagementServiceHost(string databaseName, string settings = "")
		{
			WriteRegistry(string.Format(
				@"var root = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@""Software\Melretro\SQLsafe"");
				root.SetValue(""ManagementServiceTcpPort"", {0}, Microsoft.Win32.RegistryValueKind.DWord);
				root.SetValue(""Shared Path"", @""{1}"");
				var key = root.CreateSubKey(""Management Service"");
				key.SetValue(""DatabaseServerInstance"", ""{2}"");
				key.SetValue(""DatabaseName"", ""{5}"");
				key.SetValue(""SecurityModel"", ""User"");
				key.SetValue(""SqlUsername"", ""{3}"");
				key.SetValue(""SqlPassword"", ""{4}"");
				{6}
				key.Close(); root.Close();",
				Port, Folder, TestDatabase.Server, TestDatabase.User, EncryptionHelper.QuickEncrypt(TestDatabase.Password, false), databaseName, settings));

			string bin = AppDomain.CurrentDomain.BaseDirectory;
			ProcessStartInfo start = new ProcessStartInfo("mono-service",
				string.Format("--no-daemon -l:\"{0}\" -d:\"{1}\" \"{2}\"", Path.Combine(Folder, "mgmt.lock"), bin, Path.Combine(bin, "SQLsafeManagementService.exe")));
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Folder;
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, "eventlog");
			try
			{
				Start(start, "The management service", ServiceLog);
				ManagementServiceHelper.RegisterClientRemotingChannel();
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public IManagementServiceManager Manager
		{
			get { return ManagementServiceHelper.GetManagementServiceManagerRemotableObject("127.0.0.1", Port); }
		}

		/// <summary>
		/// Points the service's repository connection (in its registry) at another SQL Server and
		/// waits until the service has taken it.
		/// </summary>
		public void SetRepositoryServer(string server)
		{
			WriteRegistry(string.Format(
				@"var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@""Software\Melretro\SQLsafe\Management Service"");
				key.SetValue(""DatabaseServerInstance"", ""{0}""); key.Close();", server));
			if (!WaitFor(() => Manager.GetManagementServiceConfig().ServerInstance == server, TimeSpan.FromSeconds(15)))
				throw new TimeoutException("The management service did not follow its registry.");
		}

		/// <summary>A SQL Server address where nothing listens: a repository that is down.</summary>
		public static string StoppedServer()
		{
			return "127.0.0.1," + FreePortPair();
		}

		/// <summary>The service's registry value as stored (Mono keeps the registry in files).</summary>
		public string ReadRegistryFile()
		{
			return File.ReadAllText(Path.Combine(Folder, "LocalMachine", "software", "melretro", "sqlsafe", "management service", "values.xml"));
		}

		/// <summary>The texts of the entries of the service's event log, oldest first.</summary>
		public string[] EventLog()
		{
			string folder = Path.Combine(Folder, "eventlog", "Application");
			if (!Directory.Exists(folder))
				return new string[0];
			return Directory.GetFiles(folder, "*.log")
				.OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
				.Select(f => File.ReadAllText(f).Replace("\0", string.Empty))
				.ToArray();
		}

		/// <summary>Runs C# statements (Mono's csharp) against the service's registry.</summary>
		private void WriteRegistry(string code)
		{
			string script = Path.Combine(Folder, "registry.cs");
			File.WriteAllText(script, code);
			ProcessStartInfo start = new ProcessStartInfo("csharp", "\"" + script + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Folder;
			using (Process csharp = Process.Start(start))
			{
				string errors = csharp.StandardError.ReadToEnd() + csharp.StandardOutput.ReadToEnd();
				csharp.WaitForExit();
				if (csharp.ExitCode != 0)
					throw new InvalidOperationException("Could not write the service's registry: " + errors);
			}
			File.Delete(script);
		}

		internal string ServiceLog()
		{
			string log = Path.Combine(Folder, "Log", "SQLsafeManagementService.log");
			return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
		}
	}
}
