/*
 * Holds the state of a background thread that writes through a TextWriter, and stops that thread
 * and closes the writer when disposed. Dispose clears the running flag, pulses signalLock to wake
 * a thread waiting on it, joins the thread, then closes the writer and discards any exception from
 * closing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DecompressionFilters;
using Backup;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace BackupTasks
{
	internal sealed partial class BackgroundLogWriter : IDisposable
	{
		[ThreadStatic]
		private static Stopwatch threadTimer = new Stopwatch();

		private Thread writerThread;

		private TextWriter writer;

		private readonly object syncRoot = new object();

		private WriteStatus status;

		private Stopwatch stopwatch = new Stopwatch();

		private volatile bool isRunning = true;

		[ThreadStatic]
		private static CompressionLevel threadCompressionLevel;

		private readonly object signalLock = new object();

		private volatile CompressionLevel currentCompressionLevel;

		private TimeSpan flushInterval = TimeSpan.FromMilliseconds(1000.0);

		[ThreadStatic]
		private static Stopwatch threadStopwatch;

		[ThreadStatic]
		private static int threadCounter;

		private int randomSeed;

		private CompressionLevel lastCompressionLevel;

		private readonly BackupOperation operation;

		private Exception lastException = null;

		private static volatile uint instanceCounter;

		private BackgroundLogWriter(CompressionLevel compressionLevel, BackupOperation backupOperation)
		{
			Random random = new Random();
			// Next(255) returns 0 to 254, so the seed ranges from 1 to 255 and is never zero.
			randomSeed = random.Next(255) + 1;
			operation = backupOperation;
			SetInitialCompressionLevel(compressionLevel);
		}

		public override string ToString()
		{
			// Before any status is set, this returns an empty string instead of throwing.
			if (status == null)
			{
				return string.Empty;
			}
			return status.ToString();
		}

		public void Dispose()
		{
			if (writerThread != null)
			{
				// Cleared before the pulse so a woken thread sees the stop request; volatile makes
				// the write visible across threads.
				isRunning = false;
				lock (signalLock)
				{
					Monitor.Pulse(signalLock);
				}
				// Join blocks until the thread ends, so the writer is closed only afterwards.
				writerThread.Join();
				writerThread = null;
			}
			try
			{
				if (writer != null)
				{
					writer.Close();
					writer.Dispose();
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
