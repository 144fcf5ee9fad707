using System;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
	#region Class ManagedBufferPool
	/// <summary>
	/// A pool of managed buffers.  This class is thread safe.
	/// </summary>
	public sealed class ManagedBufferPool
	{
		#region Private Fields
		private readonly object lockObject = new object();
		/// <summary>
		/// Pool nodes form a singly linked list that every method walks and changes only while
		/// holding lockObject.
		/// </summary>
		private volatile PoolNode _head = null;
		#endregion

		#region Public Fields
		/// <summary>
		/// Default buffer pool.
		/// </summary>
		public static readonly ManagedBufferPool Default = new ManagedBufferPool();
		#endregion

		#region Public Methods

		#region Buffers

		/// <summary>
		/// Returns a byte array of no less than the given size.  Be sure to release this using Release() when
		/// done, for best performance and memory conservation.
		/// </summary>
		/// <param name="size"></param>
		/// <returns></returns>
		public BufferHandle GetBuffer(int size)
		{
			PoolNode segment;
			lock(lockObject)
			{
				// The first call seeds the list with a free node of the requested size, which
				// GetBufferInternal then finds and hands out.
				if (_head == null)
				{
					_head = new PoolNode(size);
				}
				segment = GetBufferInternal(size);
			}
			// Zeroing happens outside the lock. The node is already marked in use, so no other
			// caller can be handed this array meanwhile.
			Array.Clear(segment.buffer, 0, segment.buffer.Length);
			return new BufferHandle(this, segment.buffer);
		}

		/// <remarks>IMPORTANT: Thread Safety - The returned <see cref="PinnedMemorySegment"/> must be disposed of while holding a lock, to
		/// ensure that two calls to Dispose do not corrupt its internal state.</remarks>
		public PinnedMemorySegment GetPinnedBuffer(int size)
		{
			return new PinnedBufferSegment(GetBuffer(size));
		}

		/// <summary>
		/// Looks up the node by array reference. An array that is no longer in the list, for
		/// example one dropped by Trim while borrowed, is ignored.
		/// </summary>
		private void Free(byte[] buffer)
		{
			lock(lockObject)
			{
				for (PoolNode segment = _head; segment != null; segment = segment.next)
				{
					if (segment.buffer == buffer)
					{
						segment.inUse = false;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Trims the buffer pool, deallocating any unnused buffers.
		/// </summary>
		public void Trim()
		{
			lock (lockObject)
			{
				// TotalBytes takes the same lock again. This is allowed because Monitor locks are
				// re-entrant on the owning thread.
				long originalSize = TotalBytes;

				if (originalSize > 0)
				{
					PoolNode head = null;
					PoolNode tail = null;
					for (PoolNode segment = _head; segment != null; segment = segment.next)
					{
						// Only borrowed nodes are relinked into the new list. Free nodes are left
						// for the garbage collector.
						if (segment.inUse)
						{
							if (head == null)
							{
								head = segment;
							}
							if (tail != null)
							{
								tail.next = segment;
							}
							tail = segment;
						}
						else
						{
							// A dropped node is marked in use so that nothing walking it through a
							// stale next pointer can hand it out.
							segment.inUse = true;
						}
					}
					if (tail != null)
					{
						// Cuts off any free nodes that followed the last kept node. If nothing was
						// kept, head stays null and the pool becomes empty.
						tail.next = null;
					}
					_head = head;

					long newSize = TotalBytes;
					Logger.DebugFormat("Trimmed Managed Buffer Pool.  Size reduced from {0:#,0} bytes to {1:#,0} bytes.", originalSize, newSize);
				}
			}
		}

		#endregion

		#region Statistics

		/// <summary>
		/// Gets the total bytes.
		/// </summary>
		public long TotalBytes
		{
			get
			{
				lock(lockObject)
				{
					long size = 0;
					for (PoolNode segment = _head; segment != null; segment = segment.next)
					{
						size += segment.buffer.Length;
					}
					
					return size;
				}
			}
		}

		/// <summary>
		/// Gets the total free bytes.
		/// </summary>
		public long TotalFree
		{
			get
			{
				lock(lockObject)
				{
					long size = 0;
					for (PoolNode segment = _head; segment != null; segment = segment.next)
					{
						if (!segment.inUse)
						{
							size += segment.buffer.Length;
						}
					}
					return size;
				}
			}
		}

		/// <summary>
		/// Gets the total used bytes.
		/// </summary>
		public long TotalUsed
		{
			get
			{
				lock (lockObject)
				{
					long size = 0;
					for (PoolNode segment = _head; segment != null; segment = segment.next)
					{
						if (segment.inUse)
						{
							size += segment.buffer.Length;
						}
					}
					
					return size;
				}
			}
		}

		#endregion

		#endregion
		
		#region Private Methods
		
		/// <summary>
		/// The list is kept in ascending size order. The first free node at least as large as the
		/// request is reused. Otherwise a new node goes after the last node no larger than the
		/// request. With sizes 4, 8, 16 and a request of 10, the new node goes between 8 and 16.
		/// </summary>
		private PoolNode GetBufferInternal(int size)
		{
			PoolNode last = _head;
			PoolNode prev = null;
			for (; last != null; last = last.next)
			{
				// Search for a usable segment
				if (!last.inUse && last.buffer.Length >= size)
				{
					last.inUse = true;
					return last;
				}
				// Search for the last segment that is the same size or smaller than we need
				if (last.buffer.Length <= size)
				{
					prev = last;
				}
			}
			// Didn't find a usable segment, so create one and insert it into the correct location
			PoolNode newBlock = new PoolNode(size);
			if (prev == null)
			{
				newBlock.next = _head;
				_head = newBlock;
			}
			else
			{
				newBlock.next = prev.next;
				prev.next = newBlock;
			}
			// The new node is marked in use before the lock is released, so no concurrent request
			// can also take it.
			newBlock.inUse = true;

			return newBlock;
		}
		#endregion

		#region Nested Types

		private sealed class PoolNode
		{
			public readonly long id;
			public readonly byte[] buffer;
			public volatile bool inUse;
			public volatile PoolNode next;

			public PoolNode(int size)
			{
				// Interlocked.Increment is already atomic, so the lock only serializes
				// construction across all pools.
				lock (typeof(PoolNode))
				{
					// Using a static here means that each buffer is guaranteed to have a unique id.
					id = Interlocked.Increment(ref nextId);
				}
				buffer = new byte[size];
				inUse = false;
				next = null;
			}

			/// <summary>
			/// Ids start at 0x80000000 here, while UnmanagedPoolNode ids start at zero.
			/// </summary>
			private static long nextId = 0x80000000;
		}

		private sealed class PinnedBufferSegment : PinnedMemorySegment
		{
			private readonly BufferHandle handle;
			private readonly object lockObject = new object();

			public PinnedBufferSegment(BufferHandle hBuffer) : base(hBuffer.Buffer)
			{
				this.handle = hBuffer;
			}

			/// <summary>
			/// Disposes of the MemorySegment, releasing its internal unmanged objects to the
			/// MemorySegmentTracker for reuse.
			/// </summary>
			/// <param name="disposing">True to cause underlying memory to be released
			/// to the pool as well.</param>
			protected override void Dispose(bool disposing)
			{
				// Serializes concurrent Dispose calls on this segment. A second pool release is
				// avoided only because BufferHandle.Free checks its freed flag.
				lock (lockObject)
				{
					base.Dispose(disposing);
					if (disposing)
					{
						this.handle.Free();
					}
				}
			}

		}

		/// <summary>
		/// Encapsulates a buffer allocated from a ManagedBufferPool.  Be sure to free this when you are finished
		/// with it, but only ONE time!
		/// </summary>
		public sealed class BufferHandle : IDisposable
		{
			private readonly ManagedBufferPool pool;
			private readonly byte[] buffer;
			private bool freed;
			private readonly object lockObject = new object();

			internal BufferHandle(ManagedBufferPool pool, byte[] buffer)
			{
				this.pool = pool;
				this.buffer = buffer;
			}

			/// <summary>
			/// The underlying buffer.
			/// </summary>
			public byte[] Buffer
			{
				get
				{
					if (freed)
					{
						throw new ObjectDisposedException("BufferHandle");
					}
					return this.buffer;
				}
			}

			/// <summary>
			/// Frees the buffer for reuse.  Be sure to free this only once!
			/// </summary>
			public void Free()
			{
				// The freed flag makes repeated calls harmless, so only the first call returns the
				// array to the pool.
				lock (lockObject)
				{
					if (!freed)
					{
						this.freed = true;
						this.pool.Free(this.buffer);
					}
				}
			}
			#region Implementation of IDisposable

			void IDisposable.Dispose()
			{
 				this.Free();
 			}

			#endregion
		}
		#endregion
	}
	#endregion
}
