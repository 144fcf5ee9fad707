/*
 * Reads or builds a name/value attribute block: an 8-byte header, then two tape addresses whose
 * offsets, relative to the block's start, locate UTF-16 strings. The reading constructor seeks to
 * each string and finally to the block's end, so the stream is left at the next block.
 */
using System;
using System.Text;
using System.IO;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
	[Serializable()]
    public sealed class SQLSAFE_ATTRIBUTE_INFO : TapeFormatStructures.ISQL_INFO
    {
        private readonly TapeFormatStructures.SQL_HEADER header;
        TapeFormatStructures.SQL_HEADER TapeFormatStructures.ISQL_INFO.Header
        {
            get { return header; }
        }

        private readonly string name;
        public string Name
        {
            get { return name; }
        }

        private readonly string value;
        public string Value
        {
            get { return value; }
        }

        public SQLSAFE_ATTRIBUTE_INFO(BinaryReader reader)
        {
            // Both string offsets and the final seek are relative to this position.
            long start = reader.BaseStream.Position;
            header = new TapeFormatStructures.SQL_HEADER(reader);
            // Throws EndOfStreamException when fewer bytes remain than the block size minus the
            // header.
            header.AssertNotEndOfStream(reader.BaseStream);
            TapeFormatStructures.MTF_TAPE_ADDRESS nameAddress = new TapeFormatStructures.MTF_TAPE_ADDRESS(reader);
            TapeFormatStructures.MTF_TAPE_ADDRESS valueAddress = new TapeFormatStructures.MTF_TAPE_ADDRESS(reader);
            // A zero size leaves the name null.
            if (nameAddress.Size > 0)
            {
                reader.BaseStream.Seek(start + nameAddress.Offset, SeekOrigin.Begin);
                name = Encoding.Unicode.GetString(reader.ReadBytes(nameAddress.Size));
            }
            if (valueAddress.Size > 0)
            {
                reader.BaseStream.Seek(start + valueAddress.Offset, SeekOrigin.Begin);
                this.value = Encoding.Unicode.GetString(reader.ReadBytes(valueAddress.Size));
            }
            // The seek skips any padding past the strings.
            reader.BaseStream.Seek(start + header.Size, SeekOrigin.Begin);
        }

        public SQLSAFE_ATTRIBUTE_INFO(string name, string value)
        {
            this.name = name;
            this.value = value;
            // 16 is the header plus two 4-byte addresses; for name "ab" and value "xyz" the size
            // is 16 + 4 + 6 = 26.
            uint size = 16;
            if (name != null)
                size += (uint) Encoding.Unicode.GetByteCount(name);
            if (value != null)
                size += (uint) Encoding.Unicode.GetByteCount(value);
            
            this.header = new TapeFormatStructures.SQL_HEADER(0x49415353u, size);
        }
    }
}
