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
