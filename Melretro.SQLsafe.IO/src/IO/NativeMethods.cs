using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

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

        /// <summary>
        /// The algorithm and level a block is compressed with, as its block header names it. The
        /// levels of versions before 3.0 map as archives of those versions are read (NRV to LZO,
        /// zlib fast and small to zlib 1 and 6, bzip2 to bzip2 2). No processor load is measured
        /// here, so each adaptive level runs at one fixed level: iSpeed as LZO, iSize as zlib 9,
        /// and the numbered adaptive levels as the four levels before 3.0.
        /// </summary>
        internal static CompressionLevel GetEffectiveLevel(Compression compression, int level)
        {
            switch (compression)
            {
                case Compression.None:
                    return BackupArchiveScribe.ParseCompressionLevel((byte)level);
                case Compression.AdaptivePID:
                    if (level <= 1)
                    {
                        return CompressionLevel.__INTERNAL_14_3;
                    }
                    return level == 2 ? CompressionLevel.Vendor_2_9 : GetEffectiveLevel(Compression.None, level - 2);
                default:
                    return (CompressionLevel)((int)compression << 8 | level);
            }
        }

        /// <summary>
        /// Compresses count bytes into target with the context's algorithm at level. Data that does
        /// not get smaller is stored as it is (used is then None). Returns the stored length;
        /// target must hold count + count / 16 + 67 bytes.
        /// </summary>
        internal static int Compress(void* context, int level, byte[] source, int offset, int count, byte[] target, int targetOffset, out CompressionLevel used)
        {
            used = GetEffectiveLevel((Compression)((int*)context)[0], level);
            int algorithm = (int)used >> 8;
            int length = -1;
            if (algorithm == (int)Compression.Vendor_2)
            {
                Deflater deflater = new Deflater((int)used & 0xFF);
                deflater.SetInput(source, offset, count);
                deflater.Finish();
                length = 0;
                while (!deflater.IsFinished && targetOffset + length < target.Length)
                {
                    length += deflater.Deflate(target, targetOffset + length, target.Length - targetOffset - length);
                }
                if (!deflater.IsFinished)
                {
                    length = -1;
                }
            }
            else if (algorithm == (int)Compression.Vendor_4)
            {
                using (MemoryStream output = new MemoryStream())
                {
                    using (BZip2OutputStream bzip2 = new BZip2OutputStream(output, Math.Max(1, (int)used & 0xFF)))
                    {
                        bzip2.IsStreamOwner = false;
                        bzip2.Write(source, offset, count);
                    }
                    if (output.Length <= target.Length - targetOffset)
                    {
                        length = (int)output.Length;
                        Buffer.BlockCopy(output.GetBuffer(), 0, target, targetOffset, length);
                    }
                }
            }
            else if (algorithm >= (int)Compression.Vendor_13 && algorithm <= (int)Compression.Vendor_16)
            {
                length = NativeLzo.Compress(algorithm, source, offset, count, target, targetOffset);
            }
            else if (algorithm != 0)
            {
                throw new NotSupportedException(string.Format("Compression level {0} uses a compression algorithm ({1}) that is not available.", used, algorithm));
            }
            if (length < 0 || length >= count)
            {
                used = CompressionLevel.None;
                Buffer.BlockCopy(source, offset, target, targetOffset, count);
                return count;
            }
            return length;
        }

        /// <summary>Decompresses a block stored at level into target; returns the number of bytes written.</summary>
        internal static int Decompress(CompressionLevel level, byte[] source, int offset, int count, byte[] target, int targetOffset)
        {
            int algorithm = (int)level >> 8;
            if (algorithm == 0)
            {
                Buffer.BlockCopy(source, offset, target, targetOffset, count);
                return count;
            }
            if (algorithm == (int)Compression.Vendor_2)
            {
                Inflater inflater = new Inflater();
                inflater.SetInput(source, offset, count);
                int length = 0, idle = 0;
                while (!inflater.IsFinished)
                {
                    int read = inflater.Inflate(target, targetOffset + length, target.Length - targetOffset - length);
                    length += read;
                    if (read == 0 && !inflater.IsFinished && (inflater.IsNeedingInput || ++idle > 2))
                    {
                        throw new InvalidDataException("The zlib block is corrupt.");
                    }
                }
                return length;
            }
            if (algorithm == (int)Compression.Vendor_4)
            {
                using (BZip2InputStream bzip2 = new BZip2InputStream(new MemoryStream(source, offset, count)))
                {
                    int length = 0, read;
                    while ((read = bzip2.Read(target, targetOffset + length, target.Length - targetOffset - length)) > 0)
                    {
                        length += read;
                    }
                    return length;
                }
            }
            if (algorithm >= (int)Compression.Vendor_13 && algorithm <= (int)Compression.Vendor_16)
            {
                return NativeLzo.Decompress(source, offset, count, target, targetOffset);
            }
            throw new NotSupportedException(string.Format("Compression level {0} uses a compression algorithm ({1}) that is not available.", level, algorithm));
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
