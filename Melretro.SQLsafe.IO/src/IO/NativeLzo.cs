/*
 * Compresses and decompresses blocks by calling liblzo2 through P/Invoke. Each call first runs
 * Initialize, which calls lzo_init once per process under a lock. Compress chooses one of three
 * LZO1X-1 entry points from workMemoryBits and uses a per-thread scratch buffer. Decompress uses
 * the bounds-checked decoder. Both pass the free space after targetOffset as capacity and return
 * the length the library writes back, and any nonzero status becomes an InvalidOperationException.
 */
using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// LZO1X-1 of the LZO compression levels, from the LZO library (liblzo2). The levels name the
    /// compressor's dictionary size (2^13 to 2^16 entries); the library has 2^12, 2^14 and 2^15,
    /// and each level takes the nearest of them. Every variant writes the same LZO1X format.
    /// </summary>
    internal static unsafe class NativeLzo
    {
        /// <summary>
        /// DllImport loads this shared object on the first call into any of the imports below.
        /// </summary>
        private const string Library = "liblzo2.so.2";

        /// <summary>Work memory of the largest dictionary: 2^15 pointer-sized entries.</summary>
        private const int WorkMemorySize = 32768 * 8;

        /// <summary>
        /// Guards initialized, so concurrent first calls run lzo_init once.
        /// </summary>
        private static readonly object InitLock = new object();
        private static bool initialized;

        /// <summary>
        /// Each thread gets its own scratch buffer, so concurrent compressions never share it. The
        /// field starts null on every thread, which is why Compress checks it.
        /// </summary>
        [ThreadStatic]
        private static byte[] workMemory;

        /// <summary>
        /// The header's lzo_init passes the caller's type sizes to this exported function.
        /// </summary>
        [DllImport(Library, EntryPoint = "__lzo_init_v2")]
        private static extern int lzo_init(uint version, int sizeofShort, int sizeofInt, int sizeofLong, int sizeofUInt32, int sizeofLzoUInt,
            int sizeofDict, int sizeofCharPointer, int sizeofVoidPointer, int sizeofCallback);

        [DllImport(Library)]
        private static extern int lzo1x_1_12_compress(byte* source, UIntPtr sourceLength, byte* target, ref UIntPtr targetLength, byte* work);

        [DllImport(Library)]
        private static extern int lzo1x_1_compress(byte* source, UIntPtr sourceLength, byte* target, ref UIntPtr targetLength, byte* work);

        [DllImport(Library)]
        private static extern int lzo1x_1_15_compress(byte* source, UIntPtr sourceLength, byte* target, ref UIntPtr targetLength, byte* work);

        /// <summary>
        /// Takes no work memory, so Decompress passes null.
        /// </summary>
        [DllImport(Library)]
        private static extern int lzo1x_decompress_safe(byte* source, UIntPtr sourceLength, byte* target, ref UIntPtr targetLength, void* work);

        /// <summary>Compresses with the dictionary of workMemoryBits (13-16); target must hold count + count / 16 + 67 bytes.</summary>
        internal static int Compress(int workMemoryBits, byte[] source, int offset, int count, byte[] target, int targetOffset)
        {
            Initialize();
            if (workMemory == null)
            {
                workMemory = new byte[WorkMemorySize];
            }
            // Capacity is the room after targetOffset. A 70000-byte target at offset 4 gives
            // 69996, and the library overwrites it with the compressed length.
            UIntPtr length = new UIntPtr((uint)(target.Length - targetOffset));
            int result;
            // Pinning keeps the garbage collector from moving the arrays during the native call.
            fixed (byte* src = source, dst = target, work = workMemory)
            {
                // Bits 13 or lower choose the 2^12 dictionary, 14 chooses the default 2^14
                // variant, and 15 or 16 both reach the 2^15 variant.
                if (workMemoryBits <= 13)
                {
                    result = lzo1x_1_12_compress(src + offset, new UIntPtr((uint)count), dst + targetOffset, ref length, work);
                }
                else if (workMemoryBits == 14)
                {
                    result = lzo1x_1_compress(src + offset, new UIntPtr((uint)count), dst + targetOffset, ref length, work);
                }
                else
                {
                    result = lzo1x_1_15_compress(src + offset, new UIntPtr((uint)count), dst + targetOffset, ref length, work);
                }
            }
            // LZO reports success as 0 and errors as negative codes.
            if (result != 0)
            {
                throw new InvalidOperationException(string.Format("LZO compression failed (error {0}).", result));
            }
            return (int)length.ToUInt32();
        }

        /// <summary>Decompresses into target; returns the number of bytes written.</summary>
        internal static int Decompress(byte[] source, int offset, int count, byte[] target, int targetOffset)
        {
            Initialize();
            // The safe decoder fails rather than writing past this capacity.
            UIntPtr length = new UIntPtr((uint)(target.Length - targetOffset));
            int result;
            fixed (byte* src = source, dst = target)
            {
                result = lzo1x_decompress_safe(src + offset, new UIntPtr((uint)count), dst + targetOffset, ref length, null);
            }
            // The call fails on corrupt input and on output that would not fit in target.
            if (result != 0)
            {
                throw new InvalidOperationException(string.Format("LZO decompression failed (error {0}); the data is corrupt.", result));
            }
            return (int)length.ToUInt32();
        }

        /// <summary>The library's check that it was built for this process's type sizes (lzo_init).</summary>
        private static void Initialize()
        {
            lock (InitLock)
            {
                if (initialized)
                {
                    return;
                }
                // The pointer size also stands in for long, lzo_uint, a dictionary entry and the
                // char and void pointers, and the callback size is six pointers. The library
                // compares these sizes with its own.
                int pointer = IntPtr.Size;
                int result = lzo_init(0x20a0, sizeof(short), sizeof(int), pointer, sizeof(uint), pointer, pointer, pointer, pointer, 6 * pointer);
                if (result != 0)
                {
                    throw new InvalidOperationException(string.Format("The LZO library could not be initialized (error {0}).", result));
                }
                // Only set after success, so a failed initialization is retried on the next call.
                initialized = true;
            }
        }
    }
}
