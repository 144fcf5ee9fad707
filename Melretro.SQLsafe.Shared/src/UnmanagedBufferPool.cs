using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
	#region Class UnmanagedBufferPool

	/// <summary>
	/// A pool of unmanaged buffers.  This class is thread safe.
	/// </summary>
	public sealed class UnmanagedBufferPool
	{
		#region Private Fields

		private readonly object lockObject = new object();
		private volatile UnmanagedPoolNode _head = null;

		#endregion

		#region Public Fields

		/// <summary>
		/// Default buffer pool.
		/// </summary>
		public static readonly UnmanagedBufferPool Default = new UnmanagedBufferPool();

		#endregion

		#region Public Methods
		#region Segments

		/// <summary>
		/// Returns a segment of no less than the given size.  Be sure to release this using Release() when
		/// done, for best performance and memory conservation.
		/// </summary>
		/// <param name="size"></param>
		/// <returns></returns>
		public MemorySegment GetBuffer(int size)
		{
			UnmanagedPoolNode segment;
			lock (lockObject)
			{
				if (_head == null)
				{
					// The first call seeds the list with a free node of the requested size, which
					// GetBufferInternal then finds and hands out.
					_head = new UnmanagedPoolNode(size, this);
				}
				segment = GetBufferInternal(size);
			}
			// Zeroes the whole segment, which can be larger than the request, outside the lock.
			// The node is already marked in use.
			RtlZeroMemory(segment.segment.Ptr, (IntPtr)segment.segment.Size);
			return new UnmanagedBufferSegment(segment.segment, this);
		}

		/// <summary>Fills the memory with zeros, as Kernel32's RtlZeroMemory does (Kernel32 is not there on every platform).</summary>
		private static unsafe void RtlZeroMemory(IntPtr destination, IntPtr byteCount)
		{
			byte* target = (byte*)destination;
			long length = (long)byteCount;
			for (long i = 0; i < length; i++)
				target[i] = 0;
		}

		/// <summary>
		/// Matches nodes by native pointer rather than by object reference. The release time is
		/// recorded so that Trim(age) can skip recently freed nodes.
		/// </summary>
		private void Free(GCMemorySegment buffer)
		{
			lock (lockObject)
			{
				for (UnmanagedPoolNode segment = _head; segment != null; segment = segment.next)
				{
					if (segment.segment.Ptr == buffer.Ptr)
					{
						segment.inUse = false;
						segment.lastReleased = DateTime.UtcNow;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Trims the buffer pool, deallocating any unnused buffers that are older than the given age.
		/// </summary>
		public void Trim()
		{
			Trim(0);
		}

		/// <summary>
		/// Trims the buffer pool, deallocating any unnused buffers that are older than the given age.
		/// </summary>
		/// <param name="age">The minimum age of buffers to deallocate, in minutes.</param>
		public void Trim(int age)
		{
			ArgumentHelper.AssertNotOutOfRange(age, 0, int.MaxValue, "age");
			
			// Nodes released after this cutoff are kept. With age 5 at 12:00 UTC, a node freed at
			// 11:57 survives and one freed at 11:50 is released. Age 0 releases every free node. A
			// node never freed keeps DateTime.MinValue, but it stays in use until then.
			DateTime minimumAge = DateTime.UtcNow.AddMinutes(-age);

			lock (lockObject)
			{
				// Determine the original size.
				long originalSize = TotalBytes;
				if (originalSize > 0)
				{
					UnmanagedPoolNode head = null;
					UnmanagedPoolNode tail = null;

					// For each segment, either put it in the new pool or release it.
					for (UnmanagedPoolNode buffer = _head; buffer != null; buffer = buffer.next)
					{
						// A node is kept if it is borrowed or was freed too recently.
						if (buffer.inUse || buffer.lastReleased > minimumAge)
						{
							if (head == null)
							{
								head = buffer;
							}
							if (tail != null)
							{
								tail.next = buffer;
							}
							tail = buffer;
						}
						else
						{
							// The node is marked in use before its native memory is released, so a
							// stale reference to it cannot be handed out again.
							buffer.inUse = true;
							buffer.segment.Release();
						}
					}
					
					// Arrange for the process just in case this is the end of the list
					if (tail != null)
					{
						// Cuts off any trailing nodes that were released. If nothing was kept,
						// head stays null and the pool becomes empty.
						tail.next = null;
					}

					// Put the new segment into the pool and release now-unused resources.
					_head = head;
					long newSize = TotalBytes;
					Logger.DebugFormat("Trimmed Unmanaged Buffer Pool.  Size reduced from {0:#,0} bytes to {1:#,0} bytes.", originalSize, newSize);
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
					for (UnmanagedPoolNode segment = _head; segment != null; segment = segment.next)
					{
						size += segment.segment.Size;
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
					for (UnmanagedPoolNode segment = _head; segment != null; segment = segment.next)
					{
						if (!segment.inUse)
						{
							size += segment.segment.Size;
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
					for (UnmanagedPoolNode segment = _head; segment != null; segment = segment.next)
					{
						if (segment.inUse)
						{
							size += segment.segment.Size;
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
			/// The list is kept in ascending size order. The first free node at least as large as
			/// the request is reused. Otherwise a new node goes after the last node no larger than
			/// the request.
			/// </summary>
			private UnmanagedPoolNode GetBufferInternal(int size)
			{
				UnmanagedPoolNode last = _head;
				UnmanagedPoolNode prev = null;
				for (; last != null; last = last.next)
				{
					// If we find an unused block of the right size, then reuse it.
					if (!last.inUse && last.segment.Size >= size)
					{
						last.inUse = true;
						return last;
					}
					// Search for the last segment that is the same size or smaller than we need
					if (last.segment.Size <= size)
					{
						prev = last;
					}
				}

				// If we don't find a usable buffer, then create a new one and put it in the appropriate place.
				UnmanagedPoolNode newBlock = new UnmanagedPoolNode(size, this);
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
				// The new node is marked in use before the lock is released, so no concurrent
				// request can also take it.
				newBlock.inUse = true;
				return newBlock;
			}

		#endregion

		#region Nested Types

		private sealed class UnmanagedPoolNode
		{
			private static long nextId = 0;
			public readonly long id;
			public readonly GCMemorySegment segment;
			public volatile bool inUse;
			public volatile UnmanagedPoolNode next;
			public DateTime lastReleased;

			public UnmanagedPoolNode(int size, UnmanagedBufferPool pool)
			{
				lock (typeof(UnmanagedPoolNode))
				{
					// Reading nextId separately after the increment is consistent only because
					// every increment happens under this type lock.
					Interlocked.Increment(ref nextId);
					id = nextId;
				}
				segment = new GCMemorySegment(size);
				inUse = false;
				next = null;
				lastReleased = DateTime.MinValue;
			}
		}

		private sealed class UnmanagedBufferSegment : MemorySegment
		{
			public readonly GCMemorySegment segment;
			private readonly UnmanagedBufferPool pool;
			private volatile bool freed;
			private readonly object lockObject = new object();

			public UnmanagedBufferSegment(GCMemorySegment segment, UnmanagedBufferPool pool) : base(segment.Ptr, segment.Size)
			{
				this.segment = segment;
				this.pool = pool;
			}

			/// <summary>
			/// Disposes of the MemorySegment, releasing its internal unmanged objects to the
			/// MemorySegmentTracker for reuse.
			/// </summary>
			/// <param name="disposing">True to cause underlying memory to be released
			/// to the pool as well.</param>
			protected override void Dispose(bool disposing)
			{
				lock (lockObject)
				{
					// The freed flag makes only the first Dispose return the segment to the pool
					// and dispose the base. Later calls do nothing.
					if (!freed)
					{
						freed = true;
						// Finalizer-driven disposal (disposing false) never returns the segment to
						// the pool.
						if (disposing && pool != null)
						{
							this.pool.Free(this.segment);
						}
						base.Dispose (disposing);
					}
				}
			}
		}

		#endregion
	}
	#endregion
}
