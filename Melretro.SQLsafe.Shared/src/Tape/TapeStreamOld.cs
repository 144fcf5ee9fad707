using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

using Melretro.SQLsafe.Shared.Service.Backup.IO;
using System.Xml.Serialization;

using Melretro.SQLsafe.Shared.Service.Backup;
using Interop.ObjectStructures;

namespace Melretro.SQLsafe.Shared.Tape
{
	#region Tape Provider Abstraction
	/// <summary>
	/// The provider implementation used by TapeStream.
	/// </summary>
	public abstract class Provider : IDisposable
	{
		#region Fields
		/// <summary>
		/// Internal member field used for accessing the LastError property.
		/// </summary>
		private readonly Sync<Exception> lastError;

		/// <summary>
		/// The option list supplied by the consumer.
		/// </summary>
		protected Hashtable options;

		/// <summary>
		/// The access mode for this provider.
		/// </summary>
		protected FileAccess fileAccess;

		/// <summary>
		/// A value indicating if the provider is ready for use.
		/// </summary>
		protected volatile bool isReady = false;

		/// <summary>
		/// This value is polled when an API function is called to determine if you must stop processing immediately and return false.
		/// </summary>
		protected bool abort = false;
		#endregion Fields

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the Provider class.
		/// </summary>
		/// <param name="optionlist">The list of options supplied by the consumer</param>
		internal Provider (Hashtable optionlist, FileAccess fileaccess)
		{
			// The option table is stored by reference, so changes the caller makes later are seen
			// by the provider.
			this.options = optionlist;
			this.fileAccess = fileaccess;
			// LastError is held in a Sync wrapper because it is read by the stream while the
			// provider may be setting it on another thread.
			this.lastError = new Sync<Exception>();
		}

		/// <summary>
		/// Closes the underlying device.
		/// </summary>
		internal void Close()
		{
			// Passing true asks the provider to reinitialise on close. Reopen on the stream passes
			// false because it reopens right away.
			CloseDevice(true);
		}
		#endregion Constructors

		#region Abstract members
		/// <summary>
		/// Virtual overload of the Provider's storage identifier method.
		/// </summary>
		internal abstract string GetStorageIdentifier();
		
		/// <summary>
		/// Virtual overload of the Provider's Open method.
		/// </summary>
		internal abstract void Open();

		/// <summary>
		/// Virtual overload of the Provider's Open method.
		/// </summary>
		/// <param name="offset">The offset into the file where you want to open the file.</param>
		/// <param name="length">The ending location in memory where you want to otpen the TapeStream.</param>
		internal abstract void OpenRange( ulong offset, ulong length ); // also includes eof

		/// <summary>
		/// Virtual overload of the Provider's Write method.
		/// </summary>
		/// <param name="buffer">A byte array to be written to disk.</param>
		/// <param name="offset">The offset into the file where you want to write to.</param>
		/// <param name="size">The number of bytes to write.</param>
		internal abstract void Write( byte[] buffer, int offset, int size );

		/// <summary>
		/// Virtual overload of the Provider's Read method.
		/// </summary>
		/// <param name="buffer">A byte array to be read into.</param>
		/// <param name="offset">The offset into the buffer where you want to read to.</param>
		/// <param name="size">The number of bytes to read.</param>
		internal abstract int Read( byte[] buffer, int offset, int size );

		/// <summary>
		/// Virtual overload of the Provider's segment write method.
		/// </summary>
		internal abstract int WriteSegment( MemorySegment segment, int size );

		/// <summary>
		/// Virtual overload of the Provider's Reposition method.
		/// </summary>
		/// <param name="position">The byte position to go to.</param>
		internal abstract void Reposition( int position );

		/// <summary>
		/// Virtual overload of the Provider's Flush method.
		/// </summary>
		internal abstract void Flush();

		/// <summary>
		/// Virtual overload of the Provider's device close method.
		/// </summary>
		/// <param name="reinit"></param>
		internal abstract void CloseDevice(bool reinit);

		/// <summary>
		/// Virtual overload of the Provider's extended attributes method.
		/// </summary>
		internal abstract IEnumerable<SQLSAFE_ATTRIBUTE_INFO> GetExtendedAttributes();
		#endregion Abstract members

		#region Public members

