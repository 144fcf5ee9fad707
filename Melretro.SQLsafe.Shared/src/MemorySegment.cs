using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A view of a block of native memory: a pointer and a size. Subclasses decide what
    /// disposing gives back (a pool buffer, a pinned array, a lock); the base owns nothing.
    /// </summary>
    public class MemorySegment : IDisposable
    {
        /// <summary>A segment of no memory.</summary>
        public static MemorySegment Empty
        {
            get { return new MemorySegment(IntPtr.Zero, 0); }
        }

        private readonly IntPtr ptr;
        private int size;
        private bool disposed;

        public MemorySegment(IntPtr ptr, int size)
        {
            ArgumentHelper.AssertNotOutOfRange(size, 0, int.MaxValue, "size");
            this.ptr = ptr;
            this.size = size;
        }

        ~MemorySegment()
        {
            Dispose(false);
        }

        public IntPtr Ptr
        {
            get { return ptr; }
        }

        public unsafe byte* BytePtr
        {
            get { return (byte*)ptr.ToPointer(); }
        }

        public int Size
        {
            get { return size; }
        }

        protected bool IsDisposed
        {
            get { return disposed; }
        }

        /// <summary>
        /// Narrows the segment to its first newSize bytes and returns it. The memory behind it is
        /// unchanged.
        /// </summary>
        public MemorySegment Shrink(int newSize)
        {
            ArgumentHelper.AssertNotOutOfRange(newSize, 0, size, "newSize");
            size = newSize;
            return this;
        }

        /// <summary>Same as Dispose.</summary>
        public void Release()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            disposed = true;
        }
    }

    /// <summary>
    /// A segment of native memory allocated for it and freed when it is disposed or finalized;
    /// the garbage collector is told about the allocation.
    /// </summary>
    public class GCMemorySegment : MemorySegment
    {
        private IntPtr allocation;
        private readonly int allocatedSize;
        private readonly object lockObject = new object();

        public GCMemorySegment(int size)
            : this(Allocate(size), size)
        {
        }

        private GCMemorySegment(IntPtr allocation, int size)
            : base(allocation, size)
        {
            this.allocation = allocation;
            this.allocatedSize = size;
        }

        private static IntPtr Allocate(int size)
        {
            ArgumentHelper.AssertNotOutOfRange(size, 0, int.MaxValue, "size");
            IntPtr memory = Marshal.AllocHGlobal(Math.Max(size, 1));
            if (size > 0)
            {
                GC.AddMemoryPressure(size);
            }
            return memory;
        }

        protected override void Dispose(bool disposing)
        {
            lock (lockObject)
            {
                if (allocation != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(allocation);
                    allocation = IntPtr.Zero;
                    if (allocatedSize > 0)
                    {
                        GC.RemoveMemoryPressure(allocatedSize);
                    }
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A managed byte array pinned for as long as the segment lives.
    /// </summary>
    public class PinnedMemorySegment : MemorySegment
    {
        private readonly byte[] buffer;
        private GCHandle handle;
        private readonly object lockObject = new object();

        public PinnedMemorySegment(byte[] buffer)
            : this(buffer, GCHandle.Alloc(buffer, GCHandleType.Pinned))
        {
        }

        private PinnedMemorySegment(byte[] buffer, GCHandle handle)
            : base(handle.AddrOfPinnedObject(), buffer.Length)
        {
            this.buffer = buffer;
            this.handle = handle;
        }

        public byte[] Buffer
        {
            get { return buffer; }
        }

        protected override void Dispose(bool disposing)
        {
            lock (lockObject)
            {
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
            }
            base.Dispose(disposing);
        }
    }
}
