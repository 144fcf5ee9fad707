// Part of the SQL Server stand-in (see Program.cs), used on machines without SQL Server.
// TDS framing and primitive encoding: reading request messages, building token streams.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Melretro.SQLsafe.Stubs.SqlServer
{
    /// <summary>
    /// Frames TDS traffic: MessageReader joins a request's packets into one payload that TdsReader
    /// walks, and TdsWriter buffers reply tokens until Send splits them into packets of the
    /// session's size.
    /// </summary>
    internal static class PacketType
    {
        public const byte SqlBatch = 1;
        public const byte Rpc = 3;
        public const byte Reply = 4;
        public const byte Attention = 6;
        public const byte TransactionManager = 14;
        public const byte Login7 = 16;
        public const byte PreLogin = 18;
    }

    internal static class Token
    {
        public const byte ColMetadata = 0x81;
        public const byte Error = 0xAA;
        public const byte ReturnValue = 0xAC;
        public const byte LoginAck = 0xAD;
        public const byte Row = 0xD1;
        public const byte ReturnStatus = 0x79;
        public const byte EnvChange = 0xE3;
        public const byte Done = 0xFD;
        public const byte DoneProc = 0xFE;
        public const byte DoneInProc = 0xFF;
    }

    internal static class DoneStatus
    {
        public const ushort Final = 0x00;
        public const ushort More = 0x01;
        public const ushort Error = 0x02;
        public const ushort Count = 0x10;
        public const ushort Attention = 0x20;
    }

    /// <summary>Reads whole TDS messages (one or more packets up to end-of-message) from a stream.</summary>
    internal sealed class MessageReader
    {
        private readonly Stream stream;
        private readonly byte[] header = new byte[8];

        public MessageReader(Stream stream) { this.stream = stream; }

        /// <summary>Returns false when the client has closed the connection.</summary>
        public bool Read(out byte type, out byte[] payload)
        {
            type = 0;
            payload = null;
            var body = new MemoryStream();
            while (true)
            {
                if (!ReadExactly(header, 8))
                    return false;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                var part = new byte[length - 8];
                if (!ReadExactly(part, part.Length))
                    return false;
                body.Write(part, 0, part.Length);
                if ((header[1] & 0x01) != 0)
                    break;
            }
            payload = body.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0)
                    return false;
                done += n;
            }
            return true;
        }
    }

    /// <summary>Little-endian cursor over a request payload.</summary>
    internal sealed class TdsReader
    {
        public readonly byte[] Data;
        public int Pos;

        public TdsReader(byte[] data, int pos = 0) { Data = data; Pos = pos; }

        public bool AtEnd { get { return Pos >= Data.Length; } }
        public byte Byte() { return Data[Pos++]; }
        public ushort UShort() { var v = BitConverter.ToUInt16(Data, Pos); Pos += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(Data, Pos); Pos += 4; return v; }
        public uint UInt() { var v = BitConverter.ToUInt32(Data, Pos); Pos += 4; return v; }
        public long Long() { var v = BitConverter.ToInt64(Data, Pos); Pos += 8; return v; }
        public ulong ULong() { var v = BitConverter.ToUInt64(Data, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(Data, Pos, b, 0, n); Pos += n; return b; }
        public string Unicode(int chars) { var s = Encoding.Unicode.GetString(Data, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() { return Unicode(Byte()); }

        /// <summary>Skips ALL_HEADERS and returns the transaction descriptor found in it (0 if none).</summary>
        public long AllHeaders()
        {
            long descriptor = 0;
            int start = Pos;
            int total = Int();
            while (Pos < start + total)
            {
                int headerStart = Pos;
                int length = Int();
                ushort type = UShort();
                if (type == 2)
                    descriptor = Long();
                Pos = headerStart + length;
            }
            Pos = start + total;
            return descriptor;
        }
    }

    /// <summary>Builds a token stream in memory and sends it as one reply message.</summary>
    internal sealed class TdsWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();

        public void Byte(byte v) { buffer.WriteByte(v); }
        public void UShort(ushort v) { Bytes(BitConverter.GetBytes(v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void UInt(uint v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void ULong(ulong v) { Bytes(BitConverter.GetBytes(v)); }
        public void Bytes(byte[] b) { buffer.Write(b, 0, b.Length); }
        public void Unicode(string s) { Bytes(Encoding.Unicode.GetBytes(s)); }
        public void BVarChar(string s) { s = s ?? ""; Byte((byte)s.Length); Unicode(s); }
        public void UsVarChar(string s) { s = s ?? ""; UShort((ushort)s.Length); Unicode(s); }
        public int Length { get { return (int)buffer.Length; } }

        /// <summary>Writes a token whose body starts with a USHORT length, filled in by the body writer.</summary>
        public void LengthPrefixed(byte token, Action body)
        {
            Byte(token);
            long lengthPos = buffer.Position;
            UShort(0);
            body();
            long end = buffer.Position;
            buffer.Position = lengthPos;
            UShort((ushort)(end - lengthPos - 2));
            buffer.Position = end;
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            LengthPrefixed(Token.EnvChange, () => { Byte(type); BVarChar(newValue); BVarChar(oldValue); });
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            LengthPrefixed(Token.EnvChange, () =>
            {
                Byte(type);
                Byte((byte)newValue.Length); Bytes(newValue);
                Byte((byte)oldValue.Length); Bytes(oldValue);
            });
        }

        public void Message(byte token, int number, byte severity, string text, string server, string proc)
        {
            LengthPrefixed(token, () =>
            {
                Int(number);
                // The state is always 1 here, whereas SQL Server sends the state the message was
                // raised with.
                Byte(1);            // state
                Byte(severity);
                UsVarChar(text.Length > 4000 ? text.Substring(0, 4000) : text);
                BVarChar(server);
                BVarChar(proc ?? "");
                Int(1);             // line number
            });
        }

        /// <summary>DONE/DONEPROC/DONEINPROC. The client counts rows affected only when curCmd is not SELECT (0xC1).</summary>
        public void Done(byte token, ushort status, long rowCount, ushort curCmd = 0xC1)
        {
            Byte(token);
            UShort(status);
            // Unless the caller passes another value, curCmd is 0xC1 for every statement, whereas
            // SQL Server sends the token of the statement that actually ran.
            UShort(curCmd);
            Long(rowCount);
        }

        /// <summary>Sends the buffered tokens as a reply message split into packets, then clears the buffer.</summary>
        public void Send(Stream stream, int packetSize, byte type = PacketType.Reply)
        {
            byte[] data = buffer.ToArray();
            buffer.SetLength(0);
            int max = packetSize - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(max, data.Length - offset);
                bool last = offset + n >= data.Length;
                var packet = new byte[n + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Bytes 4-5 (SPID) and 7 (window) stay zero, whereas SQL Server puts the session's
                // SPID in each reply packet header.
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
            stream.Flush();
        }
    }
}
