using System;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;

namespace Callbacks
{
    /// <summary>
    /// Runs a pass of a background job of the service on a thread of its own, then again after the
    /// job's interval (or at once when woken), until stopped. A pass that throws is logged and the
    /// next pass runs as planned.
    /// </summary>
    internal sealed class PeriodicWorker : ThreadControl
    {
        private readonly object m_wakeGate = new object();
        private readonly string m_name;
        private readonly string m_failure;
        private readonly ThreadStart m_pass;
        private readonly Func<TimeSpan> m_interval;
        private Thread m_thread;
        private bool m_woken;

        /// <param name="name">Name of the thread.</param>
        /// <param name="failure">What the log says when a pass fails.</param>
        /// <param name="pass">One pass of the job.</param>
        /// <param name="interval">The wait after a pass, read after each pass.</param>
        public PeriodicWorker(string name, string failure, ThreadStart pass, Func<TimeSpan> interval)
        {
            m_name = name;
            m_failure = failure;
            m_pass = pass;
            m_interval = interval;
        }

        public void Start()
        {
            SetRunning();
            m_thread = ThreadSpawner.StartBackground(m_name, Run);
        }

        /// <summary>Runs the next pass now.</summary>
        public void Wake()
        {
            lock (m_wakeGate)
            {
                m_woken = true;
                Monitor.PulseAll(m_wakeGate);
            }
        }

        /// <summary>Stops the job and waits for its pass to end.</summary>
        public void Stop(TimeSpan timeout)
        {
            Stop();
            Wake();
            if (m_thread != null && !m_thread.Join(timeout))
                Logger.WarnFormat("{0} did not stop in time.", m_name);
        }

        private void Run()
        {
            try
            {
                while (!Stopping)
                {
                    try
                    {
                        m_pass();
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorEvent(Logger.EventID.MS_ERROR, m_failure, ex);
                    }

                    TimeSpan interval = m_interval();
                    lock (m_wakeGate)
                    {
                        if (!m_woken && !Stopping)
                            Monitor.Wait(m_wakeGate, interval);
                        m_woken = false;
                    }
                }
            }
            finally
            {
                SetStopped();
            }
        }
    }
}
