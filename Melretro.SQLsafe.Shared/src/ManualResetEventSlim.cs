using System;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// A manual-reset event built on a monitor. It may share the lock of another object (a queue),
	/// so that the event's state changes under the same lock as that object.
	/// </summary>
	public sealed class ManualResetEventSlim
	{
		private readonly object syncRoot;
		private bool isSet;
		private bool closed;

		public ManualResetEventSlim()
			: this(false)
		{
		}

		public ManualResetEventSlim(bool initialState)
			: this(initialState, new object())
		{
		}

		public ManualResetEventSlim(bool initialState, object syncRoot)
		{
			ArgumentHelper.AssertNotNull(syncRoot, "syncRoot");
			this.syncRoot = syncRoot;
			this.isSet = initialState;
		}

		public void Set()
		{
			lock (syncRoot)
			{
				isSet = true;
				Monitor.PulseAll(syncRoot);
			}
		}

		public void Reset()
		{
			lock (syncRoot)
			{
				isSet = false;
			}
		}

		/// <summary>Waits until the event is set.</summary>
		public bool WaitOne()
		{
			return WaitOne(Timeout.Infinite);
		}

		/// <summary>Waits up to the given milliseconds; true when the event is set.</summary>
		public bool WaitOne(int millisecondsTimeout)
		{
			lock (syncRoot)
			{
				int start = Environment.TickCount;
				while (!isSet && !closed)
				{
					int remaining = Timeout.Infinite;
					if (millisecondsTimeout != Timeout.Infinite)
					{
						remaining = millisecondsTimeout - unchecked(Environment.TickCount - start);
						if (remaining <= 0)
						{
							return false;
						}
					}
					Monitor.Wait(syncRoot, remaining);
				}
				return isSet;
			}
		}

		/// <summary>Releases every waiter; waits on a closed event return at once.</summary>
		public void Close()
		{
			lock (syncRoot)
			{
				closed = true;
				Monitor.PulseAll(syncRoot);
			}
		}
	}
}
