/*
 * Backs a growable file with a System.IO.MemoryMappedFiles mapping and hands out views addressed
 * by raw pointers. Create opens the file with no sharing and builds the object from its handle.
 * Extend lengthens the file and replaces the mapping. CreateView extends first when the requested
 * range runs past the current size, then pins a view accessor's pointer and records it in a static
 * table keyed by that address. ReleaseView uses the table to find, unpin and dispose the accessor.
 * The table is shared by all instances and guarded by a lock. GetAddressOf turns an array index
 * into an address inside the current view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Mmf = System.IO.MemoryMappedFiles;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// Mapping and views, over System.IO.MemoryMappedFiles: a view's address is the pointer of a
    /// view accessor, released by NativeMethods.UnmapViewOfFile.
    /// </summary>
    public partial class MemoryMappedFile
    {
        /// <summary>Windows' allocation granularity; views start on a multiple of it.</summary>
        private const uint DefaultGranularity = 65536;

        /// <summary>
        /// ReleaseView receives only an address, so this table is the sole way back to the accessor
        /// that must be unpinned and disposed.
        /// </summary>
        private static readonly Dictionary<IntPtr, Mmf.MemoryMappedViewAccessor> views = new Dictionary<IntPtr, Mmf.MemoryMappedViewAccessor>();

        private FileStream stream;
        private Mmf.MemoryMappedFile mapping;

        public static MemoryMappedFile Create(string fileName, long initialSize, bool deleteOnClose)
        {
            FileStream file = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096,
                deleteOnClose ? FileOptions.DeleteOnClose : FileOptions.None);
            MemoryMappedFile result = new MemoryMappedFile(file.SafeFileHandle, initialSize);
            result.fileName = fileName;
            return result;
        }

        /// <summary>Grows the file and its mapping to at least newSize bytes.</summary>
        public void Extend(long newSize)
        {
            // A null mapping forces creation even when newSize is not above size.
            if (mapping != null && newSize <= size)
            {
                return;
            }

            if (stream == null)
            {
                stream = new FileStream(fileHandle, FileAccess.ReadWrite);
            }
            // The file only grows here; a larger existing file is kept at its length.
            if (stream.Length < newSize)
            {
                stream.SetLength(newSize);
            }

            Mmf.MemoryMappedFile previous = mapping;
            // The new mapping is created before the old one is disposed, and the final true
            // (leaveOpen) keeps the disposal from closing the shared stream.
            mapping = Mmf.MemoryMappedFile.CreateFromFile(stream, null, newSize, Mmf.MemoryMappedFileAccess.ReadWrite,
                null, HandleInheritability.None, true);
            if (previous != null)
            {
                previous.Dispose();
            }

            size = newSize;
            if (granularity == 0)
            {
                granularity = DefaultGranularity;
            }
        }

        /// <summary>Maps length bytes from offset, growing the file first when needed.</summary>
        public unsafe MappedView CreateView(long offset, int length)
        {
            // With size 100000, offset 98304 and length 4096, the end 102400 exceeds size, so the
            // file grows to 102400 first.
            if (offset + length > size)
            {
                Extend(offset + length);
            }

            Mmf.MemoryMappedViewAccessor accessor = mapping.CreateViewAccessor(offset, length);
            byte* pointer = null;
            // The view itself starts at an aligned position at or below offset, so PointerOffset
            // is added to reach the requested byte.
            accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            pointer += accessor.PointerOffset;
            lock (views)
            {
                // The same address recorded again replaces the earlier accessor.
                views[(IntPtr)pointer] = accessor;
            }

            return new MappedView(this, new MappedViewHandle(pointer, true), offset, length);
        }

        internal static bool ReleaseView(IntPtr address)
        {
            Mmf.MemoryMappedViewAccessor accessor;
            lock (views)
            {
                // An unknown or already released address returns false and touches nothing.
                if (!views.TryGetValue(address, out accessor))
                {
                    return false;
                }
                views.Remove(address);
            }

            // Unpinning happens outside the lock, after removal, so each accessor is released
            // once.
            accessor.SafeMemoryMappedViewHandle.ReleasePointer();
            accessor.Dispose();
            return true;
        }
    }

    public partial class MemoryMappedArray<T>
    {
        /// <summary>Address of element index in the current view, moving the view when needed.</summary>
        protected unsafe void* GetAddressOf(int index)
        {
            EnsureViewIsCurrent(index);
            // The view's file offset is subtracted from the element's file offset (baseOffset plus
            // its offset in the array).
            long offsetInView = baseOffset + GetElementOffset(index) - currentView.Offset;
            return (byte*)currentView.Handle.DangerousGetHandle() + offsetInView;
        }
    }
}
