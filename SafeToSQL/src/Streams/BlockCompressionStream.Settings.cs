using System.Threading;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Streams {

	internal abstract partial class BlockCompressionStream {
		private int finishedDevices;

		/// <summary>Largest block: its header, footer and the largest stored form of one transfer.</summary>
		protected int MaxBlockLength {
			get { return BufferSize; }
		}

		protected EngineOperationConfig Config {
			get { return EngineConfig; }
		}

		protected int CompressedBlockHeaderSize {
			get { return HeaderSize; }
		}

		/// <summary>Bytes after a block's header besides its payload: the checksum of older archives, none in newer ones.</summary>
		protected int CompressedBlockLengthSize {
			get { return FooterSize; }
		}

		/// <summary>The storage settings (storage type) of the operation.</summary>
		protected OperationConfig StorageSettings {
			get { return OperationConfig; }
		}

		/// <summary>The archive stream the blocks are read from.</summary>
		protected CompressedBlockStream _sourceFileStream {
			get { return Device; }
		}

		/// <summary>
		/// Counts a virtual device of the archive file as done; true for the last of the devices
		/// whose blocks are in the file.
		/// </summary>
		protected bool MarkDeviceFinished() {
			return Interlocked.Increment(ref finishedDevices) == Device.GetArchiveFile().GetDeviceCount(EngineConfig.NumberOfVirtualDevices);
		}
	}
}
