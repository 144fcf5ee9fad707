using System;
using System.Collections.Generic;
using System.IO;

namespace Backup
{
    /// <summary>
    /// The device one archive stream is written to or read from (a file, or a tape stream), with
    /// the packet number that names its threads and log lines. Its mirrors (DeviceStack) get every
    /// write, position and length change of the device, so each holds the same archive; a mirror
    /// that fails is skipped from then on, unless failOnMirrorError makes its failure the device's.
    /// </summary>
    internal class DeviceStream : Stream
    {
        private readonly Stream inner;
        private readonly int packet;
        private readonly DeviceStack[] mirrors;
        private readonly List<string> messages;
        private readonly bool failOnMirrorError;

        internal DeviceStream(Stream inner, int packet)
            : this(inner, packet, null, null, false)
        {
        }

        internal DeviceStream(Stream inner, int packet, DeviceStack[] mirrors, List<string> messages, bool failOnMirrorError)
        {
            if (inner == null)
            {
                throw new ArgumentNullException("inner");
            }
            this.inner = inner;
            this.packet = packet;
            this.mirrors = mirrors ?? new DeviceStack[0];
            this.messages = messages;
            this.failOnMirrorError = failOnMirrorError;
        }

        /// <summary>Does to each mirror still working what was done to the device.</summary>
        private void Mirror(Action<Stream> action)
        {
            foreach (DeviceStack mirror in mirrors)
            {
                if (mirror.HasFailed())
                {
                    continue;
                }
                try
                {
                    action(mirror.GetStream());
                }
                catch (Exception x)
                {
                    mirror.SetFailed(x, messages);
                    if (failOnMirrorError)
                    {
                        throw;
                    }
                }
            }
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
            set
            {
                inner.Position = value;
                Mirror(m => m.Position = value);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return inner.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            Mirror(m => m.Write(buffer, offset, count));
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long position = inner.Seek(offset, origin);
            Mirror(m => m.Position = position);
            return position;
        }

        public override void SetLength(long value)
        {
            inner.SetLength(value);
            Mirror(m => m.SetLength(value));
        }

        public override void Flush()
        {
            inner.Flush();
            Mirror(m => m.Flush());
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    inner.Dispose();
                    foreach (DeviceStack mirror in mirrors)
                    {
                        mirror.GetStream().Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
