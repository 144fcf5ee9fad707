using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace PassthroughFilters
{
    public interface IBlockWriter
    {
        /// <summary>
        /// Reads the next block of a virtual device into the buffer; returns the number of bytes read.
        /// </summary>
        int ReadBlock(int deviceNumber, byte[] buffer);
        void Finish();
    }
}
