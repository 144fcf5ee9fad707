namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
	/// <summary>
	/// A device (archive file, tape stream) that carries compressed blocks; a filter attaches to
	/// it and then reads or writes blocks through <see cref="ICompressedBlockReader"/> or
	/// <see cref="ICompressedBlockWriter"/>.
	/// </summary>
	public interface ICompressedBlockDevice
	{
	}

	/// <summary>
	/// Reads an archive's compressed blocks one at a time.
	/// </summary>
	public interface ICompressedBlockReader
	{
		/// <summary>Prepares to read blocks of an archive of the given version; false when the device cannot.</summary>
		bool ConfigureReader(System.Version archiveVersion, int maxTransferSize);

		/// <summary>Reads the next block's payload into buffer; false at the end of the stream.</summary>
		bool ReadNextBlock(MemorySegment buffer, out CompressedBlockInfo blockInfo);
	}

	/// <summary>
	/// Writes compressed blocks (header and payload) to an archive.
	/// </summary>
	public interface ICompressedBlockWriter
	{
		/// <summary>Writes one block; context carries the content-map fixups of the block, or null.</summary>
		void WriteNextBlock(CompressedBlockInfo blockInfo, object context);
	}
}