		/// <summary>
		/// Retrieve a boolean property to determine if the Provider is ready for I/O.
		/// </summary>
		internal bool IsReady
		{
			// The field is volatile so the stream sees readiness changes made on other threads
			// without locking.
			get { return this.isReady; }
		}

		/// <summary>
		/// Request an I/O request complete immediately and report success.
		/// </summary>
		internal void SetAbort(bool value)
		{
			// The field is not volatile, so a provider that polls it in a loop relies on its own
			// memory barriers to see the change.
			this.abort = value;
		}

		/// <summary>
		/// Retrieve a value indicating the last error set by the provider.
		/// </summary>
		internal Exception LastError
		{
			get { return this.lastError.SyncValue; }
		}

		/// <summary>
		/// Sets the last error of the provider.
		/// </summary>
		internal void RecordError(Exception value)
		{
			// value must not be null, because its Message is read before it is stored.
			Logger.Debug( "Last Error = " + value.Message ); 
			this.lastError.SyncValue = value;
		}

		/// <summary>
		/// Release managed and unmanaged resources
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Release managed and unmanaged resources
		/// </summary>
		/// <param name="disposing">true if disposing; otherwise false.</param>
		protected virtual void Dispose (bool disposing)
		{
            // Both the disposing and the finalizer paths close the device.
            Close();
		}
		#endregion Public members

	}


	#endregion Tape Provider Abstraction

	#region TapeStream

	/// <summary>
	/// A forward-only stream over a storage provider.
	/// </summary>
	public class TapeStream : Stream
	{
		#region Fields

		/// <summary>
		/// A reference to the tape provider abstract class
		/// </summary>
		protected readonly Provider tapeProvider;

		/// <summary>
		/// Counts the bytes moved since the last Open or Reopen; it is not a device offset.
		/// </summary>
		private long position;
		#endregion

