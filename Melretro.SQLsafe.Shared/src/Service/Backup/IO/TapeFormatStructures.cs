using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// Describes the block of compressed data being written to tape.
    /// </summary>
    public struct CompressedBlockInfo
    {
        /// <summary>
        /// True if this is the last block of data.
        /// </summary>
        public bool IsLastBlock;

        /// <summary>
        /// The device number being written to.
        /// </summary>
        public Int32 DeviceNumber;

        /// <summary>
        /// Describes what the block of compressed data contains.
        /// </summary>
        public CompressionLevel CompressionLevel;	// how the data should be decompressed
        /// <summary>
        /// The length of the data after decompression.
        /// </summary>
        public Int32 UncompressedLength;
        /// <summary>
        /// The compressed data.
        /// </summary>
        public MemorySegment CompressedData;

        /// <summary>
        /// Creates a struct that represents the last embedded block.
        /// </summary>
        /// <param name="deviceNumber">Device number.</param>
        /// <returns>A block info struct used to indicate that the last compressed block has been received, and
        /// should be written to the embedded tape.</returns>
        public static CompressedBlockInfo CreateLastBlock(int deviceNumber)
        {
            // An end marker carries no payload: MemorySegment.Empty stands in for data, and length
            // and compression level stay at their defaults.
            return new CompressedBlockInfo() {DeviceNumber = deviceNumber, IsLastBlock = true, CompressedData = MemorySegment.Empty};
        }

        /// <summary>
        /// Gets or sets the block number in the device where the compressed data is written.
        /// </summary>
        public int DeviceBlock;
    }

    /// <summary>
    /// Efficient methods for working with RAW tape backup files.  Developed
    /// according to the TF TN13 Backup Format specifications.
    /// .
    /// Generally, these all follow the same pattern: There is a structure,
    /// some methods, and a constructor that reads the data from a BinaryReader.
    /// .
    /// 
    /// </summary>
    /// <see cref="http://www.microsoft.com/downloads/details.aspx?familyid=139a2921-96ab-43e4-9306-dcd7702369cf&amp;displaylang=en"/>
    public sealed class TapeFormatStructures
    {
        /// <summary>
        /// Stream header types of the product's own metadata blocks ("SFMI", "SFMD" little-endian).
        /// </summary>
        public enum SQL_SIGNATURE : uint
        {
            /// <summary>Where a metadata block of a backup set is stored.</summary>
            SQLSAFE_METADATA_INFO = 0x494D4653,

            /// <summary>Header of a metadata block in the data stream.</summary>
            SQLSAFE_METADATA_HEADER = 0x444D4653
        }

        /// <summary>
        /// Block identifiers
        /// </summary>
        /// <see cref="http://www.microsoft.com/downloads/details.aspx?familyid=139a2921-96ab-43e4-9306-dcd7702369cf&amp;displaylang=en"/>
        public enum BlockTypes : uint
        {
            /// <summary>
            /// Tape Descriptor block
            /// </summary>
            TapeDescriptorBlock = 0x45504154,

            /// <summary>
            /// Start of Data Set header
            /// </summary>
            StartDataSetDescriptorBlock = 0x54455353,

            /// <summary>
            /// Volume Header block
            /// </summary>
            VolumeDescriptorBlock = 0x424C4F56,

            /// <summary>
            /// Config Info header
            /// </summary>
            SqlConfigInfoDescriptorBlock = 0x4943534D,

            /// <summary>
            /// Data header
            /// </summary>
            SqlDataDescriptorBlock = 0x4144534D,

            /// <summary>
            /// Transaction Log header
            /// </summary>
            SqlTransactionLogDescriptorBlock = 0x4C54534D,

            /// <summary>
            /// Log Sequence Number header
            /// </summary>
            SqlLogSequenceNumberDescriptorBlock = 0x534C534D,

            /// <summary>
            /// End of Data Set header
            /// </summary>
            EndSetDescriptorBlock = 0x54455345,

            /// <summary>
            /// End of Tape Marker
            /// </summary>
            EndTapeMarkerDescriptorBlock = 0x4D544F45,

            /// <summary>
            /// Filemark
            /// </summary>
            SoftFilemarkDescriptorBlock = 0x424D4653,

            /// <summary>
            /// Pad data stream
            /// </summary>
            StreamPad = 0x44415053,

            /// <summary>
            /// Padding for backup modulo copy
            /// </summary>
            StreamPadMBC = 0x5043544F,

            /// <summary>
            /// Terminates each tape block
            /// </summary>
            AlignmentStreamPad = 0x44415041,

            /// <summary>
            /// Configuration dump from SQL Server
            /// </summary>
            SqlConfigStream = 0x4943514D,

            /// <summary>
            /// Data dump from SQL Server
            /// </summary>
            SqlDataStream = 0x4144514D,

            /// <summary>
            /// Transaction log dump from SQL Server
            /// </summary>
            SqlTransactionLogStream = 0x4C54514D,

            /// <summary>
            /// Map of corrupt or missing blocks
            /// .
            /// The data here will be either a zero, or a map of the missing or
            /// bad index Pages in the current data stream.
            /// </summary>
            SetMapStream = 0x504D5354,

            /// <summary>
            /// Storage Engine Raid stream
            /// </summary>
            RaidStream = 0x44494152,

            /// <summary>
            /// Checksum dump
            /// </summary>
            ChecksumStream = 0x4D555343,

            /// <summary>
            /// SQL Server file data
            /// </summary>
            SqlFileInfo = 0x4E494653,

            /// <summary>
            /// SQL Server Filegroup data
            /// </summary>
            SqlFilegroupInfo = 0x49474653,

            /// <summary>
            /// SQL Server Configuration Info
            /// </summary>
            SqlConfigInfo = 0x4E494353,

            /// <summary>
            /// Generic Named Stream.
            /// </summary>
            GenericData = 0x5353514D,

            /// <summary>
            /// PDB Generic Unnamed Stream.
            /// </summary>
            SqlFileStreamDescriptorBlock = 0x53364850,
        };

        /// <summary>
        /// The only payload we're caring about is SQL_CONFIG_INFO, SQL_LSNs, and 
        /// SQL_FILEGROUP_INFO along with any SQL_FILE_INFO that's there.
        /// </summary>
        public interface ISQL_INFO
        {
            /// <summary>
            /// We want this for size and the type
            /// .
            /// **MAY BE NULL**
            /// </summary>
            SQL_HEADER Header { get; }
        }

        /// <summary>
        /// Structure representing an offset and length for some arbitrarily long
        /// data.
        /// .
        /// -- Suggested method for pulling out ASCII strings:
        /// -- ASCIIEncoding.ASCII.GetString(reader.ReadBytes( MTF_TAPE_ADDRESS.Length ));
        /// </summary>
        [Serializable()]
        public struct MTF_TAPE_ADDRESS
        {
            /// <summary>
            /// Size of the structure in bytes
            /// </summary>
            public const int Length = 4;

            /// <summary>
            /// Size and offset are each 16 bits, so a payload is at most 65535 bytes and must start
            /// within 65535 bytes of its block.
            /// </summary>
            private readonly UInt16 size;

            /// <summary>
            /// Size of the payload in bytes
            /// </summary>
            public UInt16 Size
            {
                get { return size; }
            }

            /// <summary>
            /// The offset is relative to the start of the enclosing block, not the stream; readers
            /// add their recorded start position to it.
            /// </summary>
            private readonly UInt16 offset; // bytes after the beginning of 
            /// <summary>
            /// Offset in byte from the beginning of the block to the desired address
            /// </summary>
            public UInt16 Offset
            {
                get { return offset; }
            }

            ///<summary>
            /// Standard constructor; assigns the members appropriately
            ///</summary>
            ///<param name="size">Payload length measured in bytes</param>
            ///<param name="offset">Bytes from the beginning of the block</param>
            public MTF_TAPE_ADDRESS(UInt16 size, UInt16 offset)
            {
                this.size = size;
                this.offset = offset;
            }

            /// <summary>
            /// Binary constructor; assumes that the BinaryReader is at the right position.
            /// </summary>
            /// <param name="reader">Provides the binary values to create the struct</param>
            public MTF_TAPE_ADDRESS(BinaryReader reader)
            {
                // Field order is size then offset, little-endian, 4 bytes in total to match
                // Length.
                size = reader.ReadUInt16();
                offset = reader.ReadUInt16();
            }

            /// <summary>
            /// Save data out to the writer, starting at its current position.
            /// </summary>
            /// <param name="writer">Target stream for saving data</param>
            public void Write(BinaryWriter writer)
            {
                // Written in the same order the reader constructor reads, so Write followed by the
                // BinaryReader constructor round-trips.
                writer.Write(size);
                writer.Write(offset);
            }
        }

        /// <summary>
        /// Structure representing SQLServer's version of a timestamp.
        /// .
        /// -- T-SQL Statement for getting the 5 byte format
        /// -- 	DECLARE @t DATETIME SET @t = dbo.fn_Timestamp()
        /// -- 	SELECT	CAST( DATEPART( yyyy, @t ) AS BINARY(3) ) 
        /// -- 			+ CAST( DATEPART( mm, @t ) AS BINARY(1) ) 
        /// -- 			+ SUBSTRING( CAST( DATEPART( dd, @t ) AS BINARY(3) ), 3, 1 )
        /// -- 			*** "Get the odd bit and 4 bits for Hour" 
        /// -- 			+ CAST( @t - CAST(CAST(@t AS INT) AS DATETIME) AS BINARY(5) ) 
        /// -- 	SELECT	CAST( DATEPART( hh, @t ) AS BINARY(1) & 0x0f ) 
        /// -- 			+ CAST( DATEPART( n, @t ) AS BINARY(1) ) 
        /// -- 			+ CAST( DATEPART( s, @t ) AS BINARY(1) ) 
        /// -- 	SELECT @t
        /// -- This is an example of what the first 3 bytes should look like:
        /// -- 	|19|98|12|24|
        /// -- 	|07||A2|24|
        /// -- It translates to 1998-12-24 07:00:24.946
        /// </summary>
        [Serializable()]
        public struct MTF_DATE_TIME
        {
            /// <summary>
            /// Size of the structure in bytes
            /// </summary>
            public const int Length = 5;

            /// <summary>
            /// Holds the 5 raw bytes; the fields are bit-packed across byte boundaries, so nothing
            /// is decoded until ToDateTime.
            /// </summary>
            private readonly byte[] bits;

            /// <summary>Packs a time to the second (year 14 bits, month 4, day 5, hour 5, minute 6, second 6).</summary>
            public MTF_DATE_TIME(DateTime time)
            {
                long packed = ((long)time.Year << 26) | ((long)time.Month << 22) | ((long)time.Day << 17)
                    | ((long)time.Hour << 12) | ((long)time.Minute << 6) | (long)time.Second;
                bits = new byte[] { (byte)(packed >> 32), (byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed };
            }

            public void Write(BinaryWriter writer)
            {
                writer.Write(bits);
            }

            public MTF_DATE_TIME(BinaryReader reader)
            {
                // Near end of stream ReadBytes may return fewer than 5 bytes, and ToDateTime would
                // then index past the array.
                bits = reader.ReadBytes(MTF_DATE_TIME.Length);
            }

            /// <summary>
            /// The 40 bits pack year 14, month 4, day 5, hour 5, minute 6 and second 6, most
            /// significant first.
            /// </summary>
            public DateTime ToDateTime(DateTimeKind kind)
            {
                // Year takes all 8 bits of byte 0 and the top 6 of byte 1; e.g. bytes 0x1F,0x3C
                // give 31<<6 | 15 = 1999.
                int year = (bits[0] << 6 | bits[1] >> 2);
                // Month is the low 2 bits of byte 1 followed by the top 2 bits of byte 2.
                int month = (bits[1] & 3) << 2 | (bits[2] >> 6);
                // Day is bits 1 to 5 of byte 2; mask 62 is binary 111110, shifted right once to
                // give 0 to 31.
                int day = (bits[2] & 62) >> 1;
                // Hour straddles bytes: the lowest bit of byte 2 is its top bit, the upper nibble
                // of byte 3 the rest.
                int hour = (bits[2] & 1) << 4 | (bits[3] >> 4);
                int minute = (bits[3] & 15) << 2 | (bits[4] >> 6);
                int second = bits[4] & 63;

                // An all-zero date means no date was recorded; returning MinValue avoids the
                // exception the DateTime constructor would throw.
                if (year == 0 || month == 0 || day == 0)
                {
                    return DateTime.MinValue;
                }

                // Hour, minute or second values out of range still make this constructor throw
                // ArgumentOutOfRangeException.
                return new DateTime(year, month, day, hour, minute, second, kind);
            }
        }

        /// <summary>
        /// Structure representing a binary representation of a Guid.
        /// </summary>
        [Serializable()]
        public struct MTF_UUID
        {
            /// <summary>
            /// Size of the structure in bytes
            /// </summary>
            public const int Length = 16;

            /// <summary>
            /// The 16 raw bytes are passed to the Guid constructor unchanged, so they use that
            /// constructor's byte order.
            /// </summary>
            private readonly byte[] bits;

            public MTF_UUID(Guid value)
            {
                bits = value.ToByteArray();
            }

            public void Write(BinaryWriter writer)
            {
                writer.Write(bits);
            }

            /// <summary>
            /// Binary constructor; the binary reader's position is assumed to be correct!
            /// </summary>
            /// <param name="reader"></param>
            public MTF_UUID(BinaryReader reader)
            {
                // A short read leaves fewer than 16 bytes, and the Guid constructor will then
                // throw.
                bits = reader.ReadBytes(MTF_UUID.Length);
            }

            /// <summary>
            /// Makes this struct as a Guid
            /// </summary>
            /// <returns>A Guid calculated from the binary array</returns>
            public Guid ToGuid()
            {
                // For a default struct, bits is null and the Guid constructor throws; the same
                // holds for the implicit cast.
                return new Guid(this.bits);
            }

            /// <summary>
            /// General implicit cast to make usage of this convenient
            /// </summary>
            /// <param name="value">Value to return</param>
            /// <returns>Guid created from the array</returns>
            public static implicit operator Guid (TapeFormatStructures.MTF_UUID value)
            {
                return new Guid(value.bits);
            }
        }

        /// <summary>
        /// Every binary block in a tape backup archive should be of this format.
        /// The initial BlockType is overwritten before the block is saved to make
        /// seeking really easy.
        /// .
        /// Maps to TRANSFER_SQL_HEADER within 'struct.h'
        /// </summary>
        [Serializable()]
        public struct SQL_HEADER
        {
            /// <summary>
            /// Size of the structure in bytes
            /// </summary>
            public const int Length = 8;

            /// <summary>
            /// Block types are four ASCII characters stored as a little-endian uint, which is why
            /// TypeName can turn them back into text.
            /// </summary>
            private uint blockType;
            /// <summary>
            /// Type of block
            /// </summary>
            public uint Type
            {
                get { return blockType; }
            }

            /// <summary>
            /// Reverses the packing of the type: BitConverter yields bytes in little-endian order
            /// on the platforms .NET Framework runs on.
            /// </summary>
            public string TypeName
            {
                get { return ASCIIEncoding.ASCII.GetString(BitConverter.GetBytes(blockType)); }
            }

            /// <summary>
            /// Size counts the whole block including this 8-byte header; readers seek to start +
            /// Size to skip it.
            /// </summary>
            private readonly uint blockSize;
            /// <summary>
            /// Size of the block beneath this
            /// </summary>
            public uint Size
            {
                get { return blockSize; }
            }

            ///<summary>
            /// Standard constructor; assigns the members appropriately; keeps track of group/file
            ///</summary>
            ///<param name="type">Uint representation of the data block type</param>
            ///<param name="size">Number of bytes beneath this header</param>
            public SQL_HEADER(uint type, uint size)
            {
                // Caller must include the 8 header bytes in size, as the attribute constructor
                // does with its base of 16.
                this.blockType = type;
                this.blockSize = size;
            }

            /// <summary>
            /// Binary constructor; assumes that the BinaryReader is at the right position.
            /// </summary>
            /// <param name="reader">Provides the binary values to create the struct</param>
            public SQL_HEADER(BinaryReader reader)
            {
                // Reads 8 bytes; the stream is left just after the header, where the payload
                // begins.
                blockType = reader.ReadUInt32();
                blockSize = reader.ReadUInt32();
            }

            /// <summary>
            /// Save data out to the writer, starting at its current position.
            /// </summary>
            /// <param name="writer">Target stream for saving data</param>
            public void Write(BinaryWriter writer)
            {
                writer.Write(blockType);
                writer.Write(blockSize);
            }

            /// <summary>
            /// Call right after reading the header: the remaining-bytes check assumes Position is
            /// already 8 bytes into the block.
            /// </summary>
            public void AssertNotEndOfStream(Stream stream)
            {
                ArgumentHelper.AssertNotNull(stream, "stream");
                if (!stream.CanSeek)
                    throw new ArgumentException("Stream must allow seeking.");
                // Guards against truncated files before the payload fields are read; a Size below
                // 8 wraps the uint subtraction to a huge value and the check fails.
                if (stream.Length - stream.Position < (blockSize - (uint)SQL_HEADER.Length))
                    throw new EndOfStreamException(string.Format("Insufficient data to read {0} block.", TypeName));
            }
        }

        /// <summary>
        /// Structure representing a single <b>MS SQL Server</b> Log Sequence Number.
        /// </summary>
        [Serializable()]
        public struct SQL_LSN
        {
            /// <summary>
            /// Size of the structure in bytes
            /// </summary>
            public const int Length = 10;

            /// <summary>
            /// Ten raw bytes: a 4-byte value, a 4-byte record and a 2-byte slot, each
            /// little-endian.
            /// </summary>
            private readonly byte[] contents;

            /// <summary>The LSN of its decimal form (see ToDecimal).</summary>
            public SQL_LSN(decimal value)
            {
                contents = new byte[SQL_LSN.Length];
                Buffer.BlockCopy(BitConverter.GetBytes((uint)decimal.Truncate(value / 1000000000000000m)), 0, contents, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)decimal.Truncate(value % 1000000000000000m / 100000m)), 0, contents, 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)(value % 100000m)), 0, contents, 8, 2);
            }

            /// <summary>
            /// Binary constructor; the binary reader's position is assumed to be correct!
            /// </summary>
            /// <param name="reader"></param>
            public SQL_LSN(BinaryReader reader)
            {
                contents = reader.ReadBytes(SQL_LSN.Length);
            }

            /// <summary>
            /// Save data out to the writer, starting at its current position.
            /// </summary>
            /// <param name="writer">Target stream for saving data</param>
            public void Write(BinaryWriter writer)
            {
                writer.Write(this.contents);
            }

            /// <summary>
            /// Produces the decimal LSN form: values*10^15 + record*10^5 + slot, e.g. 26, 300, 1
            /// gives 26000000030000001.
            /// </summary>
            public decimal ToDecimal()
            {
                uint values;
                uint record;
                ushort slot;
                decimal result;

                values = BitConverter.ToUInt32(contents, 0);
                record = BitConverter.ToUInt32(contents, 4);
                slot = BitConverter.ToUInt16(contents, 8);

                // Decimal is used because uint.MaxValue * 10^15 far exceeds the range of a 64-bit
                // integer.
                result = (decimal)values * 1000000000000000;
                // Record fits in 10 digits and is scaled by 10^5, which leaves the low 5 digits
                // free for the slot.
                result += (decimal)record * 100000;
                // The slot's maximum of 65535 fits in 5 digits, so the three parts never overlap.
                result += slot;

                return result;
            }

            public static explicit operator decimal (SQL_LSN lsn)
            {
                return lsn.ToDecimal();
            }
        }

        /// <summary>
        /// Structure representing general information about a SQL Server Configurations
        /// in a binary compatable way.
        /// </summary>
        [Serializable()]
        public sealed class SQL_CONFIG_INFO : ISQL_INFO
        {
            private readonly SQL_HEADER header;
            SQL_HEADER ISQL_INFO.Header
            {
                get { return header; }
            }

            private uint flags;

            private readonly uint databaseFiles;
            public uint DatabaseFileCount
            {
                get { return databaseFiles; }
            }

            private readonly uint logFiles;
            public uint LogFileCount
            {
                get { return logFiles; }
            }

            private uint dbVersion;
            public Version ServerVersion
            {
            	get
            	{
            	 	// The top byte is the major version, the next byte the minor version and the
            	 	// low 16 bits the build, e.g. 0x0A0009C4 gives 10.0.2500.
            	 	return new Version((int)(dbVersion >> 24), (int)((dbVersion & 0x00ff0000) >> 16),
            	 		(int)(dbVersion & 0x0000ffff));
            	}
            }
            public UInt32 ServerVersionInt
            {
            	get { return dbVersion; }
            }

            private uint processorType;
            public uint Processor
            {
                get { return processorType; }
            }

            private SQL_LSN firstLsn;
            public decimal FirstLsn
            {
                get { return firstLsn.ToDecimal(); }
            }

            private SQL_LSN lastLsn;
            public decimal LastLsn
            {
                get { return lastLsn.ToDecimal(); }
            }

            private SQL_LSN checkpointLsn;
            public decimal CheckPointLsn
            {
                get { return checkpointLsn.ToDecimal(); }
            }

            private SQL_LSN databaseBackupLsn;
            public decimal DatabaseBackupLsn
            {
                // The explicit decimal operator simply calls ToDecimal; both forms give the same
                // value.
                get { return (decimal)databaseBackupLsn; }
            }

            private MTF_UUID lastFullDatabaseBackup;
            public Guid LastFullDatabaseBackup
            {
                get { return (Guid)lastFullDatabaseBackup; }
            }

            private MTF_DATE_TIME databaseCreationDate;
            public DateTime DatabaseCreationDate
            {
                // The packed date has no zone information, so it is labelled Local with no
                // conversion applied.
                get { return databaseCreationDate.ToDateTime(DateTimeKind.Local); }
            }

            private MTF_DATE_TIME backupStartDate;
            public DateTime BackupStartDate
            {
                get { return backupStartDate.ToDateTime(DateTimeKind.Local); }
            }

            private MTF_DATE_TIME backupFinishDate;
            public DateTime BackupFinishDate
            {
                get { return this.backupFinishDate.ToDateTime(DateTimeKind.Local); }
            }

            private byte backupType;
            public char BackupType
            {
                // The backup type byte is exposed as one ASCII character code.
                get { return (char) backupType; }
            }

            private readonly ulong databaseSpace;
            public ulong BackupSize
            {
                get { return databaseSpace; }
            }

            private string databaseName;
            public string DatabaseName
            {
                get { return databaseName; }
            }

            private string serverName;
            public string ServerName
            {
                get { return serverName; }
            }

            private byte level;
            public byte CompatibilityLevel
            {
                get { return level; }
            }

            private ushort dbVersion2;
            public ushort DatabaseVersion
            {
                get { return dbVersion2; }
            }

            private readonly byte[] databaseCollation;
            public byte CollationID
            {
                // Collation is 5 raw bytes; only index 4 is exposed, and the lower four are not
                // interpreted here.
                get { return databaseCollation[4]; }
            }

            /// <summary>Fixed part of the block: the header and every field up to the file space id.</summary>
            private const int FixedLength = 240;

            /// <summary>
            /// The configuration block of a backup set, from what the server reports of the backup:
            /// its type ('D' database, 'I' differential, 'L' log), LSNs, times and size.
            /// </summary>
            public SQL_CONFIG_INFO(string databaseName, string serverName, Version serverVersion, char backupType,
                decimal firstLsn, decimal lastLsn, decimal checkpointLsn, decimal databaseBackupLsn,
                DateTime databaseCreationDate, DateTime backupStartDate, DateTime backupFinishDate, ulong backupSize, byte compatibilityLevel)
            {
                this.databaseName = databaseName ?? string.Empty;
                this.serverName = serverName ?? string.Empty;
                this.header = new SQL_HEADER((uint)BlockTypes.SqlConfigInfo,
                    (uint)(FixedLength + Encoding.Unicode.GetByteCount(this.databaseName) + Encoding.Unicode.GetByteCount(this.serverName)));
                this.databaseFiles = 1;
                this.logFiles = 1;
                this.dbVersion = (uint)(serverVersion.Major << 24 | serverVersion.Minor << 16 | Math.Max(serverVersion.Build, 0) & 0xFFFF);
                this.firstLsn = new SQL_LSN(firstLsn);
                this.lastLsn = new SQL_LSN(lastLsn);
                this.checkpointLsn = new SQL_LSN(checkpointLsn);
                this.databaseBackupLsn = new SQL_LSN(databaseBackupLsn);
                this.databaseCreationDate = new MTF_DATE_TIME(databaseCreationDate);
                this.backupStartDate = new MTF_DATE_TIME(backupStartDate);
                this.backupFinishDate = new MTF_DATE_TIME(backupFinishDate);
                this.backupType = (byte)backupType;
                this.level = compatibilityLevel;
                this.databaseSpace = backupSize;
                this.lastFullDatabaseBackup = new MTF_UUID(Guid.Empty);
                this.databaseCollation = new byte[5];
            }

        	public SQL_CONFIG_INFO(BinaryReader reader)
            {
                // Every offset in this block is relative to this position, so it must be taken
                // before the header is read.
                long start = reader.BaseStream.Position;;
                header = new SQL_HEADER(reader);
                // The check runs before any payload read, so a truncated block throws
                // EndOfStreamException instead of reading partial data.
                this.header.AssertNotEndOfStream(reader.BaseStream);
                flags = reader.ReadUInt32();
                databaseFiles = reader.ReadUInt32();
                logFiles = reader.ReadUInt32();
                // Each unnamed read skips a field this reader does not use; removing one shifts
                // every later field.
                reader.ReadUInt32();
                dbVersion = reader.ReadUInt32();
                processorType = reader.ReadUInt32();
                firstLsn = new SQL_LSN(reader);
                lastLsn = new SQL_LSN(reader);
                checkpointLsn = new SQL_LSN(reader);
                databaseBackupLsn = new SQL_LSN(reader);
                databaseCreationDate = new MTF_DATE_TIME(reader);
                backupStartDate = new MTF_DATE_TIME(reader);
                backupFinishDate = new MTF_DATE_TIME(reader);
                backupType = reader.ReadByte();
                // Three filler bytes keep the following fields at their fixed offsets.
                reader.ReadByte();	// skip filler
                reader.ReadByte();	// skip filler
                reader.ReadByte();	// skip filler
                level = reader.ReadByte();
                reader.ReadUInt16();
                dbVersion2 = reader.ReadUInt16();
                databaseSpace = reader.ReadUInt64();
                MTF_TAPE_ADDRESS dbNameAddress = new MTF_TAPE_ADDRESS(reader);
                MTF_TAPE_ADDRESS serverNameAddress = new MTF_TAPE_ADDRESS(reader);
                reader.ReadUInt32();    // ConfigNameAddress
                reader.ReadUInt32();    // ConfigValueAddress
                reader.ReadUInt32();    // CollationNameAddress
                // A 16-byte identifier that is skipped without being kept.
                reader.ReadBytes(MTF_UUID.Length);
                reader.ReadUInt32();	// Reserved
                // Fifty-six bytes of reserved space are skipped as 28 two-byte values.
                reader.ReadBytes(28*2); // 28 Reserved shorts
                lastFullDatabaseBackup = new MTF_UUID(reader);
                // Five bytes are read raw; only one of them is exposed through CollationID.
                databaseCollation = reader.ReadBytes(5);
                reader.ReadBytes(3);    // TFReserved
                // Read only to advance the reader; the value is not stored.
                MTF_UUID fileSpaceID = new MTF_UUID(reader);
                // A zero size means the string is absent and the field stays null, not empty.
                if (dbNameAddress.Size > 0)
                {
                    // Jumping to the string leaves the reader mid-block, which is why the final
                    // seek to start + Size is needed.
                    reader.BaseStream.Seek(start + dbNameAddress.Offset, SeekOrigin.Begin);
                    // Names are UTF-16LE; an odd byte count leaves a trailing partial character,
                    // decoded as U+FFFD.
                    databaseName = Encoding.Unicode.GetString(reader.ReadBytes(dbNameAddress.Size));
                }
                if (serverNameAddress.Size > 0)
                {
                    reader.BaseStream.Seek(start + serverNameAddress.Offset, SeekOrigin.Begin);
                    serverName = Encoding.Unicode.GetString(reader.ReadBytes(serverNameAddress.Size));
                }
                // now move to the end of this block
                reader.BaseStream.Seek(start + this.header.Size, SeekOrigin.Begin);
            }

            /// <summary>Writes the block as the reading constructor reads it: fixed fields, then the two names.</summary>
            public void Write(BinaryWriter writer)
            {
                byte[] name = Encoding.Unicode.GetBytes(databaseName ?? string.Empty);
                byte[] server = Encoding.Unicode.GetBytes(serverName ?? string.Empty);
                header.Write(writer);
                writer.Write(flags);
                writer.Write(databaseFiles);
                writer.Write(logFiles);
                writer.Write((uint)0);
                writer.Write(dbVersion);
                writer.Write(processorType);
                firstLsn.Write(writer);
                lastLsn.Write(writer);
                checkpointLsn.Write(writer);
                databaseBackupLsn.Write(writer);
                databaseCreationDate.Write(writer);
                backupStartDate.Write(writer);
                backupFinishDate.Write(writer);
                writer.Write(backupType);
                writer.Write(new byte[3]);
                writer.Write(level);
                writer.Write((ushort)0);
                writer.Write(dbVersion2);
                writer.Write(databaseSpace);
                new MTF_TAPE_ADDRESS((ushort)name.Length, (ushort)FixedLength).Write(writer);
                new MTF_TAPE_ADDRESS((ushort)server.Length, (ushort)(FixedLength + name.Length)).Write(writer);
                writer.Write(new byte[3 * 4 + MTF_UUID.Length + 4 + 28 * 2]);
                lastFullDatabaseBackup.Write(writer);
                writer.Write(databaseCollation);
                writer.Write(new byte[3 + MTF_UUID.Length]);
                writer.Write(name);
                writer.Write(server);
            }
        }

        /// <summary>
        /// Structure representing general information about a SQL Server File in a binary
        /// compatable way.
        /// </summary>
        [Serializable()]
        public sealed class SQL_FILE_INFO : ISQL_INFO
        {
            private readonly SQL_HEADER header;
            SQL_HEADER ISQL_INFO.Header
            {
                get { return header; }
            }

            private uint flags;
            public uint Flags
            {
                get { return flags; }
            }
            /// <summary>
            /// Bit 5 (value 32) of the file flags marks a dropped file.
            /// </summary>
            public bool IsDropped
            {
                get { return (this.flags & 32u) == 32u; }
            }

            private uint versionId;

            private uint vFlag;

            private readonly uint physNum;
            public uint FileNumber
            {
                get { return physNum; }
            }

            private uint type;
            public DatabaseFileType FileType
            {
                get
                {
                    DatabaseFileType fileType = DatabaseFileType.Unknown;

                    // Type codes 2 and 3 both map to Log, and any code not listed gives Unknown.
                    switch (this.type)
                    {
                        case 1:
                            fileType = DatabaseFileType.Data;
                            break;
                        case 2:
                        case 3:
                            fileType = DatabaseFileType.Log;
                            break;
                        case 6:
                            fileType = DatabaseFileType.FullTextCatalog;
                            break;
                    }

                    return fileType;
                }
            }

            private uint spaceUsed;

            private readonly ulong fileSize;
            public ulong FileSize
            {
                get { return fileSize; }
            }

            private readonly ushort group;
            public ushort GroupId
            {
                get { return group; }
            }

            private ulong maxFileSize;
            public ulong MaximumSize
            {
                get { return maxFileSize; }
            }

            private string logicalFilename;
            public string LogicalName
            {
                get { return logicalFilename; }
            }

            private string physicalFilename;
            public string PhysicalName
            {
                get { return physicalFilename; }
            }

            private SQL_LSN createLsn;
            public decimal CreateLsn
            {
                get { return (decimal)createLsn; }
            }

            private SQL_LSN checkpointLsns;

            private SQL_LSN nonCheckpointLsns;

            private ulong totalSpaceUsed;

            private ulong unusedSpace;

            private ulong percentGrowth;

            private SQL_LSN timestamp;

            private SQL_LSN firstLsn;

            private SQL_LSN recoverLsn;

            private MTF_UUID fileGroupUUID;

            /// <summary>
            /// Layout matches SQL_CONFIG_INFO: a fixed record of fields, then variable strings
            /// found through tape addresses relative to start.
            /// </summary>
            public SQL_FILE_INFO(BinaryReader reader)
            {
                long start = reader.BaseStream.Position;
                header = new SQL_HEADER(reader);
                // Must run with the reader just past the header, or the remaining-bytes check is
                // wrong.
                header.AssertNotEndOfStream(reader.BaseStream);
                flags = reader.ReadUInt32();
                versionId = reader.ReadUInt32();
                vFlag = reader.ReadUInt32();
                physNum = reader.ReadUInt32();
                spaceUsed = reader.ReadUInt32();
                type = reader.ReadUInt32();
                // Unlabelled reads skip fields the reader does not keep; they must stay to hold
                // later offsets.
                reader.ReadUInt32();
                group = reader.ReadUInt16();
                reader.ReadUInt16();
                fileSize = reader.ReadUInt64();
                MTF_TAPE_ADDRESS logicalNameAddress = new MTF_TAPE_ADDRESS(reader);
                MTF_TAPE_ADDRESS physicalNameAddress = new MTF_TAPE_ADDRESS(reader);
                checkpointLsns = new SQL_LSN(reader);
                nonCheckpointLsns = new SQL_LSN(reader);
                timestamp = new SQL_LSN(reader);
                maxFileSize = reader.ReadUInt64();
                totalSpaceUsed = reader.ReadUInt64();
                firstLsn = new SQL_LSN(reader);
                // Two alignment bytes bring the following 64-bit field to the record's fixed
                // offset.
                reader.ReadUInt16();    // structure alignment
                unusedSpace = reader.ReadUInt64();
                percentGrowth = reader.ReadUInt64();
                reader.ReadUInt64();
                createLsn = new SQL_LSN(reader);
                recoverLsn = new SQL_LSN(reader);
                // An LSN-sized field skipped without being kept.
                reader.ReadBytes(SQL_LSN.Length);
                reader.ReadBytes(2);    // structure alignment
                fileGroupUUID = new MTF_UUID(reader);
                // Strings are read after all fixed fields because seeking to them discards the
                // sequential position.
                if (logicalNameAddress.Size > 0)
                {
                    reader.BaseStream.Seek(start + logicalNameAddress.Offset, SeekOrigin.Begin);
                    logicalFilename = Encoding.Unicode.GetString(reader.ReadBytes(logicalNameAddress.Size));
                }
                if (physicalNameAddress.Size > 0)
                {
                    reader.BaseStream.Seek(start + physicalNameAddress.Offset, SeekOrigin.Begin);
                    physicalFilename = Encoding.Unicode.GetString(reader.ReadBytes(physicalNameAddress.Size));
                }
                // now move ourselves to the end of this block
                reader.BaseStream.Seek(start + this.header.Size, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Structure representing general information about a SQL Server Filegroup
        /// in a binary compatable way.
        /// </summary>
        [Serializable()]
        public sealed class SQL_FILEGROUP_INFO : ISQL_INFO
        {
            /// <summary>
            /// Size of the structure in bytes
            /// </summary>
            public const int Length = 20;

            private readonly SQL_HEADER header;
            SQL_HEADER ISQL_INFO.Header
            {
                get { return header; }
            }

            private uint status;
            public uint Status
            {
                get { return status; }
            }

            private readonly ushort id;
            public ushort GroupId
            {
                get { return id; }
            }

            private readonly ushort reserved;

            private string name;
            public string GroupName
            {
                get { return name; }
            }

            /// <summary>
            /// The filegroup header is 8 bytes, status 4, id 2, reserved 2 and the name address 4,
            /// which adds up to Length of 20.
            /// </summary>
            public SQL_FILEGROUP_INFO(BinaryReader reader)
            {
                long start = reader.BaseStream.Position;
                header = new SQL_HEADER(reader);
                header.AssertNotEndOfStream(reader.BaseStream);
                status = reader.ReadUInt32();
                id = reader.ReadUInt16();
                reserved = reader.ReadUInt16();
                // The file group name is Unicode encoded; essential to pull out the exact number of
                // bytes.
                MTF_TAPE_ADDRESS address = new MTF_TAPE_ADDRESS(reader);
                if (address.Size > 0)
                {
                    reader.BaseStream.Seek(start + address.Offset, SeekOrigin.Begin);
                    name = Encoding.Unicode.GetString(reader.ReadBytes(address.Size));
                }
                // Size comes from the header rather than Length, so a block with trailing data is
                // still skipped whole.
                reader.BaseStream.Seek(start + header.Size, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Structure representing general information about a AAB block in a binary
        /// compatable way.
        /// </summary>
        public struct CommonBlockHeader
        {
            /// <summary>
            /// Used only to seek past the whole header; the unnamed fields are read just to reach
            /// the OS data address.
            /// </summary>
            private const int Length = 52;

            private readonly ushort firstEvent;
            /// <summary>
            /// Value that defines the offset from the beginning of this
            /// block that contains the first binary storage (BST) item
            /// </summary>
            public ushort OffsetToFirstEvent
            {
                get { return firstEvent; }
            }

            private readonly MTF_TAPE_ADDRESS address;
            public MTF_TAPE_ADDRESS OsData
            {
                get { return address; }
            }

            ///<summary>
            /// Standard constructor; pulls data into the structure from the
            /// BinaryReader
            ///</summary>
            ///<param name="reader">Stream to pull binary data from</param>
            public CommonBlockHeader(BinaryReader reader)
            {
                // The OS data address offset is relative to this position, which DescriptorBlock
                // stores as its start.
                long start = reader.BaseStream.Position;
                reader.ReadUInt32();    // Volume Tick Marker
                reader.ReadUInt32();    // Header Checksum
                firstEvent = reader.ReadUInt16();
                reader.ReadByte();
                reader.ReadByte();	// OperatingSystemId
                reader.ReadUInt64();    // OperatingSystemVersion
                reader.ReadUInt64();    // MachineIdentifier
                reader.ReadUInt16();
                reader.ReadBytes(6);	// OperatingSystemName
                reader.ReadUInt32();

                // now for Data
                reader.ReadBytes(4); // DisplayableDataSizeInBytes
                address = new MTF_TAPE_ADDRESS(reader);
                // Seeking to a fixed 52 bytes puts the reader on the block-specific fields
                // whatever was consumed above.
                reader.BaseStream.Seek(start + CommonBlockHeader.Length, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Structure representing a general reference for a binary data stream.
        /// </summary>
        public struct DataStreamHeader
        {
            /// <summary>
            /// Size of the structure in bytes
            /// </summary>
            public const int Length = 22;

            private readonly ulong streamLength;
            public ulong StreamLength
            {
                get { return streamLength; }
            }

            ///<summary>
            /// Standard constructor; pulls data into the structure from the
            /// BinaryReader
            ///</summary>
            ///<param name="reader">Stream to pull binary data from</param>
            public DataStreamHeader(BinaryReader reader)
            {
                // The header has a fixed 22 bytes; the trailing bytes not read here are skipped by
                // the seek below.
                long start = reader.BaseStream.Position;
                reader.ReadUInt32(); // BlockType
                reader.ReadUInt16(); // Attributes
                reader.ReadUInt16(); // OffsetToFrame
                streamLength = reader.ReadUInt64();
                // now move to the beginning of the data
                reader.BaseStream.Seek(start + DataStreamHeader.Length, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Tracks where a data stream began so callers can tell when they have consumed its payload
        /// exactly.
        /// </summary>
        public class DataStream
        {
            protected DataStreamHeader streamHeader;
            public DataStreamHeader StreamHeader
            {
                get { return streamHeader; }
            }

            protected long startPosition;

            public DataStream(BinaryReader reader)
            {
                startPosition = reader.BaseStream.Position;
                streamHeader = new DataStreamHeader(reader);
            }

            public bool AtEndOfStream(BinaryReader reader)
            {
                // True only at the exact end; a reader that overran the payload is not detected.
                if (reader.BaseStream.Position == startPosition + DataStreamHeader.Length + (long)streamHeader.StreamLength)
                    return true;

                return false;
            }

            public void SeekToEnd(BinaryReader reader)
            {
                reader.BaseStream.Seek(startPosition + DataStreamHeader.Length + (long)streamHeader.StreamLength, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Base for tape descriptor blocks: it records the start and reads the common header before
        /// any subclass fields.
        /// </summary>
        public abstract class DescriptorBlock
        {
            protected CommonBlockHeader commonBlockHeader;
            protected long startPosition;

            protected DescriptorBlock(BinaryReader reader)
            {
                startPosition = reader.BaseStream.Position;
                commonBlockHeader = new CommonBlockHeader(reader);
            }

            public virtual void SeekToEnd(BinaryReader reader)
            {
                // OffsetToFirstEvent is treated as the block length, so seeking by it skips the
                // whole descriptor.
                reader.BaseStream.Seek(startPosition + commonBlockHeader.OffsetToFirstEvent, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// A Filemark implies the end of a series of attributes
        /// </summary>
        public sealed class SoftFilemarkDescriptorBlock : DescriptorBlock
        {
            public SoftFilemarkDescriptorBlock(BinaryReader reader) : base(reader) {}
            
            /// <summary>
            /// Zero would leave the reader in place and could loop forever, so a 65536-byte block
            /// is assumed instead.
            /// </summary>
            public override void SeekToEnd(BinaryReader reader)
            {
                long offset = commonBlockHeader.OffsetToFirstEvent;
                if(offset == 0)
                    offset = 65536;
                reader.BaseStream.Seek(startPosition + offset, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// A Generic Descriptor is anything that we're not certain about what's contained in it. Be careful, 
        /// </summary>
        public sealed class GenericDescriptorBlock : DescriptorBlock
        {
            public GenericDescriptorBlock(BinaryReader reader) : base(reader) {}
        }

        /// <summary>
        /// Structure representing general information about a TAPE in a binary
        /// compatable way.
        /// </summary>
        public sealed class TapeHeaderDescriptorBlock : DescriptorBlock
        {
            private uint attributes;

            private uint setMapAttr;

            private readonly bool isPartialSetMap;

            private ushort tapeNumber;

            private ushort tapeFamilyNumber;

            private ushort tapeSequenceNumber;

            private ushort randomTapeFamilyId;

            private string tapeLabel;

            private string password;

            private string softwareName;

            private string logicalTitle;

            private ushort overwriteFamIdPrompt;

            private ushort finalTapeInFamily;

            private MTF_DATE_TIME timeStamp;

            private byte formatLogicalBlock;

            public TapeHeaderDescriptorBlock(BinaryReader reader) : base(reader)
            {
                attributes = reader.ReadUInt32();
                setMapAttr = reader.ReadUInt32();
                // Bit 2 of the little-endian set map attributes marks a partial set map.
                isPartialSetMap = new BitArray(BitConverter.GetBytes(setMapAttr))[2];
                tapeNumber = reader.ReadUInt16();
                tapeFamilyNumber = reader.ReadUInt16();
                tapeSequenceNumber = reader.ReadUInt16();
                randomTapeFamilyId = reader.ReadUInt16();
                MTF_TAPE_ADDRESS lbaNameAddress = new MTF_TAPE_ADDRESS(reader);
                MTF_TAPE_ADDRESS passwordAddress = new MTF_TAPE_ADDRESS(reader);
                MTF_TAPE_ADDRESS makingSoftwareAddress = new MTF_TAPE_ADDRESS(reader);
                MTF_TAPE_ADDRESS tapeNameAddress = new MTF_TAPE_ADDRESS(reader);
                overwriteFamIdPrompt = reader.ReadUInt16();
                finalTapeInFamily = reader.ReadUInt16();
                timeStamp = new MTF_DATE_TIME(reader);
                formatLogicalBlock = reader.ReadByte();
                // Strings are read after the fixed fields; this constructor does not seek to the
                // block end afterwards, so callers use SeekToEnd.
                if (lbaNameAddress.Size > 0)
                {
                    // now move to the beginning of the data
                    reader.BaseStream.Seek(startPosition + lbaNameAddress.Offset, SeekOrigin.Begin);
                    tapeLabel = Encoding.Unicode.GetString(reader.ReadBytes(lbaNameAddress.Size));
                }
                if (passwordAddress.Size > 0)
                {
                    // now move to the beginning of the data
                    reader.BaseStream.Seek(startPosition + passwordAddress.Offset, SeekOrigin.Begin);
                    password = Encoding.Unicode.GetString(reader.ReadBytes(passwordAddress.Size));
                }
                if (makingSoftwareAddress.Size > 0)
                {
                    // now move to the beginning of the data
                    reader.BaseStream.Seek(startPosition + makingSoftwareAddress.Offset, SeekOrigin.Begin);
                    softwareName = Encoding.Unicode.GetString(reader.ReadBytes(makingSoftwareAddress.Size));
                }
                if (tapeNameAddress.Size > 0)
                {
                    // now move to the beginning of the data
                    reader.BaseStream.Seek(startPosition + tapeNameAddress.Offset, SeekOrigin.Begin);
                    logicalTitle = Encoding.Unicode.GetString(reader.ReadBytes(tapeNameAddress.Size));
                }
            }
        }

        /// <summary>
        /// Structure representing general information about a DATA in a binary
        /// compatable way.
        /// </summary>
        public sealed class StartOfDataSetDescriptorBlock : DescriptorBlock
        {
            private uint attributes;

            private ushort dataSetNumber;

            private ushort reserved;

            private ushort password;

            private readonly ushort internalAttributes;

            private string logicalZoneName;

            private string passwordEncryptionKey;

            private string softwareName;

            private string backupSetName;

            private ulong physicalBlockAddress;

            private MTF_DATE_TIME dataSetCreationTime;

            private byte vendorSetTimeZone;

            private byte dataSetMemoryType;

            private sbyte platformType;

            private byte reservedByte;

            private byte reserved2;

            private MTF_UUID backupSetId;
            
            public Guid BackupSetUUID
            {
                get { return backupSetId.ToGuid(); }
            }

            public StartOfDataSetDescriptorBlock(BinaryReader reader) : base(reader)
            {
                attributes = reader.ReadUInt32();
                dataSetNumber = reader.ReadUInt16();
                reserved = reader.ReadUInt16();
                password = reader.ReadUInt16();
                internalAttributes = reader.ReadUInt16();
                MTF_TAPE_ADDRESS datasetNameAddress = new MTF_TAPE_ADDRESS(reader);
                MTF_TAPE_ADDRESS passwordAddress = new MTF_TAPE_ADDRESS(reader);
                MTF_TAPE_ADDRESS softwareNameAddress = new MTF_TAPE_ADDRESS(reader);
                MTF_TAPE_ADDRESS backupSetNameAddress = new MTF_TAPE_ADDRESS(reader);
                physicalBlockAddress = reader.ReadUInt64();
                dataSetCreationTime = new MTF_DATE_TIME(reader);
                vendorSetTimeZone = reader.ReadByte();
                dataSetMemoryType = reader.ReadByte();
                platformType = reader.ReadSByte();
                reservedByte = reader.ReadByte();
                reserved2 = reader.ReadByte();

                // The backup set identifier lives in the block's OS data area and is read before
                // the name strings.
                MTF_TAPE_ADDRESS osData = commonBlockHeader.OsData;
                // With no OS data, backupSetId stays default and BackupSetUUID will throw on its
                // null bytes.
                if (osData.Size > 0)
                {
                    // now move to the beginning of the data
                    reader.BaseStream.Seek(startPosition + commonBlockHeader.OsData.Offset, SeekOrigin.Begin);
                    backupSetId = new MTF_UUID(reader);
                }

                // calculate the DataSetName/SoftwareName/Etc (not displayable info)
                if (datasetNameAddress.Size > 0)
                {
                    // now move to the beginning of the data
                    reader.BaseStream.Seek(startPosition + datasetNameAddress.Offset, SeekOrigin.Begin);
                    logicalZoneName = Encoding.Unicode.GetString(reader.ReadBytes(datasetNameAddress.Size));
                }
                if (passwordAddress.Size > 0)
                {
                    // now move to the beginning of the data
                    reader.BaseStream.Seek(startPosition + passwordAddress.Offset, SeekOrigin.Begin);
                    passwordEncryptionKey = Encoding.Unicode.GetString(reader.ReadBytes(passwordAddress.Size));
                }
                if (softwareNameAddress.Size > 0)
                {
                    // now move to the beginning of the data
                    reader.BaseStream.Seek(startPosition + softwareNameAddress.Offset, SeekOrigin.Begin);
                    softwareName = Encoding.Unicode.GetString(reader.ReadBytes(softwareNameAddress.Size));
                }
                if (backupSetNameAddress.Size > 0)
                {
                    // now move to the beginning of the data
                    reader.BaseStream.Seek(startPosition + backupSetNameAddress.Offset, SeekOrigin.Begin);
                    backupSetName = Encoding.Unicode.GetString(reader.ReadBytes(backupSetNameAddress.Size));
                }

            }
        }
    }
}
