using System;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Starts named background threads. A name that begins with '@' is taken as relative to the
    /// calling thread, so worker names show which operation they belong to.
    /// </summary>
    public static class ThreadSpawner
    {
        /// <summary>
        /// A name starting with '@' is appended to the current thread's name (when it has one);
        /// any other name is returned as given.
        /// </summary>
        public static string BuildThreadName(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] != '@')
            {
                return name;
            }
            string parent = Thread.CurrentThread.Name;
            return string.IsNullOrEmpty(parent) ? name.Substring(1) : parent + name;
        }

        public static Thread StartBackground(string name, ThreadStart start)
        {
            return StartBackground(name, ThreadPriority.Normal, start);
        }

        public static Thread StartBackground(string name, ThreadPriority priority, ThreadStart start)
        {
            ArgumentHelper.AssertNotNull(start, "start");
            Thread thread = CreateThread(name, priority, new Thread(start));
            thread.Start();
            return thread;
        }

        public static Thread StartBackground(string name, ParameterizedThreadStart start, object parameter)
        {
            return StartBackground(name, ThreadPriority.Normal, start, parameter);
        }

        public static Thread StartBackground(string name, ThreadPriority priority, ParameterizedThreadStart start, object parameter)
        {
            ArgumentHelper.AssertNotNull(start, "start");
            Thread thread = CreateThread(name, priority, new Thread(start));
            thread.Start(parameter);
            return thread;
        }

        /// <summary>Runs worker(argument) on a new background thread.</summary>
        public static Thread StartBackground<T>(string name, ThreadPriority priority, Action<T> worker, T argument)
        {
            ArgumentHelper.AssertNotNull(worker, "worker");
            return StartBackground(name, priority, delegate { worker(argument); });
        }

        private static Thread CreateThread(string name, ThreadPriority priority, Thread thread)
        {
            thread.Name = BuildThreadName(name);
            thread.IsBackground = true;
            thread.Priority = priority;
            return thread;
        }
    }
}
