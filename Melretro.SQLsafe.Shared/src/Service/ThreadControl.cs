namespace Melretro.SQLsafe.Shared.Service
{
    /// <summary>
    /// Implements a basic model for stopping processess.
    /// </summary>
    public abstract class ThreadControl
    {
        // The state of the service, access only when locking stopLock
        protected bool stopping;
        /// <summary>
        /// Starts as true, so a new instance reports stopped until SetRunning is called.
        /// </summary>
        private bool stopped = true;
        
        // The 'stopping' and 'stopped' locking object.
        protected readonly object stopLock = new object();

        /// <summary>
        /// Gets the value indicating if the service has finished.
        /// </summary>
        /// <value><c>true</c> if the service is stopped; otherwise, <c>false</c>.</value>
        public bool Stopped
        {
            get 
            { 
                bool ret;
                // The lock keeps a read from seeing a state between the two writes in SetRunning
                // or SetStopped.
                lock (stopLock)
                {
                    ret = stopped;
                }
                return ret;
            }
        }

        /// <summary>
        /// Gets the value indicating if the service is stopping.
        /// </summary>
        /// <value><c>true</c> if stopping; otherwise, <c>false</c>.</value>
        public bool Stopping
        {
            get 
            {
                bool ret;
                lock (stopLock)
                {
                    ret = stopping;
                }
                return ret; 
            }
        }

        /// <summary>
        /// Signals the service to stop and exit ASAP.
        /// </summary>
        public virtual void Stop()
        {
            // Only asks for a stop; Stopped stays false until the worker calls SetStopped.
            lock (stopLock)
            {
                stopping = true;
            }
        }

        /// <summary>
        /// Sets the running.
        /// </summary>
        protected void SetRunning()
        {
            // Clears a stop request made before the worker started, so a restart runs rather than
            // leaving at once.
            lock (stopLock)
            {
                stopped = false;
                stopping = false;
            }
        }

        /// <summary>
        /// Sets the stopped.
        /// </summary>
        protected void SetStopped()
        {
            // Clears stopping as well, so the object can be started again through SetRunning.
            lock (stopLock)
            {
                stopped = true;
                stopping = false;
            }
        }
    }
}