		#region Extended Stream Members
		/// <summary>
		/// Indicates weather the storage stream can be read from.
		/// </summary>
		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Indicates weather the storage stream can be read seeked through.
		/// </summary>
		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Indicates weather the storage stream can be written to.
		/// </summary>
		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Computes if the storage stream is at the end of its data.
		/// </summary>
		public override long Length
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Computes the position at which the storage stream is currently reading or writing to.
		/// </summary>
		public override long Position
		{
			get
			{
				// Returns the number of bytes transferred so far. Setting it throws, because the
				// stream cannot seek.
				return this.position;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override int ReadByte()
		{
			throw new NotSupportedException();
		}

		public override void WriteByte(byte value)
		{
			throw new NotSupportedException();
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="storageProvider">The type of backup stream</param>
		/// <param name="access">The access mode</param>
		/// <param name="storageConfigOption">Storage Config Option</param>
        /// <param name="backupSetDescription">Descriptive text to be written to backup header used to identify this backup set at the start of a tape</param>
		public TapeStream(StorageDeviceProvider storageProvider, Hashtable storageConfigOptions, FileAccess access, string backupSetDescription)
		{
			this.tapeProvider = ProviderFactory.GetProvider(storageProvider, storageConfigOptions, access, backupSetDescription);
		}
		#endregion

		#region Streaming
		/// <summary>
		/// Gets the backup filename.
		/// </summary>
		public string StorageIdentifier
		{
			get
			{
				return tapeProvider.GetStorageIdentifier();
			}
		}

		/// <summary>
		/// Opens tape stream for IO to a disk
		/// </summary>
		public void Open()
		{
			this.tapeProvider.Open();
			position = 0;
		}

		/// <summary>
		/// Opens tape stream for IO to a disk
		/// </summary>
		public void Open(long offset, long length)
		{
			// Negative values cast to ulong wrap around to very large numbers; for example -1
			// becomes 18446744073709551615.
			this.tapeProvider.OpenRange((ulong)offset, (ulong)length);
			position = 0;
		}

		/// <summary>
		/// Closes tape stream and reopens the backup to file for I/O operations (used to rewind)
		/// </summary>
		public void Reopen()
		{
			// Position is reset before the device is closed, and Open resets it again after
			// reopening, so it reads 0 even if the reopen fails.
			position = 0;
			this.tapeProvider.CloseDevice(false);
			Open();
		}


		/// <summary>
		/// Closes tape stream and reopens the backup to file for I/O operations (used to rewind)
		/// </summary>
		public void Reopen(long offset, long length)
		{
			position = 0;
			this.tapeProvider.CloseDevice(false);
			Open(offset, length);
		}

		/// <summary>
		/// Gets the last error
		/// </summary>
		public Exception LastError
		{
			get{ return this.tapeProvider.LastError; }
		}

		/// <summary>
		/// Writes a sequence of bytes to the file
		/// </summary>
		/// <param name="buffer">An array of bytes. This method copies "count" bytes from "buffer" to the stream.</param>
		/// <param name="offset">The byte offset in buffer at which to begin.</param>
		/// <param name="count">The number of bytes to write.</param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			// Only offset and count are checked here. Whether the buffer is null or long enough is
			// left to the provider.
			if (offset < 0 )
			{
				throw new TapeStreamException(string.Format("TapeStream Error: Cannot write buffer to tape provider, offset of {0} is invalid.",offset));
			}
			if (count < 0)
			{
				throw new TapeStreamException(string.Format("TapeStream Error: Cannot write buffer to tape provider, byte count of {0} is invalid.",count));
			}

			// An empty write returns before the ready check, so it succeeds even when the provider
			// is not ready.
			if (count == 0)
				return; // NOP

			if (!this.tapeProvider.IsReady)
			{
				// provider should have set its last error
				throw new TapeStreamException("Tape provider not ready.");
			}
			// The third argument is the byte count.
			this.tapeProvider.Write( buffer, offset, count ); //Variable Buffer Size
		    // Errors come back through LastError rather than as exceptions. Once an error is set,
		    // every later write throws it too, because nothing here clears it.
		    Exception ex = this.tapeProvider.LastError;
		    if (ex != null)
			{
				throw this.tapeProvider.LastError;
			}
			else
			{
				// Position advances only after a write that left no error recorded.
				position = Interlocked.Add(ref position, count);
			}
		}

		/// <summary>
		/// Reads a sequence of bytes to the file
		/// </summary>
		/// <param name="buffer">An array of bytes. This method copies "count" bytes from "buffer" to the stream.</param>
		/// <param name="offset">The byte offset in buffer at which to begin.</param>
		/// <param name="count">The number of bytes to Read.</param>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (offset < 0)
			{
				throw new TapeStreamException(string.Format("TapeStream Error: Cannot read from tape provider buffer, offset of {0} is invalid.",offset));
			}
			if (count < 0)
			{
				throw new TapeStreamException(string.Format("TapeStream Error: Cannot read from tape provider buffer, byte count of {0} is invalid.",count));
			}

			// Returns 0 without reaching the provider. Callers of Stream may take 0 to mean end of
			// data.
			if (count == 0)
				return 0;

			// Unlike Write, Read does not check readiness or LastError. The provider's return
			// value is taken as the byte count.
			int result = this.tapeProvider.Read( buffer, offset, count );
            // Position advances by the number of bytes actually read, which may be less than
            // count.
            position = Interlocked.Add(ref position, result);
            return result;
		}

		/// <summary>
		/// Flushes the data on the writer to disk.  Is future-proofed for async IO. Notes: Will also flush the file stream as well
		/// </summary>
		public override void Flush()
		{
			this.tapeProvider.Flush();
		}

		/// <summary>
		/// Returns a collection that contains the file's extended attributes
		/// </summary>
		public IEnumerable<SQLSAFE_ATTRIBUTE_INFO> GetExtendedAttributes()
		{
			return this.tapeProvider.GetExtendedAttributes();
		}
		/// <summary>
		/// Method that can be called to abort a backup or restore operation
		/// </summary>
		public void AbortTransfer()
		{
			// Sets the provider's abort flag, which the provider polls during its I/O calls. The
			// stream itself stays open.
			this.tapeProvider.SetAbort(true);
		}

		/// <summary>
		/// Release managed and unmanaged resources
		/// </summary>
		/// <param name="disposing">true if disposing; otherwise false.</param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// Disposing the provider also closes its device. The provider is owned by this
					// stream and must not be used afterwards.
					this.tapeProvider.Dispose();
					position = 0;
				}
			}
			finally
			{
				// The base Dispose runs in finally, so the stream is marked disposed even if
				// closing the provider throws.
				base.Dispose(disposing);
			}
		}
		#endregion
	}
	#endregion TapeStream
}
