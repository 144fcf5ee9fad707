/*
 * Holds one extent's file id, extent id and VDI device, plus a packed 64-bit backup location with
 * accessors that read and rewrite single bit fields.
 */
using System.Runtime.CompilerServices;
using Melretro.SQLsafe.IO;

namespace Melretro.SQLsafe.IO
{
    public class XB_EMap
    {
        private const ulong FH_NEXT_NDX_MASK = 0x3F;
        private const ulong FH_NEXT_OFS_MASK = 0x000FFFFFFFFFFFFF;

        /// <summary>
        /// Packed layout: bits 58-63 hold the backup file id, bits 52-57 the extent index, and bits
        /// 0-51 the backup file offset. File id 3, index 1 and offset 0x1000 pack to
        /// (3&lt;&lt;58)|(1&lt;&lt;52)|0x1000.
        /// </summary>
        private ulong m_iInfo;
        private uint m_extentId;
        private ushort m_fileId; // Unsigned 16-bit Integer - FileId

        private byte m_vdiDevice;

        public XB_EMap()
        {
        }

        public ushort GetFileId() { return m_fileId; }
        public uint GetExtentId() { return m_extentId; }
        public ulong GetBkpInfo() { return m_iInfo; }
        public byte GetBkpFileId()
        {
            return (byte)((m_iInfo >> 58) & FH_NEXT_NDX_MASK);
        }
        public byte GetBkpExtentNdx()
        {
            return (byte)((m_iInfo >> 52) & FH_NEXT_NDX_MASK);
        }
        public ulong GetBkpFileOfs()
        {
            return (m_iInfo & 0x000FFFFFFFFFFFFF);
        }

        public void SetFileId(ushort value) { m_fileId = value; }
        public void SetExtentId(uint value) { m_extentId = value; }
        public void SetBkpInfo(ulong iInfo) { m_iInfo = iInfo; }
        /// <summary>
        /// Each setter clears its field before ORing in the new value, so the other fields keep
        /// their bits.
        /// </summary>
        public void SetBkpFileId(byte iId)
        {
            m_iInfo &= ~(FH_NEXT_NDX_MASK << 58);
            m_iInfo |= ((ulong)iId) << 58;
        }
        public void SetBkpExtentNdx(byte iNdx)
        {
            m_iInfo &= ~(((ulong)FH_NEXT_NDX_MASK) << 52);
            m_iInfo |= (((ulong)iNdx) & FH_NEXT_NDX_MASK) << 52;
        }
        public void SetBkpFileOfs(ulong iOfs)
        {
            m_iInfo &= ~ (ulong)(FH_NEXT_OFS_MASK);
            m_iInfo |= iOfs & FH_NEXT_OFS_MASK; 
        }

        public byte VdiDevice
        {
            get { return m_vdiDevice; }
            set { m_vdiDevice = value; }
        }
        
        /// <summary>
        /// Clears the packed info, the file id and the extent id; VdiDevice keeps its value.
        /// </summary>
        public void Init()
        {
            m_iInfo = 0;
            m_fileId = 0;
            m_extentId = 0;
        }
    }
}
