using System;
using System.IO;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared;

namespace Backup
{
    /// <summary>
    /// One entry of the write cache ring: a fixed-size block of archive bytes filled by the writer
    /// and written to the device by the write thread, with the content-map fixups of the blocks
    /// that start in it.
    /// </summary>
    internal sealed class CACHEENTRY : IDisposable
    {
        private readonly ManagedBufferPool.BufferHandle handle;
        private readonly int capacity;
        private readonly MemoryStream stream;
        private volatile bool pending;

        internal VrContentFixups VrFixups;

        internal CACHEENTRY(ManagedBufferPool pool, CACHEENTRY[] ring, int index, int blockSize)
        {
            ring[index] = this;
            capacity = blockSize;
            handle = pool.GetBuffer(blockSize);
            stream = new MemoryStream(handle.Buffer, 0, blockSize, true, true);
            stream.SetLength(0);
        }

        /// <summary>The bytes of this entry; Length is how much has been filled.</summary>
        internal MemoryStream Stream
        {
            get { return stream; }
        }

        internal long FreeCapacity
        {
            get { return capacity - stream.Position; }
        }

        /// <summary>True while the entry waits for, or is in, the write thread.</summary>
        internal bool Pending
        {
            get { return pending; }
            set { pending = value; }
        }

        internal unsafe void WriteBuffer(byte* source, int offset, int count)
        {
            int position = (int)stream.Position;
            Marshal.Copy((IntPtr)(source + offset), handle.Buffer, position, count);
            if (position + count > stream.Length)
            {
                stream.SetLength(position + count);
            }
            stream.Position = position + count;
        }

        /// <summary>Empties the entry for the next round of the ring.</summary>
        internal void Reset()
        {
            stream.SetLength(0);
            VrFixups = null;
        }

        public void Dispose()
        {
            handle.Free();
        }
    }
}
