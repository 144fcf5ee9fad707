/*
 * Tests that each pool gives a freed buffer to the next request, zeroes it on reuse, and releases
 * unused buffers on Trim.
 */
using System;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>The buffer pools of the backup and restore engines hand out segments and take them back.</summary>
	public class BufferPoolTests
	{
		[Fact]
		public void ManagedPoolReusesFreedBuffers()
		{
			var pool = new ManagedBufferPool();
			ManagedBufferPool.BufferHandle first = pool.GetBuffer(1000);
			byte[] array = first.Buffer;
			array[0] = 7;
			ManagedBufferPool.BufferHandle second = pool.GetBuffer(1000);
			Assert.True(array.Length >= 1000);
			Assert.NotSame(array, second.Buffer);

			first.Free();
			// Freeing a second time does not throw, but the freed handle's Buffer does.
			first.Free();
			Assert.Throws<ObjectDisposedException>(() => first.Buffer);
			Assert.Equal(array.Length, pool.TotalFree);
			ManagedBufferPool.BufferHandle again = pool.GetBuffer(500);
			Assert.Same(array, again.Buffer);
			// The array is reused for a smaller request, and the 7 written earlier now reads 0.
			Assert.Equal(0, again.Buffer[0]);

			using (PinnedMemorySegment pinned = pool.GetPinnedBuffer(64))
				Marshal.WriteByte(pinned.Ptr, 5);
			((IDisposable)second).Dispose();
			pool.Trim();
			// The pinned buffer and second have been returned, so after Trim only the array held
			// by again remains.
			Assert.Equal(array.Length, pool.TotalBytes);
			Assert.Equal(array.Length, pool.TotalUsed);
		}

		[Fact]
		public void UnmanagedPoolReusesFreedSegments()
		{
			var pool = new UnmanagedBufferPool();
			MemorySegment first = pool.GetBuffer(4096);
			IntPtr memory = first.Ptr;
			Assert.True(first.Size >= 4096);
			Marshal.WriteByte(memory, 9);
			MemorySegment second = pool.GetBuffer(4096);
			Assert.NotEqual(memory, second.Ptr);

			first.Dispose();
			MemorySegment again = pool.GetBuffer(100);
			Assert.Equal(memory, again.Ptr);
			Assert.Equal(0, Marshal.ReadByte(again.Ptr));

			second.Dispose();
			pool.Trim();
			// After Trim only again's segment is counted; once it is freed as well, Trim leaves 0
			// bytes.
			Assert.Equal(again.Size, pool.TotalBytes);
			again.Dispose();
			pool.Trim();
			Assert.Equal(0, pool.TotalBytes);
		}
	}
}
