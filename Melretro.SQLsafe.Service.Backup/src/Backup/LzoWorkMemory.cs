/*
 * Allocates one aligned block of native work memory for the LZO compressor and releases it through
 * the dispose pattern. The block size comes from a size code of 13 to 16. The file also lists the
 * compressor variants, which carry the same 13 to 16 suffixes, together with the default variant
 * and the default block limit.
 */
using System;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared;
using Reporting;

namespace Backup
{
    /// <summary>
    /// Allocates the aligned work memory used by the LZO compressor.
    /// </summary>
    internal sealed partial class LzoWorkMemory : IDisposable
    {
        #region work memory sizes

        /// <summary>
        /// Each size code maps to a power of two: 13 gives 32768 bytes, and each step up doubles
        /// the size, reaching 262144 bytes for 16.
        /// </summary>
        private const ulong WORKMEM_SIZE_13 = 32768UL;
        private const ulong WORKMEM_SIZE_14 = 65536UL;
        private const ulong WORKMEM_SIZE_15 = 131072UL;
        private const ulong WORKMEM_SIZE_16 = 262144UL;

        #endregion

        #region "constants"

        internal const int DefaultBlockLimit = 20;
        internal const LzoVariant DefaultVariant = LzoVariant.nrv_lzo1x_1_b1_14;

        #endregion

        #region "workmem area"

        private readonly IntPtr m_aligned_workarea;

        #endregion

        #region "work memory tracking variables"

        private bool m_disposed;

        #endregion

        /// <summary>
        /// Allocates resources used by Lempel-Ziv library. 
        /// </summary>
        /// <param name="workmemSize"></param>
        internal LzoWorkMemory (int workmemSize)
        {
            // Allocate workmem space
            uint workmem = 0;

            if (workmemSize == 13)
                workmem = (uint) WORKMEM_SIZE_13;
            else if (workmemSize == 14)
                workmem = (uint) WORKMEM_SIZE_14;
            else if (workmemSize == 15)
                workmem = (uint) WORKMEM_SIZE_15;
            else if (workmemSize == 16)
                workmem = (uint) WORKMEM_SIZE_16;

            // Any size code outside 13 to 16 leaves workmem at 0, so a value such as 12 or 17
            // throws here before anything is allocated.
            if (workmem == 0)
            {
                throw new SQLsafeException( "Workmem size not set!" );
            }

            m_aligned_workarea = NativeLzo.AlignedMalloc( IntPtr.Zero, workmem, 4096, 64 );

            // A zero pointer means the allocation failed, so the last Win32 error is read at once,
            // before another call can replace it, and turned into the exception message.
            if (m_aligned_workarea == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error ();
                throw new SQLsafeException( string.Format("Work memory could not be allocated because of: {0}", NativeMethods.GetErrorMessage(error)));
            }
        }


        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }


        ~LzoWorkMemory()
        {
           Dispose( false );
        }

        #region LzoVariant enum

        /// <summary>
        /// Values come in groups of four, one group for each letter code in the order a1, a2, b1,
        /// b2, c1, and each group runs through suffixes 13 to 16. So value = group * 4 + (suffix -
        /// 13), and the default b1_14 is 2 * 4 + 1 = 9.
        /// </summary>
        internal enum LzoVariant : int
        {
// ReSharper disable InconsistentNaming
            nrv_lzo1x_1_a1_13 = 0,
            nrv_lzo1x_1_a1_14 = 1,
            nrv_lzo1x_1_a1_15 = 2,
            nrv_lzo1x_1_a1_16 = 3,
            nrv_lzo1x_1_a2_13 = 4,
            nrv_lzo1x_1_a2_14 = 5,
            nrv_lzo1x_1_a2_15 = 6,
            nrv_lzo1x_1_a2_16 = 7,
            nrv_lzo1x_1_b1_13 = 8,
            nrv_lzo1x_1_b1_14 = 9,
            nrv_lzo1x_1_b1_15 = 10,
            nrv_lzo1x_1_b1_16 = 11,
            nrv_lzo1x_1_b2_13 = 12,
            nrv_lzo1x_1_b2_14 = 13,
            nrv_lzo1x_1_b2_15 = 14,
            nrv_lzo1x_1_b2_16 = 15,
            nrv_lzo1x_1_c1_13 = 16,
            nrv_lzo1x_1_c1_14 = 17,
            nrv_lzo1x_1_c1_15 = 18,
            nrv_lzo1x_1_c1_16 = 19,
// ReSharper restore InconsistentNaming
        }

        #endregion
    }
}
