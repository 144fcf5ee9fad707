using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Melretro.SQLsafe.Tests
{
	/// <summary>
	/// A service of the product run in its own process for the tests, with a temporary folder and a
	/// free pair of TCP ports; disposing kills it and removes the folder.
	/// </summary>
	public abstract class ServiceProcess : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "sqlsafe-service-" + Guid.NewGuid().ToString("N"));
		public readonly int Port = FreePortPair();
		private Process process;

		protected ServiceProcess()
		{
			Directory.CreateDirectory(Folder);
		}

		/// <summary>
		/// Starts the service and waits until it listens on Port; name and log (its log text) go into
		/// the error when it exits or does not listen within a minute.
		/// </summary>
		protected void Start(ProcessStartInfo start, string name, Func<string> log)
		{
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			process = Process.Start(start);
			process.OutputDataReceived += delegate { };
			process.ErrorDataReceived += delegate { };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			bool listening = WaitFor(delegate
			{
				if (process.HasExited)
					throw new InvalidOperationException(name + " exited with code " + process.ExitCode + ". " + log());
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
				throw new TimeoutException(name + " did not start listening on port " + Port + ". " + log());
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

		/// <summary>A port p (within the services' 1024..49151) with p and p + 1 both free.</summary>
		public static int FreePortPair()
		{
			Random random = new Random(Guid.NewGuid().GetHashCode());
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

		public virtual void Dispose()
		{
			try
			{
				if (process != null && !process.HasExited)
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
	}
}
