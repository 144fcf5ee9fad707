using System;
using System.IO;

namespace Backup
{
    /// <summary>
    /// The device one archive stream is written to or read from (a file, or a tape stream), with
    /// the packet number that names its threads and log lines.
    /// </summary>
    internal class DeviceStream : Stream
    {
        private readonly Stream inner;
        private readonly int packet;

        internal DeviceStream(Stream inner, int packet)
        {
            if (inner == null)
            {
                throw new ArgumentNullException("inner");
            }
            this.inner = inner;
            this.packet = packet;
        }

        internal int GetPacket()
        {
            return packet;
        }

        public override bool CanRead
        {
            get { return inner.CanRead; }
        }

        public override bool CanSeek
        {
            get { return inner.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return inner.CanWrite; }
        }

        public override long Length
        {
            get { return inner.Length; }
        }

        public override long Position
        {
            get { return inner.Position; }
            set { inner.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return inner.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            inner.SetLength(value);
        }

        public override void Flush()
        {
            inner.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    inner.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
