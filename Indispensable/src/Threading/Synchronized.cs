/*
 * Pairs a value with a lock object. Synchronized reads and writes its value under that lock, while
 * ReadOnlySynchronized holds a fixed value. AcquireLock returns a SynchronizedMonitor that enters
 * the lock when built and, on Dispose, pulses all waiters and exits, so it fits a using block. Its
 * Wait and Pulse methods use the same lock and need it held by the calling thread. Passing one
 * syncRoot to several wrappers makes them share a lock.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Indispensable.Threading
{
    interface ISynchronized
    {
        object SyncRoot { get; }

        SynchronizedMonitor AcquireLock();
    }
    interface ISynchronized<T> : ISynchronized
    {
        T Value { get; }
    }

    [Serializable]
    public sealed class ReadOnlySynchronized<T> : ISynchronized<T>
    {
        public ReadOnlySynchronized(T value)
            : this(value, new object())
        {
        }
        /// <summary>
        /// Sharing one syncRoot among wrappers makes them lock together. A null syncRoot makes
        /// AcquireLock fail in Monitor.Enter.
        /// </summary>
        public ReadOnlySynchronized(T value, object syncRoot)
        {
            this.value = value;            
            this.syncRoot = syncRoot;
        }

        public T Value
        {
            // Reads take no lock, since the value is fixed at construction.
            get { return value; }
        }
        public object SyncRoot
        {
            get { return syncRoot; }
        }

        public SynchronizedMonitor AcquireLock()
        {
            return new SynchronizedMonitor(this);
        }

        private readonly object syncRoot;
        private readonly T value;
    }
    [Serializable]
    public class Synchronized<T> : ISynchronized<T>
    {
        public Synchronized()
        {
            this.syncRoot = new object();
            this.value = default(T);
        }
        public Synchronized(T value)
            : this(value, new object())
        {
        }
        public Synchronized(T value, object syncRoot)
        {            
            this.syncRoot = syncRoot;
            this.value = value;
        }

        public T Value
        {
            // Each get or set locks only for that single access, so a read-modify-write needs
            // AcquireLock around it to stay atomic.
            get 
            {
                T tempValue; 
                lock (syncRoot) 
                {
                    tempValue = this.value;
                } 
                return tempValue;
            }
            set 
            { 
                lock (syncRoot) 
                { 
                    this.value = value; 
                } 
            }
        }
        public object SyncRoot
        {
            get { return syncRoot; }
        }

        public SynchronizedMonitor AcquireLock()
        {
            return new SynchronizedMonitor(this);
        }

        private readonly object syncRoot;
        private T value;
    }

    public sealed class SynchronizedMonitor : IDisposable
    {
        /// <summary>
        /// Blocks until the lock is free. Monitor is reentrant, so a thread that already holds the
        /// lock enters again and must dispose each monitor once.
        /// </summary>
        internal SynchronizedMonitor(ISynchronized syncronized)
        {
            this.syncronized = syncronized;

            Monitor.Enter(syncronized.SyncRoot);
        }

        public void Dispose()
        {
            // Any Dispose call after the first does nothing.
            if (this.disposed)
            {
                return;
            }
            this.disposed = true;

            try
            {
                // PulseAll wakes the waiters before the lock is released, and they resume after
                // Exit. If this thread does not hold the lock, PulseAll throws first and Exit is
                // skipped.
                Monitor.PulseAll(this.syncronized.SyncRoot);
                Monitor.Exit(this.syncronized.SyncRoot);
            }
            catch (SynchronizationLockException) // was not locked by this thread
            {
            }
        }

        /// <summary>
        /// Releases the lock, blocks until another thread pulses it, then takes the lock back.
        /// Calling this without holding the lock throws SynchronizationLockException.
        /// </summary>
        public void Wait()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SynchronizedMonitor");
            }

            Monitor.Wait(this.syncronized.SyncRoot);
        }
        /// <summary>
        /// Timeout.Infinite waits without limit. The lock is taken back either way, and whether the
        /// wait timed out is not passed to the caller.
        /// </summary>
        public void Wait(int millisecondsTimeout)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SynchronizedMonitor");
            }

            Monitor.Wait(this.syncronized.SyncRoot, millisecondsTimeout);
        }
        public void Wait(TimeSpan timeout)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SynchronizedMonitor");
            }

            Monitor.Wait(this.syncronized.SyncRoot, timeout);
        }
        /// <summary>
        /// With exitContext true, the synchronization context is left before waiting and re-entered
        /// afterwards.
        /// </summary>
        public void Wait(int millisecondsTimeout, bool exitContext)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SynchronizedMonitor");
            }

            Monitor.Wait(this.syncronized.SyncRoot, millisecondsTimeout, exitContext);
        }
        public void Wait(TimeSpan timeout, bool exitContext)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SynchronizedMonitor");
            }

            Monitor.Wait(this.syncronized.SyncRoot, timeout, exitContext);
        }

        /// <summary>
        /// Wakes one waiting thread, which can run only after this thread releases the lock.
        /// </summary>
        public void Pulse()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SynchronizedMonitor");
            }

            Monitor.Pulse(this.syncronized.SyncRoot);
        }
        public void PulseAll()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SynchronizedMonitor");
            }

            Monitor.PulseAll(this.syncronized.SyncRoot);
        }

        private readonly ISynchronized syncronized;
        /// <summary>
        /// Volatile, so a Dispose on one thread is seen by the Wait or Pulse checks on another.
        /// </summary>
        private volatile bool disposed;
    }
}
