using System;
using Melretro.SQLsafe.Shared.Service;

namespace CompressionFilters
{
    internal sealed partial class DecompressingReadStream
    {
        /// <summary>Set by the header of the device's last block.</summary>
        private Boolean _eor;

        /// <summary>The engine configuration the blocks are read with (the archive's version and transfer size).</summary>
        private EngineOperationConfig _operation
        {
            get { return engineConfig; }
        }
    }
}
