// Stand-in for Bamboo.Prevalence (not on NuGet), written from the members Shared's StatusManager uses.
using System;
using System.Threading;

namespace Bamboo.Prevalence.Util
{
	/// <summary>Takes a snapshot of an engine at a fixed interval, then applies a cleanup policy; Dispose stops it.</summary>
	public sealed class SnapshotTaker : IDisposable
	{
		private readonly PrevalenceEngine _engine;
		private readonly ICleanUpPolicy _cleanUpPolicy;
		private readonly Timer _timer;

		public SnapshotTaker(PrevalenceEngine engine, TimeSpan period, ICleanUpPolicy cleanUpPolicy)
		{
			if (engine == null) throw new ArgumentNullException("engine");
			_engine = engine;
			_cleanUpPolicy = cleanUpPolicy;
			_timer = new Timer(OnTimer, null, period, period);
		}

		private void OnTimer(object state)
		{
			try
			{
				_engine.TakeSnapshot();
				if (_cleanUpPolicy != null)
					_cleanUpPolicy.Cleanup(_engine);
			}
			catch (Exception e)
			{
				// Runs on a timer thread: an escaping exception would end the process.
				_engine.ReportFailure(e);
			}
		}

		public void Dispose()
		{
			_timer.Dispose();
		}
	}
}
