using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// The native entry points this library calls (compression and encryption contexts, memory,
    /// views, critical sections), done in managed code so that they run on every platform.
    /// A compression context is a block of native memory: algorithm id, then two options.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        private const int CompressionContextSize = 3 * sizeof(int);

        /// <summary>Last error of the calling thread, as GetLastError reports it.</summary>
        [ThreadStatic]
        private static uint lastError;

        internal static void* CreateCompressionContext(Compression compression, int threads, int flags)
        {
            int* context = (int*)malloc(CompressionContextSize);
            context[0] = (int)compression;
            context[1] = threads;
            context[2] = flags;
            return context;
        }

        internal static void ChangeCompressionContext(void* context, Compression compression)
        {
            ((int*)context)[0] = (int)compression;
        }

        internal static void FreeCompressionContext(void* context)
        {
            free(context);
        }

        internal static void FreeEncryptionContext(void* context)
        {
            free(context);
        }

        /// <summary>Key length in bytes of a cipher.</summary>
        internal static int GetEncryptionKeyLength(EncryptionType cipher)
        {
            switch (cipher)
            {
                case EncryptionType.EncryptionRC2Key40:
                    return 5;
                case EncryptionType.EncryptionRC2Key64:
                case EncryptionType.EncryptionDES:
                    return 8;
                case EncryptionType.TripleDES:
                    return 24;
                case EncryptionType.AES_256_SAFE:
                case EncryptionType.AES_256_CAPI:
                    return 32;
                case EncryptionType.None:
                    return 0;
                default:
                    return 16;
            }
        }

        /// <summary>Initialization vector (block) length in bytes of a cipher.</summary>
        internal static int GetInitializationVectorLength(EncryptionType cipher)
        {
            switch (cipher)
            {
                case EncryptionType.EncryptionRC2Key40:
                case EncryptionType.EncryptionRC2Key64:
                case EncryptionType.EncryptionRC2Key128:
                case EncryptionType.EncryptionDES:
                case EncryptionType.TripleDES:
                    return 8;
                case EncryptionType.EncryptionRC4Key128:
                case EncryptionType.None:
                    return 0;
                default:
                    return 16;
            }
        }

        /// <summary>Committed, zeroed memory; null (and the last error set) when it cannot be had.</summary>
        internal static void* VirtualAlloc(void* address, ulong size, uint allocationType, uint protect)
        {
            try
            {
                void* buffer = (void*)Marshal.AllocHGlobal(new IntPtr((long)size));
                ZeroMemory((byte*)buffer, size);
                return buffer;
            }
            catch (OutOfMemoryException)
            {
                lastError = 8; // ERROR_NOT_ENOUGH_MEMORY
                return null;
            }
        }

        internal static bool VirtualFree(void* address, ulong size, uint freeType)
        {
            Marshal.FreeHGlobal((IntPtr)address);
            return true;
        }

        internal static uint GetLastError()
        {
            return lastError;
        }

        /// <summary>Every x86-64 processor has SSE and SSE2; a 32-bit process is not assumed to.</summary>
        internal static bool IsSSEAvailable()
        {
            return Environment.Is64BitProcess;
        }

        internal static bool IsSSE2Available()
        {
            return Environment.Is64BitProcess;
        }

        /// <summary>Releases a view made by MemoryMappedFile.CreateView.</summary>
        internal static bool UnmapViewOfFile(void* address)
        {
            return MemoryMappedFile.ReleaseView((IntPtr)address);
        }

        internal static void* malloc(int size)
        {
            return (void*)Marshal.AllocHGlobal(size);
        }

        internal static void free(void* memory)
        {
            if (memory != null)
            {
                Marshal.FreeHGlobal((IntPtr)memory);
            }
        }

        internal static void InitializeCriticalSection(_RTL_CRITICAL_SECTION* section)
        {
            section->LockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
        }

        internal static void DeleteCriticalSection(_RTL_CRITICAL_SECTION* section)
        {
            if (section->LockHandle != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(section->LockHandle).Free();
                section->LockHandle = IntPtr.Zero;
            }
        }

        private static void ZeroMemory(byte* start, ulong length)
        {
            ulong i = 0;
            for (; i + sizeof(long) <= length; i += sizeof(long))
            {
                *(long*)(start + i) = 0;
            }
            for (; i < length; i++)
            {
                start[i] = 0;
            }
        }
    }
}
