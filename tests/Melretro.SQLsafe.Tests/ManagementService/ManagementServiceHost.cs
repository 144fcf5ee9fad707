using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Management;

namespace Melretro.SQLsafe.Tests.ManagementService
{
	/// <summary>
	/// The management service started under mono-service as 009_Melretro/start.sh starts it: its own
	/// registry (MONO_REGISTRY_PATH) and shared path in a temporary folder, free TCP ports, and the
	/// repository connection of the given database on the SQL Server stand-in. Disposing kills it.
	/// </summary>
	internal sealed class ManagementServiceHost : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "mgmt-test-" + Guid.NewGuid().ToString("N"));
		public readonly int Port = FreePortPair();
		private readonly Process process;

		public ManagementServiceHost(string databaseName)
		{
			Directory.CreateDirectory(Folder);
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
				key.Close(); root.Close();",
				Port, Folder, TestDatabase.Server, TestDatabase.User, EncryptionHelper.QuickEncrypt(TestDatabase.Password, false), databaseName));

			string bin = AppDomain.CurrentDomain.BaseDirectory;
			ProcessStartInfo start = new ProcessStartInfo("mono-service",
				string.Format("--no-daemon -l:\"{0}\" -d:\"{1}\" \"{2}\"", Path.Combine(Folder, "mgmt.lock"), bin, Path.Combine(bin, "SQLsafeManagementService.exe")));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Folder;
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			process = Process.Start(start);
			process.OutputDataReceived += delegate { };
			process.ErrorDataReceived += delegate { };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			try
			{
				WaitUntilListening();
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

		/// <summary>Waits until the condition holds; false when it did not within the time.</summary>
		public static bool WaitFor(Func<bool> condition, TimeSpan time)
		{
			DateTime end = DateTime.UtcNow + time;
			while (!condition())
			{
				if (DateTime.UtcNow > end)
					return false;
				Thread.Sleep(250);
			}
			return true;
		}

		public void Dispose()
		{
			try
			{
				if (!process.HasExited)
				{
					Process.Start("kill", process.Id.ToString()).WaitForExit();
					if (!process.WaitForExit(15000))
						process.Kill();
				}
			}
			catch (InvalidOperationException)
			{
			}
			try
			{
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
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

		private void WaitUntilListening()
		{
			bool listening = WaitFor(delegate
			{
				if (process.HasExited)
					throw new InvalidOperationException("The management service exited with code " + process.ExitCode + ". " + ServiceLog());
				try
				{
					using (TcpClient client = new TcpClient())
					{
						client.Connect(IPAddress.Loopback, Port);
						return true;
					}
				}
				catch (SocketException)
				{
					return false;
				}
			}, TimeSpan.FromSeconds(60));
			if (!listening)
				throw new TimeoutException("The management service did not start listening on port " + Port + ". " + ServiceLog());
		}

		private string ServiceLog()
		{
			string log = Path.Combine(Folder, "Log", "SQLsafeManagementService.log");
			return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
		}

		/// <summary>A port p (within the service's 1024..49151) with p and p + 1 both free.</summary>
		private static int FreePortPair()
		{
			Random random = new Random();
			while (true)
			{
				int port = random.Next(20000, 48000);
				if (IsFree(port) && IsFree(port + 1))
					return port;
			}
		}

		private static bool IsFree(int port)
		{
			try
			{
				TcpListener listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
				listener.Stop();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
