/*
 * Holds native compression and encryption contexts for backup processing, derives key and IV bytes
 * from passwords, allocates and frees virtual memory, and suggests a VDI device count from the
 * processor count. The compression context is created on the first SetCompressionLevel call and
 * switched to the new algorithm on later calls. An encryption context passed to SetEncryption
 * stays owned by the caller, so Dispose and the finalizer free only the contexts the optimizer
 * owns. The other types support overlapped file writes completed through the thread pool,
 * memory-mapped views whose handles unmap on release, an array of structs read through a
 * two-window view, and a page cleaner that owns a native critical section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

using System.Security.Principal;
using System.Security.Cryptography;

using Microsoft.Win32.SafeHandles;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;

using Melretro.SQLsafe.IO;
using NativeMethods = Melretro.SQLsafe.IO.NativeMethods;

namespace Melretro.SQLsafe.IO
{
    public partial class SQLsafeOptimizer : IDisposable
    {
        /// <summary>
        /// Cipher whose native key and IV lengths KeySize and BlockSize report.
        /// </summary>
        private EncryptionType cipher;

        // Note: we cannot use IntPtr for these values because they need to exist in native memory for our P/Invoke wrapper layer.

        private unsafe void* ectx;

        /// <summary>
        /// Native compression context, created lazily by the first SetCompressionLevel call and
        /// reused by later calls.
        /// </summary>
        private unsafe void* cctx;

        /// <summary> Compression level </summary>
        private int clevel;

        /// <summary>
        /// Set by SetEncryption. When true, the pointer in ectx belongs to the caller, who frees it
        /// with DeleteEncryptionCtx, and DestroyManagedState leaves it alone.
        /// </summary>
        private bool externallyManagedEncryptionCtx = false;

        #region Managed Encryption

        private ManagedCryptoShim managedCrypto = null;

        /// <summary>
        /// Returns true only for the RC2, RC4, DES and external ciphers, and only when the OS
        /// version is below 5.1; any other cipher or a newer OS gets false.
        /// </summary>
        private bool NeedsManagedCrypto(EncryptionType encryptionType)
        {
            switch (encryptionType)
            {
                case EncryptionType.EncryptionRC2Key40:
                case EncryptionType.EncryptionRC2Key64:
                case EncryptionType.EncryptionRC2Key128:
                case EncryptionType.EncryptionRC4Key128:
                case EncryptionType.EncryptionDES:
                case EncryptionType.EncryptionExternal:
                    return Environment.OSVersion.Version < new Version(5, 1);
                default:
                    return false;
            }
        }

        #endregion

        /// <summary>
        /// Frees each native context it owns and nulls the pointer, so repeated calls find nulls
        /// and do nothing.
        /// </summary>
        private unsafe void DestroyManagedState()
        {
            if (this.ectx != null && !externallyManagedEncryptionCtx)
            {
                NativeMethods.FreeEncryptionContext(this.ectx);
                this.ectx = null;
            }
            
            if (this.cctx != null)
            {
                NativeMethods.FreeCompressionContext(this.cctx);
                this.cctx = null;
            }
        }

        public SQLsafeOptimizer() { }

        ~SQLsafeOptimizer()
        {
            Dispose(false);
        }

        #region IDisposable Members

        /// <summary>
        /// Both the explicit path and the finalizer path only release native contexts; there is no
        /// managed state to drop when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DestroyManagedState();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// The enum value packs the algorithm in the bits above the low byte and the level in the
        /// low byte, so 0x0305 selects algorithm 3 at level 5. The context is created on first use
        /// and switched to the new algorithm afterwards, so the method may be called repeatedly.
        /// </summary>
        public unsafe void SetCompressionLevel(CompressionLevel compressionLevel)
        {
            int algo = (int)compressionLevel >> 8;
            Compression compression = (Compression) algo;
            if (this.cctx == null)
            {
                this.cctx = NativeMethods.CreateCompressionContext(compression, 1, 0);
            }
            else
            {
                NativeMethods.ChangeCompressionContext(this.cctx, compression);
            }

            clevel = (int)compressionLevel & 0xFF;
        }

        /// <summary>
        /// Works like the packed overload, but takes the algorithm and level separately; the level
        /// is stored as given, with no range check.
        /// </summary>
        public unsafe void SetCompressionLevel(Compression compression, int level)
        {
            if (this.cctx == null)
            {
                this.cctx = NativeMethods.CreateCompressionContext(compression, 1, 0);
            }
            else
            {
                NativeMethods.ChangeCompressionContext(this.cctx, compression);
            }

            clevel = level;
        }

        /// <summary>
        /// Adopts a caller-owned native encryption context. The pointer and the ownership flag are
        /// stored before the OS check, so if the exception is thrown the instance still holds the
        /// context but will not free it.
        /// </summary>
        public unsafe void SetEncryption(EncryptionType encryptionType, IntPtr contextPtr)
        {
            this.ectx = (void*)contextPtr;
            this.externallyManagedEncryptionCtx = true;

            if (NeedsManagedCrypto(encryptionType))
            {
                if (Environment.OSVersion.Version < new Version(5, 1))
                {
                    throw new InvalidOperationException("Shared encryption context is not supported for CAPI on Windows 2000.");
                }
            }
        }

        /// <summary>
        /// Both lengths come from the native layer for the cipher field, not from the context set
        /// by SetEncryption.
        /// </summary>
        public int KeySize
        {
            get { return NativeMethods.GetEncryptionKeyLength(this.cipher); }
        }

        public int BlockSize
        {
            get { return NativeMethods.GetInitializationVectorLength(this.cipher); }
        }

        /// <summary>
        /// Lengths are in bits. keyLength and saltLength (which sizes the IV) both default to 128,
        /// with per-cipher overrides. AES256 yields 32 key bytes and 16 IV bytes, RC2Key40 yields 5
        /// and 8, and DES keeps the 128-bit key default, giving 16 key bytes and an 8-byte IV.
        /// Ciphers not listed return null for both outputs.
        /// </summary>
        public static void GetKey([MarshalAs(UnmanagedType.U1)] bool compatMode, string password, EncryptionType cipher, out byte[] keyBytes, out byte[] ivBytes)
        {
            DeriveBytes deriveBytes;
            int keyLength = 128;
            int saltLength = 128;
            switch (cipher)
            {
                case EncryptionType.EncryptionRC2Key128:
                    keyLength = 128;
                    break;
                case EncryptionType.EncryptionRC4Key128:
                    keyLength = 128;
                    break;
                case EncryptionType.EncryptionRC2Key40:
                    saltLength = 64;
                    keyLength = 40;
                    break;
                case EncryptionType.EncryptionRC2Key64:
                    saltLength = 64;
                    keyLength = 64;
                    break;
                case EncryptionType.EncryptionDES:
                    saltLength = 64;
                    break;
                case EncryptionType.EncryptionAES128:
                case EncryptionType.AES_128_CAPI:
                case EncryptionType.AES_128_CAPI_ATLAS:
                    keyLength = 128;
                    break;
                case EncryptionType.TripleDES:
                    keyLength = 192;
                    break;
                case EncryptionType.EncryptionAES256:
                    keyLength = 256;
                    break;
                case EncryptionType.EncryptionExternal:
                    keyLength = 256;
                    break;
                default:
                    keyBytes = null;
                    ivBytes = null;
                    return;
            }
            // The salt is the password's own bytes: UTF-16 for the Rfc2898 path, or ASCII with a
            // SHA256 PasswordDeriveBytes in compat mode. Changing either encoding changes every
            // derived key, so keys derived earlier would no longer match.
            if (!compatMode)
            {
                byte[] salt = UnicodeEncoding.Unicode.GetBytes(password);
                deriveBytes = new Rfc2898DeriveBytes(password, salt);
            }
            else
            {
                byte[] salt = ASCIIEncoding.ASCII.GetBytes(password);
                deriveBytes = new PasswordDeriveBytes(password, salt);
                ((PasswordDeriveBytes)deriveBytes).HashName = "SHA256";
            }

            // Key and IV come from one derived stream in that order, so the IV is the bytes that
            // follow the key; swapping the two calls changes both values.
            keyBytes = deriveBytes.GetBytes(keyLength / 8);
            ivBytes = deriveBytes.GetBytes(saltLength / 8);

            deriveBytes.Reset();
        }

        #region Backup memory
        /// <summary>
        /// Frees a context that was handed to SetEncryption, since the optimizer never frees such
        /// contexts itself.
        /// </summary>
        public static unsafe void DeleteEncryptionCtx(IntPtr contextPtr)
        {
            NativeMethods.FreeEncryptionContext((void*)contextPtr);
        }

        /// <summary>
        /// Reserves and commits size bytes of read-write memory in one call; a null result becomes
        /// a Win32Exception carrying the last error code.
        /// </summary>
        public static unsafe IntPtr VirtualAlloc(uint size)
        {
            void* buffer = NativeMethods.VirtualAlloc(null, (ulong)size, /*MEM_COMMIT | MEM_RESERVE*/ 4096 | 8192, /*PAGE_READWRITE*/ 4);
            if (buffer == null)
            {
                throw new System.ComponentModel.Win32Exception((int)NativeMethods.GetLastError());
            }

            return (IntPtr)buffer;
        }

        /// <summary>
        /// A size of 0 with MEM_RELEASE releases the whole region, so the address must be the base
        /// that VirtualAlloc returned.
        /// </summary>
        public static unsafe void VirtualFree(IntPtr address)
        {
            NativeMethods.VirtualFree((void*)address, 0, /*MEM_RELEASE*/ 0x00008000);
        }
        #endregion
        #region Resource limit recommenders

        public static int GetNumberLogicalProcessors()
        {
            return Environment.ProcessorCount;
        }
        
        /// <summary>
        /// Scales the device count sublinearly. With n processors capped at 64, the result is
        /// ceil((1 - sin((n-1) * 0.4 degrees)) * n), clamped to 2..64. For 8 processors, sin(2.8
        /// degrees) is about 0.0489, giving ceil(7.61) = 8. For 64 it is about 0.426, giving
        /// ceil(36.75) = 37. One processor gives 1, which is raised to 2. Any exception is logged
        /// and returns 2.
        /// </summary>
        public static int GetRecommendedVDIDeviceCount()
        {
            try
            {
                double nProcs = GetNumberLogicalProcessors();
                if (nProcs > /*VDI_MAX_PENDING_DEVICES*/ 64)
                {
                    nProcs = /*VDI_MAX_PENDING_DEVICES*/ 64;
                }

                double result = Math.Ceiling((1 - Math.Sin((nProcs - 1) * (3.141592654 / 180 * 0.40))) * nProcs);
                return Math.Min(Math.Max((int)result, /*VDI_MIN_PENDING_DEVICES*/ 2), /*VDI_MAX_PENDING_DEVICES*/ 64);
            }
            catch (Exception e)
            {
                Shared.Logger.ErrorFormat("Error getting the recommended number of VDI devices: {0}",  e.Message);
                return /*VDI_MIN_PENDING_DEVICES*/ 2;
            }
        }
        #region SSE (1/2) Intrinsic Decls

        public static bool IsSSEAvailable()
        {
            return NativeMethods.IsSSEAvailable();
        }

        public static bool IsSSE2Available()
        {
            return NativeMethods.IsSSE2Available();
        }

        #endregion
        #endregion
    }

    /// <summary>
    /// Result object for an overlapped file write. The completion callback fills ErrorCode and
    /// BytesWritten, then sets IsCompleted, then invokes Callback.
    /// </summary>
    public class FileWriteAsyncResult : IAsyncResult
    {
        private object state;
        private bool completed;
        private bool completed_sync;
        private AsyncCallback callback;
        private uint errorCode;
        private uint bytesWritten;

        public virtual object AsyncState
        {
            get { return state; }
            internal set { state = value; }
        }

        /// <summary>
        /// No wait handle is provided, so callers must poll IsCompleted or rely on Callback to
        /// learn of completion.
        /// </summary>
        public virtual WaitHandle AsyncWaitHandle
        {
            get { return null; }
        }

        public virtual bool CompletedSynchronously
        {
            get { return completed_sync; }
            internal set { completed_sync = value; }
        }

        public virtual bool IsCompleted
        {
            get { return completed; }
            internal set { completed = value; }
        }

        public uint ErrorCode
        {
            get { return errorCode; }
            internal set { errorCode = value; }
        }

        public uint BytesWritten
        {
            get { return bytesWritten; }
            internal set { bytesWritten = value; }
        }

        internal AsyncCallback Callback
        {
            get { return callback; }
            set { callback = value; }
        }

        public FileWriteAsyncResult() { }
    }

    public class AsyncFileIOHelper
    {
        /// <summary>
        /// Runs on a thread-pool I/O thread when a write on a handle bound through
        /// BindIOCompletionPort finishes. The FileWriteAsyncResult is recovered from the unpacked
        /// Overlapped, so the write must have been issued with one as its AsyncResult; an object of
        /// another type makes the cast throw.
        /// </summary>
        private static unsafe void FileWriteIOCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* nativeOverlapped)
        {
            try
            {
                FileWriteAsyncResult result = (FileWriteAsyncResult)Overlapped.Unpack(nativeOverlapped).AsyncResult;
                result.ErrorCode = errorCode;
                result.BytesWritten = numBytes;
                // The result fields are assigned before IsCompleted is set and before the callback
                // runs, so the callback reads final values.
                result.IsCompleted = true;
                if (result.Callback != null)
                {
                    result.Callback(result);
                }
            }
            finally
            {
                // Freed in finally so the native overlapped structure is released even if the
                // callback throws; the pointer must not be used after this.
                Overlapped.Free(nativeOverlapped);
            }
        }

        /// <summary>
        /// Binds the handle to the thread pool's completion port, so overlapped writes on it
        /// complete through thread-pool callbacks.
        /// </summary>
        public static bool BindIOCompletionPort(SafeFileHandle fileHandle)
        {
            return ThreadPool.BindHandle(fileHandle);
        }

        public AsyncFileIOHelper() { }
    }

    /// <summary>
    /// SafeHandle over a mapped view's base address; zero counts as invalid, and release unmaps the
    /// view. The parameterless constructor does not own its handle.
    /// </summary>
    public class MappedViewHandle : SafeHandle
    {
        public unsafe MappedViewHandle(void* handle, bool ownHandle)
            : base(IntPtr.Zero, ownHandle)
        {
            SetHandle((IntPtr)handle);
        }

        public MappedViewHandle()
            : base(IntPtr.Zero, false)
        {
        }

        /// <summary>
        /// Returns true regardless of the unmap outcome.
        /// </summary>
        protected override unsafe bool ReleaseHandle()
        {
            NativeMethods.UnmapViewOfFile((void*)handle);
            return true;
        }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }
    }

    /// <summary>
    /// Describes one mapped window [Offset, Offset+Length) of a MemoryMappedFile and owns the
    /// handle of that view.
    /// </summary>
    public class MappedView : IDisposable
    {
        private MemoryMappedFile mappedFile;
        private MappedViewHandle viewHandle;
        private long offset;
        private int length;

        internal MappedView(MemoryMappedFile file, MappedViewHandle viewHandle, long offset, int length)
        {
            this.mappedFile = file;
            this.viewHandle = viewHandle;
            this.offset = offset;
            this.length = length;

            if (Logger.IsEnabled(DebugFlag.MemoryMap))
            {
                Logger.DebugFormat("MappedView(offset={0}, length={1})", offset, length);
            }
        }

        ~MappedView()
        {
            Dispose(false);
        }

        public MappedViewHandle Handle
        {
            get { return viewHandle; }
        }

        /// <summary>
        /// An access fits when it starts inside the window and its last byte does not pass the end.
        /// For a view at 4096 with length 8192 (end 12288), off 12000 with len 288 fits, while len
        /// 289 does not.
        /// </summary>
        public bool Contains(long off, int len)
        {
            long end = offset + length;
            bool result = off >= offset && off <= end && off + len <= end;

            if (Logger.IsEnabled(DebugFlag.MemoryMap))
            {
                Logger.DebugFormat("MappedView::Contains(off={0}, length={1}) MappedView[offset={2}, length={3}] : {4}", off, len, offset, length, result);
            }

            return result;
        }

        public long Offset
        {
            get { return offset; }
        }

        public int Length
        {
            get { return length; }
        }

        /// <summary>
        /// Closing the handle unmaps the view through MappedViewHandle; the mapped file itself
        /// stays open.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (viewHandle != null)
            {
                viewHandle.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class MemoryMappedFile : IDisposable
    {
        private string fileName;
        private SafeFileHandle fileHandle;
        private SafeFileHandle mapHandle;
        private long initialSize;
        private long size;
        private uint granularity;

        /// <summary>
        /// Stores the already opened file handle, starts granularity at 0, and calls Extend with
        /// initialSize before returning.
        /// </summary>
        public MemoryMappedFile(SafeFileHandle fileHandle, long initialSize)
        {
            this.fileHandle = fileHandle;
            this.initialSize = initialSize;
            this.granularity = 0;

            Extend(initialSize);

            if (Logger.IsEnabled(DebugFlag.MemoryMap))
            {
                Logger.DebugFormat("MemoryMappedFile(initialSize={0})", initialSize);
            }
        }

        ~MemoryMappedFile()
        {
            Dispose(false);
        }

        public static MemoryMappedFile Create(string fileName, long initialSize)
        {
            return Create(fileName, initialSize, false);
        }

        /// <summary>
        /// Closes the mapping handle before the file handle, and swallows failures so that a
        /// failure on one still lets the other close.
        /// </summary>
        private void CloseHandles()
        {
            if (mapHandle != null)
            {
                try
                {
                    mapHandle.Close();
                }
                catch (Exception)
                {
                }
            }

            if (fileHandle != null)
            {
                try
                {
                    fileHandle.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            CloseHandles();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class MemoryMappedArray<T> : IDisposable where T : struct
    {
        private MemoryMappedFile mapFile;
        private MappedView currentView;
        /// <summary>
        /// Byte position in the file where element 0 sits; every element offset is added to it.
        /// </summary>
        private long baseOffset;
        /// <summary>
        /// Alignment unit for views; each view maps twice this many bytes.
        /// </summary>
        private int window;
        private object sync;

        public MemoryMappedFile MapFile
        {
            get { return mapFile; }
        }

        /// <summary>
        /// Negative indexes throw. Elements are copied in and out through Marshal, so T must be
        /// marshal-compatible.
        /// </summary>
        [IndexerName("Value")]
        public unsafe T this[int index]
        {
            get
            {
                if (index < 0)
                {
                    throw new IndexOutOfRangeException();
                }

                return (T)Marshal.PtrToStructure((IntPtr)GetAddressOf(index), typeof(T));
            }
            set
            {
                if (index < 0)
                {
                    throw new IndexOutOfRangeException();
                }

                void* element = GetAddressOf(index);
                try
                {
                    Marshal.StructureToPtr(value, (IntPtr)element, false);
                }
                catch (AccessViolationException)
                {
                    // On an access violation, the index, the address and the current view bounds
                    // are logged, and the same exception is rethrown.
                    Logger.DebugFormat("MemoryMappedArray::SetValue -- Error Ocurred.\nGetAddressOf: Index={0}, pElement={1}\nCurrentView: Offset={2}, Length={3}",
                        index, (IntPtr)element, currentView.Offset, currentView.Length);
                    throw;
                }
            }
        }

        ~MemoryMappedArray()
        {
            Dispose(false);
        }

        /// <summary>
        /// Multiplies in long so large indexes do not overflow int; a 16-byte T at index
        /// 200,000,000 sits at byte 3,200,000,000.
        /// </summary>
        protected long GetElementOffset(int index)
        {
            return (long)Marshal.SizeOf(typeof(T)) * (long)index;
        }

        /// <summary>
        /// Maps a new view when none exists or when the whole element at baseOffset plus its offset
        /// does not fit the current one.
        /// </summary>
        protected void EnsureViewIsCurrent(int index)
        {
            long elementOffset = GetElementOffset(index);
            if (currentView == null || !currentView.Contains(baseOffset + elementOffset, Marshal.SizeOf(typeof(T))))
            {
                UpdateView(elementOffset);
            }
        }

        /// <summary>
        /// Aligns the start down to a multiple of window and maps 2*window bytes, so any element no
        /// larger than window that starts in the aligned window ends inside the view. With
        /// baseOffset 0 and window 65536, offset 70000 gives a view from 65536 to 196608.
        /// </summary>
        protected void UpdateView(long offset)
        {
            if (currentView != null)
            {
                currentView.Dispose();
            }

            long viewOffset = baseOffset + offset;
            // A negative offset would place the view before element 0, so the start is clamped to
            // baseOffset.
            if (viewOffset < baseOffset)
            {
                viewOffset = baseOffset;
            }

            viewOffset -= viewOffset % window;
            currentView = mapFile.CreateView(viewOffset, window * 2);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (currentView != null)
            {
                currentView.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/// <summary>
/// Owns a native critical section allocated with malloc and initialized in the constructor, and
/// exposes the cleanup mask and the page counters, which are read-only here.
/// </summary>
public class PageCleaner : IDisposable
{
    private List<byte[]> pfsPages;

    private volatile bool disposed = false;

    readonly unsafe _RTL_CRITICAL_SECTION* pfsListCs;

    private uint cleanupMask = 0;
    /// <summary>
    /// Number of pages moved so far.
    /// </summary>
    private ulong unallocPages = 0;
    private ulong rowPages = 0;


    /// <summary>
    /// The critical section lives in malloc'd native memory, so its address stays fixed for the
    /// native calls; FreeCriticalSection deletes and frees it.
    /// </summary>
    unsafe public PageCleaner()
    {
        /*
         * Allocating the mem as bytes.
         */
        void* ptr = NativeMethods.malloc(40); 
        pfsListCs = (_RTL_CRITICAL_SECTION*)ptr;

        NativeMethods.InitializeCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
    }

    ~PageCleaner()
    {
        Dispose(false);
    }

    private unsafe void FreeCriticalSection()
    {
        if (!disposed)
        {
            NativeMethods.DeleteCriticalSection(pfsListCs);
            NativeMethods.free(pfsListCs);
        }
    }

    #region IDisposable Members
    /// <summary>
    /// The explicit path frees the section once and sets disposed. The finalizer path goes through
    /// FreeCriticalSection, which skips the free when disposed is already set.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (!disposed)
            {
                FreeCriticalSection();
                disposed = true;
            }
        }
        else
        {
            FreeCriticalSection();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion

    /// <summary>
    /// OR'd list of flags representing the parameters that were passed to the backup.
    /// </summary>
    public uint CleanupMask
    {
        get { return cleanupMask; }
        set { cleanupMask = value; }
    }
    /// <summary>
    /// The number of unallocated pages that were compressed.
    /// </summary>
    /// <value>The number of unallocated pages.</value>
    public ulong UnallocPages
    {
        get { return unallocPages; }
    }
    /// <summary>
    /// The number of row pages that were removed.  This only is incremented on pages that were removed by a manual clean up.  The
    /// row pages are not removed by the IR_PageLiteExpression handler, currently.
    /// </summary>
    /// <value>The number of row pages.</value>
    public ulong RowPages
    {
        get { return rowPages; }
    }

    /// <summary>
    /// With ThreadStatic, each thread has its own copy, starting at null and 0.
    /// </summary>
    [ThreadStatic]
    private unsafe static Page* lastPfsPage = null;

    [ThreadStatic]
    private static uint lastMinPage = 0;
}
