using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Describes the concurrency options of a task.
    /// </summary>
    public sealed class ThreadCountDescriptor : IComparable<ThreadCountDescriptor>
    {
        /// <summary>
        /// Gets the auto setting descriptor.
        /// </summary>
        public static readonly ThreadCountDescriptor Auto = new ThreadCountDescriptor(0);
        /// <summary>
        /// 0 means "Auto" (see ToString). FromInt does not check the range, so negative values are
        /// accepted.
        /// </summary>
        private readonly int threadCount;

        private ThreadCountDescriptor(int threadCount) { this.threadCount = threadCount; }
        /// <summary>
        /// Gets the maximum number of database the same time would be processed.
        /// </summary>
        /// <value>The number of simultaneous running threads.</value>
        public int ThreadCount
        {
            get { return threadCount; }
        }

        /// <summary>
        /// Converts an integer to thread concurrency descriptor.
        /// </summary>
        /// <param name="threadCount">The thread count.</param>
        /// <returns>The corresponding concurrency descriptor</returns>
        public static ThreadCountDescriptor FromInt(int threadCount) { return new ThreadCountDescriptor(threadCount); }

        /// <summary>
        /// Returns a list with all selectable options, optionally adding a member that is not part of the list.
        /// </summary>
        /// <param name="preset">The preset.</param>
        /// <returns>The list of descriptors.</returns>
        public static ThreadCountDescriptor[] GetList(ThreadCountDescriptor preset)
        {
            // The fixed choices are Auto, 1, 2, 4, then steps of 4 up to 32.
            List<ThreadCountDescriptor> list = new List<ThreadCountDescriptor>();
            list.Add(ThreadCountDescriptor.Auto);
            list.Add(ThreadCountDescriptor.FromInt(1));
            list.Add(ThreadCountDescriptor.FromInt(2));
            list.Add(ThreadCountDescriptor.FromInt(4));
            list.Add(ThreadCountDescriptor.FromInt(8));
            list.Add(ThreadCountDescriptor.FromInt(12));
            list.Add(ThreadCountDescriptor.FromInt(16));
            list.Add(ThreadCountDescriptor.FromInt(20));
            list.Add(ThreadCountDescriptor.FromInt(24));
            list.Add(ThreadCountDescriptor.FromInt(28));
            list.Add(ThreadCountDescriptor.FromInt(32));
            // Equals compares counts, so a preset equal to a listed value is not added twice. For
            // example, a preset of 6 is added and sorted between 4 and 8.
            if (preset != null && ! list.Contains(preset)) list.Add(preset);
            list.Sort();

            return list.ToArray();
        }

        public override int GetHashCode() { return threadCount.GetHashCode(); }

        public override bool Equals(object obj)
        {
            if (obj is ThreadCountDescriptor) return threadCount.Equals(((ThreadCountDescriptor)obj).threadCount);
            // Also equal to a boxed int with the same count, but int.Equals does not return true
            // in the other direction, so the equality is not symmetric.
            if (obj is int) return threadCount.Equals((int)obj);
            return false;
        }

        public override string ToString() { return ToString(threadCount); }

        public static string ToString(int threadCount)
        {
            switch (threadCount)
            {
                default: return threadCount.ToString();
                case 0: return "Auto";
            }
        }

        int IComparable<ThreadCountDescriptor>.CompareTo(ThreadCountDescriptor other)
        {
            // Subtraction is safe for the listed values but could overflow for counts near the int
            // limits. A null other sorts first.
            if (other != null) return threadCount - other.threadCount;
            return 1;
        }
    }
}
