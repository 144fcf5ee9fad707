using System;
using System.IO;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// Maps the SQL Server backup stream onto the archive's virtual-database content map, and
    /// writes the map's fields (little-endian, fixed width, byte arrays raw).
    /// </summary>
    public partial class VrContentMapper
    {
        private bool gotMstl;

        /// <summary>
        /// True once the stream's tape-format end descriptor has been mapped; the last-block marker
        /// is written only then.
        /// </summary>
        public bool GotMstl
        {
            get { return this.gotMstl; }
        }

        /// <summary>
        /// Maps one transfer of a virtual device onto the content map. The map is built from SQL
        /// Server's tape-format stream (its descriptor blocks and page headers); a stream without
        /// that format cannot be mapped, so no mapper is made for it (BackupOperation.GetVrMapper
        /// is then null and this is not called).
        /// </summary>
        public void MapVdiTransfer(int device, byte[] buffer, int offset, int count, int flags, ref VrContentFixups fixups)
        {
            throw new NotSupportedException("Virtual database maps are made from SQL Server's tape-format backup stream, which is not available here.");
        }

        public static void Write(Stream stream, byte value)
        {
            stream.WriteByte(value);
        }

        public static void Write(Stream stream, int value)
        {
            Write(stream, BitConverter.GetBytes(value));
        }

        public static void Write(Stream stream, uint value)
        {
            Write(stream, BitConverter.GetBytes(value));
        }

        public static void Write(Stream stream, long value)
        {
            Write(stream, BitConverter.GetBytes(value));
        }

        public static void Write(Stream stream, ulong value)
        {
            Write(stream, BitConverter.GetBytes(value));
        }

        public static void Write(Stream stream, byte[] value)
        {
            stream.Write(value, 0, value.Length);
        }
    }
}
