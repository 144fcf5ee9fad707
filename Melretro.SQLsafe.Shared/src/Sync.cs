using System;
using Indispensable.Threading;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A value guarded by its own lock. It is <see cref="Synchronized{T}"/> with the product's
    /// name for it, plus <see cref="SyncValue"/> and conversions to and from the value.
    /// </summary>
    [Serializable]
    public class Sync<T> : Synchronized<T>
    {
        public Sync()
        {
        }

        public Sync(T value)
            : base(value)
        {
        }

        /// <summary>
        /// Passing a shared syncRoot lets several holders be locked together.
        /// </summary>
        public Sync(T value, object syncRoot)
            : base(value, syncRoot)
        {
        }

        /// <summary>
        /// Reads or writes the value while holding SyncRoot.
        /// </summary>
        public T SyncValue
        {
            get
            {
                lock (SyncRoot)
                {
                    return Value;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    Value = value;
                }
            }
        }

        public static implicit operator Sync<T>(T value)
        {
            return new Sync<T>(value);
        }

        public static implicit operator T(Sync<T> sync)
        {
            return sync == null ? default(T) : sync.SyncValue;
        }
    }
}
