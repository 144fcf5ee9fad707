// Stand-in for Bamboo.Prevalence (not on NuGet), written from the members Shared's StatusManager uses:
// a working prevalence engine that keeps a snapshot of the system plus a log of the commands run since.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Bamboo.Prevalence.Attributes;
using Bamboo.Prevalence.Configuration;
using Bamboo.Prevalence.Implementation;

namespace Bamboo.Prevalence
{
	/// <summary>
	/// Keeps a prevalent system in memory and durable on disk: every command is appended to a command log
	/// before it runs, <see cref="TakeSnapshot"/> writes the whole system, and a new engine over the same
	/// directory rebuilds the system from the newest snapshot plus the command logs written after it.
	/// </summary>
	public class PrevalenceEngine
	{
		private readonly object _lock = new object();
		private readonly string _prevalenceBase;
		private readonly Type _systemType;
		private readonly object _system;
		private readonly MarshalByRefObject _proxy;
		private readonly BinaryFormatter _formatter = new BinaryFormatter();

		private long _logNumber;
		private FileStream _log;
		/// <summary>Set when a command could not be written; journaling stays off until the next snapshot.</summary>
		private bool _journalFailed;

		/// <summary>Raised when a command could not be written to the command log.</summary>
		public event PrevalenceFailureEventHandler Failure;

		internal PrevalenceEngine(Type systemType, string prevalenceBase)
		{
			if (systemType == null) throw new ArgumentNullException("systemType");
			if (prevalenceBase == null) throw new ArgumentNullException("prevalenceBase");
			if (!typeof(MarshalByRefObject).IsAssignableFrom(systemType))
				throw new ArgumentException("A transparent prevalent system must derive from MarshalByRefObject.", "systemType");

			_systemType = systemType;
			_prevalenceBase = prevalenceBase;
			Directory.CreateDirectory(prevalenceBase);

			long snapshot = PrevalenceFiles.LatestSnapshot(prevalenceBase);
			_system = snapshot == 0 ? Activator.CreateInstance(systemType, true) : ReadSnapshot(snapshot);
			foreach (long number in PrevalenceFiles.List(prevalenceBase, PrevalenceFiles.CommandLogExtension))
			{
				if (number >= snapshot)
					Replay(PrevalenceFiles.GetCommandLogPath(prevalenceBase, number));
			}

			OpenLog(PrevalenceFiles.Highest(prevalenceBase) + 1);
			_proxy = (MarshalByRefObject)new TransparentSystemProxy(this, systemType).GetTransparentProxy();
			AppDomain.CurrentDomain.ProcessExit += delegate { FlushLog(); };
		}

		/// <summary>The system; calls on it go through the engine and are journaled.</summary>
		public object PrevalentSystem
		{
			get { return _proxy; }
		}

		/// <summary>The directory that holds the snapshots and command logs.</summary>
		public string PrevalenceBase
		{
			get { return _prevalenceBase; }
		}

		/// <summary>
		/// Writes the whole system to a new snapshot and starts a new command log, so the logs before it are
		/// no longer needed to rebuild the system (a cleanup policy may then delete them).
		/// </summary>
		public void TakeSnapshot()
		{
			lock (_lock)
			{
				long number = _logNumber + 1;
				CloseLog();
				string path = PrevalenceFiles.GetSnapshotPath(_prevalenceBase, number);
				string temp = path + ".tmp";
				using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					_formatter.Serialize(stream, _system);
					stream.Flush(true);
				}
				if (File.Exists(path))
					File.Delete(path);
				File.Move(temp, path);
				OpenLog(number);
				_journalFailed = false;
			}
		}

		/// <summary>Called by the proxy for every method call on the system.</summary>
		internal object ExecuteCall(MethodBase method, object[] args)
		{
			lock (_lock)
			{
				if (IsCommand(method) && !_journalFailed)
				{
					try
					{
						WriteCommand(new MethodCallCommand(method, args));
					}
					catch (Exception e)
					{
						_journalFailed = true;
						OnFailure(e);
					}
				}
				return method.Invoke(_system, args);
			}
		}

		private static bool IsCommand(MethodBase method)
		{
			Type declaring = method.DeclaringType;
			if (declaring == typeof(object) || declaring == typeof(MarshalByRefObject))
				return false;
			return !method.IsDefined(typeof(PassThroughAttribute), true);
		}

		private void WriteCommand(MethodCallCommand command)
		{
			// Serialized in memory first, so a command that cannot be serialized leaves no partial record.
			using (MemoryStream buffer = new MemoryStream())
			{
				_formatter.Serialize(buffer, command);
				buffer.WriteTo(_log);
			}
			if (PrevalenceSettings.FlushAfterCommand)
				_log.Flush(true);
		}

		private void OnFailure(Exception e)
		{
			PrevalenceFailureEventHandler handler = Failure;
			if (handler != null)
				handler(this, new PrevalenceFailureEventArgs(e));
		}

		/// <summary>Raised by <see cref="Util.SnapshotTaker"/> when a scheduled snapshot fails.</summary>
		internal void ReportFailure(Exception e)
		{
			OnFailure(e);
		}

		private object ReadSnapshot(long number)
		{
			using (FileStream stream = File.OpenRead(PrevalenceFiles.GetSnapshotPath(_prevalenceBase, number)))
			{
				object system = _formatter.Deserialize(stream);
				if (!_systemType.IsInstanceOfType(system))
					throw new SerializationException("The snapshot does not hold a " + _systemType.FullName + ".");
				return system;
			}
		}

		private void Replay(string path)
		{
			using (FileStream stream = File.OpenRead(path))
			{
				while (stream.Position < stream.Length)
				{
					MethodCallCommand command;
					try
					{
						command = (MethodCallCommand)_formatter.Deserialize(stream);
					}
					catch (SerializationException)
					{
						// A record cut short by a crash while it was written: it never ran.
						break;
					}
					catch (EndOfStreamException)
					{
						break;
					}

					try
					{
						command.Execute(_system);
					}
					catch (TargetInvocationException)
					{
						// The call failed the same way when it first ran; its effects up to the failure are kept.
					}
				}
			}
		}

		private void OpenLog(long number)
		{
			_logNumber = number;
			_log = new FileStream(PrevalenceFiles.GetCommandLogPath(_prevalenceBase, number),
				FileMode.Append, FileAccess.Write, FileShare.Read);
		}

		private void CloseLog()
		{
			if (_log != null)
			{
				_log.Flush(true);
				_log.Close();
				_log = null;
			}
		}

		private void FlushLog()
		{
			lock (_lock)
			{
				try
				{
					if (_log != null)
						_log.Flush(true);
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
