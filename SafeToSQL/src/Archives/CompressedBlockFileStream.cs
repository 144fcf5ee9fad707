/*
 * Serves archive reads from a ring of pooled, pinned buffers that a background thread fills, over
 * a file opened for asynchronous, sequential, unbuffered reading. Read takes bytes from the
 * current request and skips any request whose generation tag differs from the current generation.
 * A seek that lands inside the current buffer only moves that buffer's offset. Any other seek
 * increments the generation, which voids every queued request, and moves the base file.
 * ConfigureReader must run before ReadNextBlock, which parses a block header, reads the payload
 * and skips the footer. The file also holds part of BackupArchiveFile: its static error delegates,
 * fields, constructors and dispose pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Streams;

namespace Archives
{
	/// <summary>
	/// Multi-threaded archive file reading stream.
	/// </summary>
	internal sealed partial class CompressedBlockFileStream : FileStream, ICompressedBlockReader, ICompressedBlockDevice, IDisposable
	{
		/// <summary>
		/// Unbuffered Windows I/O needs offsets and sizes that are multiples of the sector size,
		/// which is why the constructor rounds the buffer size up to 4096.
		/// </summary>
		private const FileOptions FILE_FLAG_NO_BUFFERING = (FileOptions)0x20000000;

		#region Private Fields

		private readonly string _fileName;
		private readonly string _serverName;
		private readonly string _databaseName;
		private readonly IoErrorRetrySettings _retrySettings;
		private int _retryCount;
		private List<string> _retryMessages;
		private readonly int _bufferSize;
		private BufferRequest[] _buffers;
		private readonly RequestQueue _requestQueue;
		private int _currentIndex;
		private Thread _readThread;
		private volatile bool _readThreadStarted;
		private volatile bool _disposed;
		/// <summary>
		/// Bumped by every seek that leaves the current buffer. A request whose generationTag
		/// differs is treated as stale by Read.
		/// </summary>
		private Sync<int> _generation;
		/// <summary>
		/// The logical caller position. Read advances it by the bytes it returns, and seeks
		/// overwrite it.
		/// </summary>
		private long _position;
		/// <summary>
		/// Reset to the new position whenever a seek leaves the current buffer.
		/// </summary>
		private long _readPosition;
		private long _length;
		private readonly Sync<Exception> _readError;
		private Version _archiveVersion;
		private int _maxTransferSize;
		private int _blockHeaderSize;
		private int _blockFooterSize;
		/// <summary>
		/// Set as soon as a header flags the last block. Every later ReadNextBlock returns false
		/// without touching the file.
		/// </summary>
		private volatile bool _lastBlockRead;
		private readonly object _bufferLock = new object();
		private readonly object _disposeLock = new object();
		private object _readBlockLock = new object();

		#endregion

		#region Constructor

		public CompressedBlockFileStream(string filename, int threadNumber, string serverName, string databaseName, IoErrorRetrySettings retrySettings, int bufferSize)
			: base(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 8, FileOptions.Asynchronous | FileOptions.SequentialScan | FILE_FLAG_NO_BUFFERING)
		{
			// These checks run after the base constructor has already opened the file.
			ArgumentHelper.AssertNotNullOrEmpty(filename, "filename");
			ArgumentHelper.AssertNotNull(retrySettings, "retrySettings");

			BackupServiceConfig serviceConfig = RegistrySettings.BackupService.BackupServiceConfig;

			this._fileName = filename;
			this._serverName = serverName;
			this._databaseName = databaseName;
			this._retrySettings = retrySettings;
			this._bufferSize = bufferSize;
			this._retryCount = 0;
			this._retryMessages = new List<string>();
			this._requestQueue = new RequestQueue();

			// Rounds up to a 4096 multiple, e.g. 10000 % 4096 = 1808, so 4096 - 1808 = 2288 is
			// added, giving 12288.
			if (this._bufferSize % 4096 != 0)
				this._bufferSize += 4096 - this._bufferSize % 4096;

			this._readError = new Sync<Exception>();
			this._generation = new Sync<int>();

			AllocateBuffers(serviceConfig.RestoreCacheCount);

			this._position = 0;
			this._readPosition = 0;
			this._currentIndex = 0;

			// The first buffer gets the current generation and is queued, so that a request at
			// offset 0 is already waiting.
			this._buffers[0].generationTag = this._generation.Value;
			this._requestQueue.Enqueue(this._buffers[0]);

			// The thread is only created here. Read and the in-buffer seek paths call
			// EnsureReadThreadStarted before waiting on a request.
			this._readThread = new Thread(new ThreadStart(ReadAheadThreadProc));
			this._readThread.Name = ThreadSpawner.BuildThreadName("@ReadFile" + threadNumber.ToString());
			this._readThread.Priority = ThreadPriority.AboveNormal;
			this._readThread.IsBackground = true;
			this._readThreadStarted = false;
		}

		#endregion

		#region Public Members

		public override long Length
		{
			get
			{
				// Zero doubles as "not yet cached", so an empty file queries the base length on
				// every call.
				if (this._length == 0)
					this._length = base.Length;

				return this._length;
			}
		}

		public override IAsyncResult BeginRead(byte[] array, int offset, int numBytes, AsyncCallback userCallback, object stateObject)
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] array, int offset, int count)
		{
			if (this._disposed)
				throw new ObjectDisposedException(this.GetType().Name);

			EnsureReadThreadStarted();

			var totalRead = 0;

			// A buffer whose bytes cover the rest of count is left current for the next call. A
			// stale, drained or empty buffer is passed over with MoveToNextRequest. For example,
			// with 3000 bytes available and count 5000, it copies 3000, moves on, and takes 2000
			// from the next buffer.
			while (count > 0)
			{
				var request = GetCurrentRequest();
				request.WaitForData();

				// Requests filled before the last out-of-buffer seek carry an older tag, and their
				// bytes are ignored.
				if ((int)this._generation == request.generationTag)
				{
					ThrowIfReadFailed();

					// The loop stops without advancing, so the total so far (possibly 0) is
					// returned, and every later Read sees the same end marker.
					if (request.buffer.endOfData)
						break;

					if (request.buffer.GetAvailable() > 0)
					{
						var available = request.buffer.GetAvailable();

						if (available < count)
						{
							var read = request.buffer.Read(array, offset, available);
							totalRead += read;
							offset += read;
							count -= read;
						}
						else
						{
							totalRead += request.buffer.Read(array, offset, count);
							break;
						}
					}
				}

				MoveToNextRequest();
			}

			// The position moves only by the bytes actually delivered.
			Interlocked.Add(ref this._position, totalRead);

			return totalRead;
		}

		public override int ReadByte()
		{
			var data = new byte[1];

			// Returns -1 whenever Read yields no byte, such as at end of data.
			if (Read(data, 0, 1) == 1)
				return data[0];

			return -1;
		}

		public override IntPtr Handle
		{
			// Reading through the raw handle would bypass the buffers and the generation tracking.
			get { throw new NotSupportedException("File handle may not be accessed from this stream."); }
		}

		public override Microsoft.Win32.SafeHandles.SafeFileHandle SafeFileHandle
		{
			get { throw new NotSupportedException("File handle may not be accessed from this stream."); }
		}

		public override long Position
		{
			get
			{
				return this._position;
			}
			set
			{
				// Holding the generation lock keeps the range test and the generation bump atomic
				// against other seeks.
				lock (this._generation.SyncRoot)
				{
					// The current buffer is taken to span the first buffer's data length from its
					// startPosition. For example, start 8192 and length 4096 cover 8192–12287, and
					// 12288 falls outside.
					var bufferLength = this._buffers[0].buffer.GetData().Length;
					var start = GetCurrentRequest().startPosition;
					var end = start + bufferLength;

					if (value >= start && value < end)
					{
						EnsureReadThreadStarted();
						// Waits for the fill to finish before moving the offset within the filled
						// data.
						GetCurrentRequest().WaitForData();
						GetCurrentRequest().buffer.offset = (int)(value - start);
						Interlocked.Exchange(ref this._position, value);
					}
					else
					{
						// Every queued request now mismatches the generation and is skipped by
						// Read.
						this._generation.Value++;
						base.Position = value;

						if (Logger.IsEnabled(DebugFlag.EngineInfo))
							Logger.DebugFormat("Position_set({0}) - {1}", value, this._generation.Value);

						Interlocked.Exchange(ref this._position, value);
						Interlocked.Exchange(ref this._readPosition, this._position);
					}
				}
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			var target = offset;

			switch (origin)
			{
				case SeekOrigin.Begin:
					break;
				case SeekOrigin.Current:
					target += this._position;
					break;
				case SeekOrigin.End:
					target += Length;
					break;
				default:
					throw new ArgumentException("Unsupported SeekOrigin.", "origin");
			}

			// The same in-buffer test as the Position setter, applied to the resolved absolute
			// target.
			var bufferLength = this._buffers[0].buffer.GetData().Length;
			var start = GetCurrentRequest().startPosition;
			var end = start + bufferLength;

			if (target >= start && target < end)
			{
				EnsureReadThreadStarted();
				GetCurrentRequest().WaitForData();
				GetCurrentRequest().buffer.offset = (int)(target - start);
				Interlocked.Exchange(ref this._position, target);
			}
			else
			{
				lock (this._generation.SyncRoot)
				{
					this._generation.Value++;
					// The base seek gets the resolved absolute target. SeekOrigin.Current is
					// therefore resolved against _position, not the base file position.
					Interlocked.Exchange(ref this._position, base.Seek(target, SeekOrigin.Begin));
					Interlocked.Exchange(ref this._readPosition, this._position);

					if (Logger.IsEnabled(DebugFlag.EngineInfo))
						Logger.DebugFormat("Seek({0}, {1}) - {2}", offset, origin, this._generation.Value);
				}
			}

			return this._position;
		}

		bool ICompressedBlockReader.ConfigureReader(Version archiveVersion, int maxTransferSize)
		{
			ArgumentHelper.AssertNotNull(archiveVersion, "archiveVersion");
			// Accepts 65536 to 4194304 bytes (64 KiB to 4 MiB), inclusive.
			ArgumentHelper.AssertNotOutOfRange(maxTransferSize, 65536, 4194304, "maxTransferSize");

			this._archiveVersion = archiveVersion;
			this._maxTransferSize = maxTransferSize;
			// Header and footer sizes depend on the archive version, so ReadNextBlock needs this
			// call first.
			this._blockHeaderSize = BackupArchiveScribe.GetCompressedBlockHeaderSize(archiveVersion);
			this._blockFooterSize = BackupArchiveScribe.GetCompressedBlockFooterSize(archiveVersion);

			return true;
		}

		public bool ReadNextBlock(MemorySegment buffer, out CompressedBlockInfo blockInfo)
		{
			// Serialises whole-block reads so that header, payload and footer of one block are not
			// interleaved with another caller's.
			lock (this._readBlockLock)
			{
				blockInfo = default(CompressedBlockInfo);

				if (this._lastBlockRead)
				{
					blockInfo.IsLastBlock = true;
					// Past the last block, callers get IsLastBlock true and a zero-length segment
					// instead of more file data.
					blockInfo.CompressedData = buffer.Shrink(0);
					return false;
				}

				if (Logger.IsEnabled(DebugFlag.EngineInfo))
					Logger.DebugFormat("Read SFWB at file offset {0:#,0}...", Position);

				int compressedLength;
				int encryptedLength;

				// The header is read through this stream's own Read, so it advances _position.
				BackupArchiveScribe.ReadCompressedBlockHeader(this, this._archiveVersion, this._maxTransferSize, out blockInfo.IsLastBlock, out blockInfo.DeviceNumber, out blockInfo.CompressionLevel, out blockInfo.UncompressedLength, out compressedLength, out encryptedLength, out blockInfo.DeviceBlock);

				if (Logger.IsEnabled(DebugFlag.EngineInfo))
					Logger.DebugFormat("Read SFWB complete.  DEV={0}, CMP={1:X4}, U={2}, C={3}, E={4}, L={5}", blockInfo.DeviceNumber, (uint)blockInfo.CompressionLevel, blockInfo.UncompressedLength, compressedLength, encryptedLength, blockInfo.IsLastBlock);

				try
				{
					if (blockInfo.IsLastBlock)
						this._lastBlockRead = true;

					// An encrypted length, when nonzero, takes precedence over the compressed
					// length as the payload size.
					blockInfo.CompressedData = ReadBlockData(buffer, encryptedLength != 0 ? encryptedLength : compressedLength);
					return true;
				}
				finally
				{
					// Runs even when the payload read throws, so the position is moved past the
					// footer relative to _position.
					if (this._blockFooterSize > 0)
						Seek(this._blockFooterSize, SeekOrigin.Current);
				}
			}
		}

		#endregion

		#region Private Members

		protected override void Dispose(bool disposing)
		{
			var lockTaken = false;

			try
			{
				Monitor.Enter(this._disposeLock);
				lockTaken = true;

				try
				{
					if (!this._disposed)
					{
						if (disposing)
						{
							// Set while the lock is held, so a second Dispose skips the join and
							// the buffer cleanup.
							this._disposed = true;

							try
							{
								// The lock is released before waiting on the thread, so the join
								// does not hold it. Any failure while joining is swallowed.
								Monitor.Exit(this._disposeLock);
								lockTaken = false;

								if (this._readThread != null && this._readThread.IsAlive)
									this._readThread.Join();
							}
							catch (Exception)
							{
							}

							// Each request is disposed on its own, and one failure does not stop
							// the rest.
							foreach (var request in this._buffers)
							{
								try
								{
									if (request != null)
										request.Dispose();
								}
								catch (Exception)
								{
								}
							}
						}
					}
				}
				finally
				{
					// The base stream is disposed on every call and on every path, even after an
					// earlier dispose.
					base.Dispose(disposing);
				}
			}
			finally
			{
				// Only exits the monitor if the early release above did not already do so.
				if (lockTaken)
					Monitor.Exit(this._disposeLock);
			}
		}

		#endregion

		#region Private Inner Classes

		/// <summary>
		/// Buffer read ahead status.
		/// </summary>
		private sealed partial class ReadBuffer
		{
			/// <summary>
			/// A pooled buffer of the requested (rounded) size, from which the data array is taken.
			/// </summary>
			private readonly ManagedBufferPool.BufferHandle _bufferHandle;
			/// <summary>
			/// The read cursor inside the buffer. The in-buffer seeks set it directly.
			/// </summary>
			public int offset;
			public volatile int fillCount;
			public volatile bool endOfData;

			public ReadBuffer(int bufferSize)
			{
				this._bufferHandle = ManagedBufferPool.Default.GetBuffer(bufferSize);
			}
		}

		/// <summary>
		/// Buffer object.
		/// </summary>
		private sealed partial class BufferRequest : IDisposable
		{
			private volatile bool _disposed;
			public readonly int index;
			public readonly ReadBuffer buffer;
			/// <summary>
			/// Keeps the data array pinned so its address stays fixed while it is read into and
			/// wrapped by PinnedSegment.
			/// </summary>
			private readonly GCHandle Pin;
			private readonly Melretro.SQLsafe.Shared.ManualResetEventSlim Ready;

			public volatile int generationTag;
			public long startPosition;
			public volatile Exception failure;
			private readonly Sync<int> _lock;

			public BufferRequest(int index, int bufferSize, bool autoSet)
			{
				this.index = index;
				this.buffer = new ReadBuffer(bufferSize);
				this.Pin = GCHandle.Alloc(this.buffer.GetData(), GCHandleType.Pinned);
				this.Ready = new Melretro.SQLsafe.Shared.ManualResetEventSlim(autoSet);
	
				// Holds -1 until the request is tagged with a generation.
				this.generationTag = -1;
				this.startPosition = 0;
				this.failure = null;
				// A counter that PinnedSegment raises through Lock and lowers through Release.
				this._lock = new Sync<int>(0);
			}

			~BufferRequest()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
			}

			internal class PinnedSegment : MemorySegment
			{
				private BufferRequest _buffer;

				private volatile bool _disposed;

				/// <summary>
				/// Locks the owning request from construction until the segment is disposed.
				/// </summary>
				public PinnedSegment(IntPtr ptr, int size, BufferRequest buffer)
					: base(ptr, size)
				{
					this._buffer = buffer;
					this._buffer.Lock();
				}

				protected override void Dispose(bool disposing)
				{
					if (!_disposed)
					{
						_disposed = true;
						try
						{
							// The request is released only on explicit disposal, not from the
							// finalizer path.
							if (disposing)
								_buffer.Release();
						}
						finally
						{
							base.Dispose(disposing);
						}
					}
				}
			}
		}

		/// <summary>
		/// Shared queue locking.
		/// </summary>
		private sealed partial class RequestQueue
		{
			private readonly Queue<BufferRequest> _queue;
			private readonly object _syncRoot = new object();
			/// <summary>
			/// A public lock object, distinct from the private _syncRoot.
			/// </summary>
			public readonly object queueLock = new object();

			public RequestQueue()
			{
				this._queue = new Queue<BufferRequest>();
			}
		}

		#endregion
	}

	public sealed partial class BackupArchiveFile : IDisposable
	{
		#region Static Members
		/// <summary>
		/// Static comparison and filter delegates over archive files, used for ranking write, hard
		/// and soft errors.
		/// </summary>
		static Comparison<BackupArchiveFile> CompareWriteErrors;

		static Predicate<BackupArchiveFile> HasBackupDeviceReportableException;
		static Predicate<BackupArchiveFile> HasNonReportableWriteError;
		static Comparison<BackupArchiveFile> CompareHardErrors;

		static Predicate<BackupArchiveFile> HasBackupDeviceTimeout;
		static Predicate<BackupArchiveFile> HasBackupDeviceIoTimeout;
		static Comparison<BackupArchiveFile> CompareSoftErrors;

		static Comparison<BackupArchiveFile> CompareEriInformation;
		#endregion
		#region Private Fields
		private StorageDevice _storageType;
		private CompressedBlockStream _blockStream;
		private readonly string _archiveFileName;
		private bool _backupSetAssembled;
		private BackupArchiveHeader _backupArchiveHeader;
		private BackupSetHeader _backupSetHeader;
		private long _fileDataSegmentLength;
		private bool _stripemap;
		private int _numBackupArchiveHeadersWritten;
		private BackupArchiveHeader.BackupArchiveType _backupArchiveType;
		private bool _compressed;
		private readonly bool _formatBackupArchiveHeader;
		private bool _suppressChecksumHeaders;
		private int _additionalArchiveFamilyNone;
		private readonly bool _isCPRCMd;
		private readonly int _maxTransferSize;
		private bool _disposed;
		#endregion
		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="BackupArchiveFile"/> class.
		/// </summary>
		/// <param name="archiveFileName">The file name.</param>
		private BackupArchiveFile(string archiveFileName, int backupSetId, BackupArchiveHeader.BackupArchiveType backupArchiveType)
		{
			this._storageType = StorageDevice.File;
			this._archiveFileName = archiveFileName;
			this._numBackupArchiveHeadersWritten = backupSetId;
			this._maxTransferSize = backupSetId;
			this._backupArchiveType = backupArchiveType;

			// A backup set id of 0 marks the set as already assembled and skips the remaining
			// setup.
			if (backupSetId == 0)
			{
				this._backupSetAssembled = true;
				return;
			}

			this._backupSetAssembled = false;

		}

		private BackupArchiveFile(string archiveFileName, int backupSetId, BackupArchiveHeader.BackupArchiveType backupArchiveType, int additionalArchiveFamilyNone)
			: this(archiveFileName, backupSetId, backupArchiveType)
		{
			this._additionalArchiveFamilyNone = additionalArchiveFamilyNone;
		}

		private BackupArchiveFile(string archiveFileName, int backupSetId, BackupArchiveHeader.BackupArchiveType backupArchiveType, int maxTransferSize, bool formatBackupArchiveHeader, bool isCpConfigurationRCMD)
			: this(archiveFileName, backupSetId, backupArchiveType)
		{
			this._isCPRCMd = isCpConfigurationRCMD;
			this._formatBackupArchiveHeader = formatBackupArchiveHeader;
			// Overrides the value set by the chained constructor with the given maxTransferSize.
			this._maxTransferSize = maxTransferSize;
		}

		#endregion
		#region Public Members

		public void Dispose()
		{
			this.Dispose(true);
			// After an explicit dispose the finalizer is suppressed, so Dispose(false) never runs
			// for this instance.
			GC.SuppressFinalize(this);
		}
		#endregion
		#region Private Members

		/// <summary>
		/// Finalizes an instance of the <see cref="BackupArchiveFile"/> class.
		/// </summary>
		~BackupArchiveFile()
		{
			this.Dispose(false);
		}
		#endregion
	}

}
