
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using System.Collections.Generic;

using TapeFormatStructures = Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
	/// <summary>
	/// This class provides an easy and safe mechanism for reading/writing backup archive formats
	/// </summary>
    public static class BackupArchiveScribe
    {
        /// <summary>
        /// Describes specific binary layout structures for SQLsafe Archives.
        /// </summary>
		public static class ARCHIVE_CONST
		{
			/// <summary>
			/// The Version used when writing new archives.
			/// </summary>
			public const byte NEW_ARCHIVE_VERSION = 0x70;

			#region Constants (Static)
			/// <summary>
			/// The number of bytes reserved for the ARCHIVE_HEADER.  This does NOT include 
			///     the bytes needed to write the header organizational information
			///     (version, size, type)
			/// </summary>
			public static int HEADER_BYTES()
			{
				return HEADER_BYTES(NEW_ARCHIVE_VERSION);
			}

			/// <summary>
			/// The number of bytes reserved for the ARCHIVE_HEADER.  This does NOT include 
			///     the bytes needed to write the header organizational information
			///     (version, size, type)
			/// </summary>
			public static int HEADER_BYTES(byte version)
			{
				// Every size lookup accepts only 0x50, 0x60, 0x64 and NEW_ARCHIVE_VERSION, and
				// throws for anything else. All four share one layout.
				switch (version)
				{
					case 0x50: // v5.x
					case 0x60: // v6.0
                    case 0x64: // v6.4.x
                    case NEW_ARCHIVE_VERSION:
						return 32768;
					default:
                        throw new ArgumentOutOfRangeException(string.Format("BackupArchiveScribe: Unsupported version. ({0:x})", version));
				}
			}

			/// <summary>
			/// The number of bytes reserved for the ARCHIVE_HEADER by is unused
			/// </summary>
			public static int RESERVED_BYTES()
			{
				return RESERVED_BYTES(NEW_ARCHIVE_VERSION);
			}

			/// <summary>
			/// The number of bytes reserved for the ARCHIVE_HEADER by is unused
			/// </summary>
			public static int RESERVED_BYTES(byte version)
			{
				switch (version)
				{
					case 0x50: // v5.x
					case 0x60: // v6.0
                    case 0x64: // v6.4.x
					case NEW_ARCHIVE_VERSION:
						return 6771;
					default:
						throw new ArgumentOutOfRangeException(string.Format("BackupArchiveScribe: Unsupported version. ({0:x})", version));
				}
			}

			/// <summary>
			/// The total number of entries reserved in the archive's backupset table
			/// </summary>
			public static int BACKUPSET_TABLE_ENTRIES()
			{
				return BACKUPSET_TABLE_ENTRIES(NEW_ARCHIVE_VERSION);
			}

			/// <summary>
			/// The total number of entries reserved in the archive's backupset table
			/// </summary>
			public static int BACKUPSET_TABLE_ENTRIES(byte version)
			{
				switch (version)
				{
					case 0x50: // v5.x
					case 0x60: // v6.0
                    case 0x64: // v6.4.x
                    case NEW_ARCHIVE_VERSION:
						return 3246;
					default:
						throw new ArgumentOutOfRangeException(string.Format("BackupArchiveScribe: Unsupported version. ({0:x})", version));
				}
			}

			/// <summary>
			/// The total number of bytes reserved in the archive's backupset table
			/// </summary>
			public static int BACKUPSET_TABLE_REGION_BYTES()
			{
				return BACKUPSET_TABLE_REGION_BYTES(NEW_ARCHIVE_VERSION);
			}

			/// <summary>
			/// The total number of bytes reserved in the archive's backupset table
			/// </summary>
			public static int BACKUPSET_TABLE_REGION_BYTES(byte version)
			{
				// 3246 entries * 8 bytes = 25968 bytes.
				return BACKUPSET_TABLE_ENTRIES(version) * sizeof(ulong);
			}

			/// <summary>
			/// The number of bytes of overhead that are associated with a compressed block header
			/// </summary>
			public static int WRITE_BLOCK_HEADER_BYTES()
			{
				return WRITE_BLOCK_HEADER_BYTES(NEW_ARCHIVE_VERSION);
			}

			/// <summary>
			/// The number of bytes of overhead that are associated with a compressed block header
			/// </summary>
			public static int WRITE_BLOCK_HEADER_BYTES(byte version)
			{
				switch (version)
				{
					case 0x50: // v5.x
					case 0x60: // v6.0
                    case 0x64: // v6.4.x
                    case NEW_ARCHIVE_VERSION:
                        // The 20 bytes are last-block flag 1, device 1, compression 2,
                        // uncompressed 4, compressed 4, device block 4 and checksum 4.
                        return 28; // 8 for the stream header plus 20 for the block data
					default:
						throw new ArgumentOutOfRangeException(string.Format("BackupArchiveScribe: Unsupported version. ({0:x})", version));
				}
			}
            
            /// <summary>
		    /// The number of bytes of overhead that are associated with writing a metadata header
		    /// </summary>
		    public static int METADATA_HEADER_BYTES()
		    {
			    return METADATA_HEADER_BYTES(NEW_ARCHIVE_VERSION);
		    }

		    /// <summary>
		    /// The number of bytes of overhead that are associated with writing a metadata header
		    /// </summary>
		    public static int METADATA_HEADER_BYTES(byte version)
		    {
			    switch (version)
			    {
				    case 0x50: // v5.x
				    case 0x60: // v6.0
                    case 0x64: // v6.4.x
                    case NEW_ARCHIVE_VERSION:
					    // Stream header 8 + type 1 + length 8 = 17.
					    return 17;
				    default:
					    throw new ArgumentOutOfRangeException(string.Format("BackupArchiveScribe: Unsupported version. ({0:x})", version));
			    }
		    }

		    /// <summary>
		    /// The number of bytes of overhead that are associated with writing a metadata information (in the header)
		    /// </summary>
		    public static int METADATA_INFO_BYTES()
		    {
			    return METADATA_INFO_BYTES(NEW_ARCHIVE_VERSION);
		    }

		    /// <summary>
		    /// The number of bytes of overhead that are associated with writing matadata information (in the header)
		    /// </summary>
		    public static int METADATA_INFO_BYTES(byte version)
		    {
			    switch (version)
			    {
				    case 0x50: // v5.x
				    case 0x60: // v6.0
                    case 0x64: // v6.4.x
                    case NEW_ARCHIVE_VERSION:
					    // Stream header 8 + type 1 + location 8 = 17.
					    return 17;
				    default:
					    throw new ArgumentOutOfRangeException(string.Format("BackupArchiveScribe: Unsupported version. ({0:x})", version));
			    }
		    }
            
			/// <summary>
			/// The expected number of bytes of data written when determining the size of writing crypto hack info
			/// </summary>
			public static int CRYPTO_HACK_INFO_BYTES(int dataLength)
			{
				return CRYPTO_HACK_INFO_BYTES(NEW_ARCHIVE_VERSION, dataLength);
			}

			/// <summary>
			/// The expected number of bytes of data written when determining the size of writing crypto hack info
			/// </summary>
			public static int CRYPTO_HACK_INFO_BYTES(byte version, int dataLength)
			{
				switch (version)
				{
					case 0x50: // v5.x
					case 0x60: // v6.0
                    case 0x64: // v6.4.x
                    case NEW_ARCHIVE_VERSION:
						// The 12 bytes are the 8-byte stream header plus one 4-byte tape address,
						// followed by the data itself.
						return 12 + dataLength;
					default:
						throw new ArgumentOutOfRangeException(string.Format("BackupArchiveScribe: Unsupported version. ({0:x})", version));
				}
			}
			#endregion
		}

        #region Constants
        // Stream header type identifiers
        private const uint TYPE_ARCHIVE_STREAM = 0x45464153;
        private const uint TYPE_BACKUP_HEADER = 0x53424653;
        private const uint TYPE_CONFIG_INFO = 0x4E494353;
        private const uint TYPE_FILE_INFO = 0x4E494653;
        private const uint TYPE_FILEGROUP_INFO = 0x49474653;
        private const uint TYPE_METADATA_INFO = 0x494D4653;
        private const uint TYPE_STRIPE_CHILDREN_INFO = 0x49435353;
        private const uint TYPE_CRYPTO_HACK_INFO = 0x48435353;
        private const uint TYPE_LOGINS_INFO = 0x494C5353;
        private const uint TYPE_ATTRIBUTE_INFO = 0x49415353;
        private const uint TYPE_DATA_BLOCKS_HEADER = 0x42574653;
        private const uint TYPE_STREAM_METADATA = 0x444D4653;

        // Fixed sizes of the structures written ahead of their variable data
        private const int SIZE_OF_BACKUPSET_HEADER = 76;
        private const int SIZE_OF_SQL_STRIPE_CHILD_INFO = 13;
        private const int SIZE_OF_SQL_ATTRIBUTE_INFO = 16;
        private const int SIZE_OF_SQL_CRYPT_HACK_INFO = 12;
        private const int SIZE_OF_SQL_LOGIN_INFO = 8;
        #endregion

        #region Methods
        /// <summary>
        /// Converts a SQLsafe Archive version number into a .NET version object
        /// </summary>
        public static Version GetVersion(byte version) { return new Version(version / 16, version % 16, 0, 0); }
        /// <summary>
        /// Converts a .NET version object version number into a SQLsafe Archive version number
        /// </summary>
        public static byte GetByteVersion(Version assemblyVersion)
        {
            if (assemblyVersion != null)
            {
                // Example: 6.4 gives 6 * 16 + 4 = 0x64. A Minor of 16 or more wraps into the low
                // nibble, and a Major of 16 or more overflows the byte.
                return (byte)(assemblyVersion.Major * 16 + assemblyVersion.Minor % 16);
            }

            // A null version gives 0, which every ARCHIVE_CONST lookup rejects.
            return 0;
        }

		/// <summary>
		/// Read first 32K of a backup archive
		/// </summary>
		public static BackupArchiveHeader ReadArchiveHeader(Stream stream, BinaryFormatter formatter, int bytesPerSector)
		{
			ArgumentHelper.AssertNotNull(stream, "stream");
			TryCreateBinaryFormatter(ref formatter);

            if(!stream.CanSeek)
            {   throw new InvalidOperationException("Stream must support seeking.");   }
            
			// Because of this rewind, startPosition is always 0 and the archive header is always
			// read from the start of the stream.
			stream.Seek(0, SeekOrigin.Begin);

			bool validArchive = true;
			BackupArchiveHeader header = null;

			long startPosition = stream.Position;

			// The wrapper has sector size 0, so seeks pass straight through. It exists so that
			// disposing the reader leaves the caller's stream open.
			using (StrictBinaryReader reader = new StrictBinaryReader(new SectorAlignedStream(stream)))
			{
				TapeFormatStructures.SQL_HEADER streamTypeHeader = new TapeFormatStructures.SQL_HEADER(reader);
				
				// if we're past a stream header, the archive version info will hold
				validArchive = (streamTypeHeader.Type == TYPE_ARCHIVE_STREAM);
				if(validArchive)
				{
					// Make sure we have a complete header and then read it in
					if ((startPosition + streamTypeHeader.Size) > stream.Length)
					{
						throw new SerializationException("Insufficent data to read backup archive header.");
					}

                    // Versions above NEW_ARCHIVE_VERSION are rejected here. Lower values other
                    // than 0x50, 0x60 and 0x64 pass this test but throw
                    // ArgumentOutOfRangeException from the ARCHIVE_CONST lookups below.
                    byte versionByte = reader.ReadByte();

                    // Verify the archive version is something we can read
                    if (versionByte > ARCHIVE_CONST.NEW_ARCHIVE_VERSION)
                    {   throw new SQLsafeException("The backup archive cannot be read because its format is newer than this version of SQLsafe supports.");    }

					// Check if this has the unix header size bug and fix the size
                    if (versionByte == 0x50 && streamTypeHeader.Size == 0x7FFF && bytesPerSector > 0)
					{
						// Only for version 0x50, and only when reading sector-aligned, a Size of
						// 0x7FFF is treated as 0x8000. This lands the final seek on the 32K
						// boundary.
						streamTypeHeader = new TapeFormatStructures.SQL_HEADER(streamTypeHeader.Type, 0x8000); // 32K
					}

					// Make sure we use the version from the archive, NOT what we've defined in the code.  Usually they will be the same, but if they're not, we want to 
					//  read it as we wrote it for this type of archive.
					header = new BackupArchiveHeader(GetVersion(versionByte));
                    header.BackupArchiveTypeUsed	= (BackupArchiveHeader.BackupArchiveType)reader.ReadByte();

					header.StripeFileNumber			= reader.ReadByte();	// This is not technically part of what was written.  It is filled in during the use of multiple CreateMedia commands
					header.NumberOfStripeChildren	= reader.ReadByte();	// This is also filled in during multiple CreateMedia commands
					header.StripeSet				= new Guid(reader.ReadBytes(16));

					// Together with the 8-byte stream header and the 20 bytes read before it, this
					// gives 8 + 4 + 16 + 6771 + 25968 = 32767 bytes. The writer's trailing
					// extension byte brings the total to 32768, which is the Size that the seek
					// below jumps past.
					reader.ReadBytes(BackupArchiveScribe.ARCHIVE_CONST.RESERVED_BYTES(versionByte));  // Reserved space, we read it, just ignore it

					byte[] backupSetTableBytes = reader.ReadBytes(BackupArchiveScribe.ARCHIVE_CONST.BACKUPSET_TABLE_REGION_BYTES(versionByte));
					ulong[] backupSetTable = new ulong[BackupArchiveScribe.ARCHIVE_CONST.BACKUPSET_TABLE_ENTRIES(versionByte)];
					// BlockCopy copies raw bytes, so each entry is taken in host byte order. On
					// little-endian hosts this matches the BinaryWriter output.
					Buffer.BlockCopy(backupSetTableBytes, 0, backupSetTable, 0, BackupArchiveScribe.ARCHIVE_CONST.BACKUPSET_TABLE_REGION_BYTES(versionByte));
					foreach (ulong position in backupSetTable)
					{
						// A zero entry marks an unused slot and is dropped. Offset 0 can never be
						// stored, since it is taken by the archive header.
						if (position > 0)
						{
							header.BackupSetPositions.Add((long)position);
						}
					}

					// Move to end.  We don't support an extended header, but other versions might in the future.
					stream.Seek(startPosition + streamTypeHeader.Size, SeekOrigin.Begin);
				}
				else
				{
					// Pre 5.0 was not using the archive binary structure, it was just serializing the entire header
					stream.Seek(startPosition, SeekOrigin.Begin);	// Don't forget to move back to the beginning!
					header = (BackupArchiveHeader)formatter.Deserialize(stream);
				}

				// Fill in remaining bytes so subsequent reads are aligned
				if (bytesPerSector > 0)
				{
					ReadToNextSectorBoundary(stream, bytesPerSector);
				}

				return header;
			}
		}

		/// <summary>
		/// Write 32K header for a backup archive
		/// </summary>
		public static long WriteArchiveHeader(Stream stream, BackupArchiveHeader header, int bytesPerSector)
		{
			ArgumentHelper.AssertNotNull(header, "header");

			// Pre v5.x will throw exceptions when asking the binary structures for the sizes because we don't support it.
			if(header.AssemblyVersion.Major < 5)
			{
				// ARCHIVE_CONST accepts only the 5.0, 6.0, 6.4 and 7.0 version bytes. Other 5+
				// versions still throw there.
				throw new ArgumentException(string.Format("Cannot write archive header for version {0}.{1} archives.", header.AssemblyVersion.Major, header.AssemblyVersion.Minor));
			}
			
			// Create the buffer, its easier to do this complete thing, then just stream it at the end, because the value cannot be known until reading and writing has been completed
			byte version = GetByteVersion(header.AssemblyVersion);

			// Create the memory stream to write the stream type and header to
			using (MemoryStream headerStream = new MemoryStream())
			{
				// Write all the data
				using (BinaryWriter writer = new BinaryWriter(headerStream, System.Text.Encoding.Unicode))
				{
					// MTF Stream Header
					writer.Write(TYPE_ARCHIVE_STREAM);
					// The Size field counts the whole record, this 8-byte type/size pair included:
					// 8 + 4 + 16 + 6771 reserved + 25968 table + 1 extension byte = 32768.
					writer.Write(ARCHIVE_CONST.HEADER_BYTES(version));		// 32K, including 32767 bytes for the padding of the above header

					// v5 Header
					writer.Write(version);
					writer.Write((byte)header.BackupArchiveTypeUsed);
					writer.Write((byte)header.StripeFileNumber);
					writer.Write((byte)header.NumberOfStripeChildren);
					writer.Write(header.StripeSet.ToByteArray());

					writer.Write(new byte[ARCHIVE_CONST.RESERVED_BYTES(version)]);		// Pad the file with the remaining unused & reserved space

					// Write each backup set position if its a used position, otherwise, just mark it as empty
					for (int i = 0; i < ARCHIVE_CONST.BACKUPSET_TABLE_ENTRIES(version); i++)
					{
						// Only the first 3246 positions are written; any beyond that are dropped
						// silently. Convert.ToUInt64 throws OverflowException on a negative
						// position.
						if (i < header.BackupSetPositions.Count)
						{
							writer.Write(Convert.ToUInt64(header.BackupSetPositions[i]));
						}
						else
						{
							writer.Write((ulong)0);
						}
					}

					// This lets us specify that the entry has no extended headers at this time
					headerStream.WriteByte(0);

					// Set the pointer to the position after the start of the SQLsafe stream.  The start of the SQLsafe stream has to be after a full MTF sector, per MTF's spec
					// The remaining space is unused.
					if (bytesPerSector > 0)
					{
						// Padding is measured from the start of the memory stream. Alignment holds
						// in the target only when the header is written at a sector boundary.
						WritePaddingToNextSectorBoundary(headerStream, bytesPerSector);
					}
					
					// Write what we've accumulated.  We can probably optimize this by having a header abstraction that supports GetBuffer() instead of copying again (overhead not significant)
					if (stream != null)
						stream.Write(headerStream.GetBuffer(), 0, (int)headerStream.Length);

					// The length is returned even when stream is null, so a caller can size the
					// header without writing it.
					return headerStream.Length;
				}
			}
		}

		/// <summary>
		/// Read the first 32K of a backup set
		/// </summary>
		public static BackupSetHeader ReadBackupSetHeader(Version version, Stream stream, BinaryFormatter formatter, int bytesPerSector, Guid stripeSet)
		{
			// We always look for extended headers in this method, this only exists to support mirroring and is not used outside of this class
            return ReadBackupSetHeader(version, stream, formatter, bytesPerSector, stripeSet, true);
		}

        /// <summary>
        /// Read the first 32K of a backup set
        /// </summary>
        public static BackupSetHeader ReadBackupSetHeader(Version version, Stream stream, BinaryFormatter formatter, int bytesPerSector, Guid stripeSet, bool readExtendedHeaders)
        {
            ArgumentHelper.AssertNotNull(stream, "stream");
            TryCreateBinaryFormatter(ref formatter);
            
            if(!stream.CanSeek)
            {   throw new InvalidOperationException("Stream must support seeking.");   }

            bool validBackupSet = true;
			BackupSetHeader header = null;

			long startPosition = stream.Position;

			// Backup set headers are not CHECKSUMed, so all seek operations go through sector aligned positions to keep the relationship between position and the sector size
			stream = new SectorAlignedStream(stream, bytesPerSector);

			// Every seek below goes through the wrapper. With bytesPerSector > 0, seeks land on a
			// sector boundary first and then step forward byte by byte.
			using (StrictBinaryReader reader = new StrictBinaryReader(stream))
			{
				TapeFormatStructures.SQL_HEADER mtfStreamHeader = new TapeFormatStructures.SQL_HEADER(reader);
				validBackupSet = (mtfStreamHeader.Type == TYPE_BACKUP_HEADER);
				
				if (validBackupSet)
				{
					if ((startPosition + mtfStreamHeader.Size) > stream.Length)
					{
						throw new SerializationException("Insufficent data to read backupset header.");
					}

					header = new BackupSetHeader();
					header.StripeSet = stripeSet;
					header.StartPosition = startPosition;
					header.BackupType = (BackupType)reader.ReadByte();
					// Version 5 stores the compression level in one byte; later versions use a
					// ushort.
					if (version.Major == 5) // v6.1 introduced 7 more compression levels
                    {   header.CompressionLevelUsed = (CompressionLevel)reader.ReadByte();    }
					else
					{   header.CompressionLevelUsed = (CompressionLevel)reader.ReadUInt16(); }
					header.EncryptionTypeUsed = (EncryptionType)reader.ReadByte();
					// This flags byte exists only in the version 5 layout. For other versions it
					// is absent and OlrEnabled is not set here.
					if (version.Major == 5) // v6.0 introduced this bit in another format, v6.1 removed it and introduced a different flags byte
                    {   header.OlrEnabled = (reader.ReadByte() & 0x01) == (byte)0x01;  }
					header.UtcOffset = reader.ReadSByte();
					header.BytesPerSector = (int)reader.ReadUInt32();
					header.NumberOfVirtualDevices = reader.ReadByte();
					header.VdiTransferBlockSize = (int)reader.ReadUInt32();
					header.VdiMaxTransferSize = (int)reader.ReadUInt32();
					header.WriteBlockSize = (int)reader.ReadUInt32();
					header.DataStartPosition = (long)reader.ReadUInt64();
					header.BackupSetIndex = reader.ReadUInt16();
					header.BackupSetGuid = new Guid(reader.ReadBytes(16));
					header.DatabaseSizeKB = (long)reader.ReadUInt64();

					// Fetch these
					TapeFormatStructures.MTF_TAPE_ADDRESS backupSetNameAddress = new TapeFormatStructures.MTF_TAPE_ADDRESS(reader);
					TapeFormatStructures.MTF_TAPE_ADDRESS backupSetDescriptionAddress = new TapeFormatStructures.MTF_TAPE_ADDRESS(reader);
					TapeFormatStructures.MTF_TAPE_ADDRESS usernameAddress = new TapeFormatStructures.MTF_TAPE_ADDRESS(reader);

					// Now read each based on its header
					if (backupSetNameAddress.Size > 0)
					{
						// Address offsets are relative to the start of this backup set header. The
						// bytes are UTF-16LE, and Size is a byte count.
						reader.BaseStream.Seek(startPosition + backupSetNameAddress.Offset, SeekOrigin.Begin);
						header.BackupSetName = Encoding.Unicode.GetString(reader.ReadBytes((int)backupSetNameAddress.Size));
					}

					if (backupSetDescriptionAddress.Size > 0)
					{
						reader.BaseStream.Seek(startPosition + backupSetDescriptionAddress.Offset, SeekOrigin.Begin);
						header.BackupSetDescription = Encoding.Unicode.GetString(reader.ReadBytes((int)backupSetDescriptionAddress.Size));
					}

					if (usernameAddress.Size > 0)
					{
						reader.BaseStream.Seek(startPosition + usernameAddress.Offset, SeekOrigin.Begin);
						header.Username = Encoding.Unicode.GetString(reader.ReadBytes((int)usernameAddress.Size));
					}


					// Move beyond the entire header.  This, way we can actually read the extended headers
					reader.BaseStream.Seek(startPosition + mtfStreamHeader.Size, SeekOrigin.Begin);

					// Read extended info headers
					bool noMoreHeaders = false;
					List<TapeFormatStructures.ISQL_INFO> infoHeaders = new List<TapeFormatStructures.ISQL_INFO>();
					header.ExtendedInfo = infoHeaders;

                    // Without extended headers the stream stays just past the fixed header region.
                    // In that case ExtendedInfo is empty, DatabaseFiles stays unfilled, and the
                    // 6.4 check below does not run.
                    if(!readExtendedHeaders)
                    {   return header;  }
                    
                    // At least 8 bytes must remain before the data start for another type/size
                    // pair to fit. If the writer did not sector-pad, the last record ends exactly
                    // at DataStartPosition and the loop ends on this test.
                    while ((noMoreHeaders == false) && (reader.BaseStream.Position <= (header.DataStartPosition - sizeof(long))))
					{
						mtfStreamHeader = new TapeFormatStructures.SQL_HEADER(reader);
						// Each info constructor parses its own type/size pair, so the 8 bytes just
						// read are stepped back over. The loop condition guarantees those 8 bytes
						// lay before DataStartPosition.
						stream.Seek(0 - sizeof(long), SeekOrigin.Current); // Go back 8 bytes so we can ask the infoheader to parse

						switch (mtfStreamHeader.Type)
						{
							case TYPE_CONFIG_INFO:
								TapeFormatStructures.SQL_CONFIG_INFO configHeader = new TapeFormatStructures.SQL_CONFIG_INFO(reader);
								header.StartTime = configHeader.BackupStartDate;
								header.Database = configHeader.DatabaseName;
								header.ServerInstanceName = configHeader.ServerName;
								header.SqlServerVersionMajor = (SqlServerVersionMajor)configHeader.ServerVersion.Major;
								infoHeaders.Add(configHeader);
								break;

							case TYPE_FILE_INFO:
								infoHeaders.Add(new TapeFormatStructures.SQL_FILE_INFO(reader));
								break;

							case TYPE_FILEGROUP_INFO:
								infoHeaders.Add(new TapeFormatStructures.SQL_FILEGROUP_INFO(reader));
								break;

							case TYPE_METADATA_INFO:
								SQLSAFE_METADATA_INFO metadataHeader = new SQLSAFE_METADATA_INFO(reader);
								// Only type 1 sets OlrMetadataOffset. Any other metadata record is
								// kept only in ExtendedInfo.
								if (metadataHeader.Type == 1) // Metadata table
								{
									header.OlrMetadataOffset = (long)metadataHeader.Location;
								}
								infoHeaders.Add(metadataHeader);
								break;
                            
							case TYPE_STRIPE_CHILDREN_INFO:
                                SQLSAFE_STRIPE_CHILD_INFO stripeChildInfo = new SQLSAFE_STRIPE_CHILD_INFO(reader);
                                header.StripedBackupFiles.Add(stripeChildInfo.PhysicalName);
                                infoHeaders.Add(stripeChildInfo);
								break;

							case TYPE_CRYPTO_HACK_INFO:
								infoHeaders.Add(new SQLSAFE_CRYPT_HACK_INFO(reader));
								break;

							case TYPE_LOGINS_INFO:
								infoHeaders.Add(new SQLSAFE_LOGIN_INFO(reader, bytesPerSector)); 
								break;

							case TYPE_ATTRIBUTE_INFO:
								infoHeaders.Add(new SQLSAFE_ATTRIBUTE_INFO(reader));
								break;

							// The zero padding written up to the sector boundary reads back as
							// type 0. No type identifier may therefore be 0.
							case 0: // All extended headers are read.  The next item will be the metadata table, so we're done with reads
								noMoreHeaders = true;
								break;

							default:
								// A record of unknown type is skipped whole, because Size counts
								// from the start of its own header and the stream was stepped back
								// to that start. If it would reach DataStartPosition, parsing
								// stops instead.
								if ((header.DataStartPosition - stream.Position) > mtfStreamHeader.Size)
								{
									stream.Seek(mtfStreamHeader.Size, SeekOrigin.Current);
								}
								else
								{
									noMoreHeaders = true;
								}
								break;
						}
					}

                    // We're done reading headers, get to the end of the backup set header so we can read the first backup block's data header
					stream.Seek(header.DataStartPosition, SeekOrigin.Begin);

                    // Sort out/parse the cross-section between data files and their logical and 
                    // contextual database groupings.               
                    List<TapeFormatStructures.ISQL_INFO> infoSet = infoHeaders;
                    foreach (TapeFormatStructures.SQL_FILE_INFO file in infoSet.FindAll(ip => ip is TapeFormatStructures.SQL_FILE_INFO))
                    {
                        // The first filegroup with a matching GroupId is used. When none matches,
                        // the file is added with a null group name. Dropped files are skipped.
                        TapeFormatStructures.SQL_FILEGROUP_INFO filegroup = (TapeFormatStructures.SQL_FILEGROUP_INFO) infoSet.Find(jp => jp is TapeFormatStructures.SQL_FILEGROUP_INFO && ((TapeFormatStructures.SQL_FILEGROUP_INFO) jp).GroupId == file.GroupId);
                        if (!file.IsDropped)
                        {
                            header.DatabaseFiles.Add(new DatabaseFile(filegroup != null ? filegroup.GroupName : null, file.LogicalName, file.PhysicalName, file.FileType));
                        }
                    }

                    // Check version 6.4 archives that were uncompressed AND encrypted
                    if (version.Major == 6 && version.Minor == 4 && header.CompressionLevelUsed == CompressionLevel.None && header.EncryptionTypeUsed != EncryptionType.None)
                    {
                        string engineVersion = header.EngineVersionString;

                        // For these 6.4 uncompressed encrypted sets, an engine string starting
                        // with "6.6.0" clears the encryption type. One starting with "7.0.0" with
                        // build revision 1 to 193 is refused.
                        if (engineVersion.StartsWith("6.6.0"))
                        {   header.EncryptionTypeUsed = EncryptionType.None;    }
                        else if (engineVersion.StartsWith("7.0.0"))
                        {   
                            // Only the text before the first space is parsed. The Version
                            // constructor throws if that text is not a version number.
                            Version sqlSafeVersion = new Version(engineVersion.Split(' ')[0]);

                            // Builds that wrote these archives incorrectly
                            if (sqlSafeVersion.Revision > 0 && sqlSafeVersion.Revision < 194)
                            {   throw new InvalidOperationException("TEMPORARY:  This is an invalid SQLsafe 7.0 archive (Encrypted/Uncompressed BUG).  Please discontinue using this file for testing.  This message will be removed at a future date.");        }
                        }
                    }
				}
				else
				{
					// Pre 5.0 was not using the archive binary structure, it was just serializing the entire header
					stream.Seek(startPosition, SeekOrigin.Begin);	// Don't forget to move back to the beginning!
					header = (BackupSetHeader)formatter.Deserialize(stream);
					
					// Fill in remaining bytes so subsequent reads are aligned
					if (header.BytesPerSector > 0)
					{
						// Alignment uses the sector size stored in the deserialized header, not
						// the bytesPerSector argument.
						ReadToNextSectorBoundary(stream, header.BytesPerSector);
					}

					// Pre v5.0 archives stored this way
					if(header.OlrEnabled)
					{
						// In this layout the OLR offset is a separately serialized value that
						// follows the header.
						header.OlrMetadataOffset = (long)BackupServiceHelper.DeserializeToSectorBoundary(formatter, stream, header.BytesPerSector);
					}

					// Pre v4.0 used a different enum for AES
					if(version.Major < 4 && header.EncryptionTypeUsed == EncryptionType.AES_128_CAPI)
					{
						header.EncryptionTypeUsed = EncryptionType.AES_256_CAPI;
					}
				}

				return header;
			}
		}

		/// <summary>
		/// Write 32K header for a backups set
		/// </summary>
		public static long WriteBackupSetHeader(Stream stream, bool sectorAligned, BackupSetHeader header, byte[] headerData, Dictionary<MetadataType,MetadataLocations> metadataInfoLocations)
		{
			ArgumentHelper.AssertNotNull(header, "header");

			// Create the memory stream to write the stream type and header to
			using (MemoryStream headerStream = new MemoryStream())
			{
				// Write all the data
				using (BinaryWriter writer = new BinaryWriter(headerStream, System.Text.Encoding.Unicode))
				{
					// Account for our MTF SQL_HEADER
					long backupSetNameOffset = 0;
					long backupSetNameSize = 0;
					long backupSetDescOffset = 0;
					long backupSetDescSize = 0;
					long usernameOffset = 0;
					long usernameSize = 0;
					uint headerSize = 0;

					// Space is reserved for the fixed part, which is written last. That part is
					// the 8-byte stream header plus 56 bytes of fields
					// (1+2+1+1+4+1+4+4+4+8+2+16+8), plus three tape addresses of 4 bytes each: 8 +
					// 56 + 12 = 76. Changing any field below means changing
					// SIZE_OF_BACKUPSET_HEADER.
					headerStream.Seek(SIZE_OF_BACKUPSET_HEADER, SeekOrigin.Begin);

					// Start writing our data
					if (!string.IsNullOrEmpty(header.BackupSetName))
					{
						backupSetNameOffset = headerStream.Position;
						writer.Write(System.Text.Encoding.Unicode.GetBytes(header.BackupSetName));
						backupSetNameSize = headerStream.Position - backupSetNameOffset;
					}
					else
					{
						backupSetNameOffset = backupSetNameSize = 0;
					}
					// Sizes and offsets are cast to ushort. Past 65535 bytes they wrap without
					// error. Offsets are measured from the start of this record.
					TapeFormatStructures.MTF_TAPE_ADDRESS backupSetNameAddr = new TapeFormatStructures.MTF_TAPE_ADDRESS((ushort)backupSetNameSize, (ushort)backupSetNameOffset);

					if (!string.IsNullOrEmpty(header.BackupSetDescription))
					{
						backupSetDescOffset = headerStream.Position;
						writer.Write(System.Text.Encoding.Unicode.GetBytes(header.BackupSetDescription));
						backupSetDescSize = headerStream.Position - backupSetDescOffset;
					}
					else
					{
						backupSetDescOffset = backupSetDescSize = 0;
					}
					TapeFormatStructures.MTF_TAPE_ADDRESS backupSetDescAddr = new TapeFormatStructures.MTF_TAPE_ADDRESS((ushort)backupSetDescSize, (ushort)backupSetDescOffset);

					if (!string.IsNullOrEmpty(header.Username))
					{
						usernameOffset = headerStream.Position;
						writer.Write(System.Text.Encoding.Unicode.GetBytes(header.Username));
						usernameSize = headerStream.Position - usernameOffset;
					}
					else
					{
						usernameOffset = usernameSize = 0;
					}
					TapeFormatStructures.MTF_TAPE_ADDRESS usernameAddr = new TapeFormatStructures.MTF_TAPE_ADDRESS((ushort)usernameSize, (ushort)usernameOffset);

					// The stream header's Size covers only the fixed part and the three strings,
					// not the info records that follow. ReadBackupSetHeader seeks to start + Size
					// and begins parsing extended headers there.
					headerSize = (uint)headerStream.Position;

					// Write all our info data if we can seek.
					// We can't seek on stdout (which is how a t-sql backup to '-' happens)
					//   and the information is only needed for extended header support,
					//   so its only useful in that context.
					if(stream.CanSeek)
					{
						// Update the dictionary so the engine service can update the archive
						if(metadataInfoLocations != null)
						{   metadataInfoLocations[MetadataType.CrossbladeContentMap] = new MetadataLocations(stream.Position + headerStream.Length, 0);   }
						
                        // The recorded location is the absolute offset of this 17-byte record, so
                        // its Location field can be patched later. Here it is written as 0.
                        BackupArchiveScribe.WriteMetadataInfo(headerStream, MetadataType.CrossbladeContentMap, 0); // content map - to be filled out later in the process of completing a backup

						// Update the dictionary so the engine service can update the archive
						if(metadataInfoLocations != null)
                        {   metadataInfoLocations[MetadataType.CrossbladeExtentMap] = new MetadataLocations(stream.Position + headerStream.Length, 0);   }

						BackupArchiveScribe.WriteMetadataInfo(headerStream, MetadataType.CrossbladeExtentMap, 0); // Extent map - location starts at 0, size = 0
					}

					for (int i = 0; i < header.StripedBackupFiles.Count; i++)
					{
						// Stripe children are numbered from 1.
						WriteStripeChildInfo(headerStream, i + 1, (string)header.StripedBackupFiles[i]);
					}

                    // Engine and system info
                    BackupArchiveScribe.WriteSystemInfo(headerStream);
					
                    // The caller's bytes are appended unchanged. A null array throws
                    // ArgumentNullException.
                    writer.Write(headerData);

					if (sectorAligned)
					{
						WritePaddingToNextSectorBoundary(headerStream, header.BytesPerSector);
					}
                    
                    // This is an absolute offset: the target's current position plus everything
                    // accumulated, padding included. It is written into the fixed part below.
                    header.DataStartPosition = stream.Position + headerStream.Length;

					// "Rewind" the stream so we can start writing MTF header info
					headerStream.Seek(0, SeekOrigin.Begin);

					// Create the MTF Header & Backupset Header
					WriteSqlHeader(writer, new TapeFormatStructures.SQL_HEADER(TYPE_BACKUP_HEADER, headerSize));
					// The field order and widths must match the v6+ branch of ReadBackupSetHeader:
					// a ushort compression level and no OLR byte.
					writer.Write((byte)header.BackupType);
					writer.Write((ushort)header.CompressionLevelUsed);
					writer.Write((byte)header.EncryptionTypeUsed);
					writer.Write(header.UtcOffset);
					writer.Write((uint)header.BytesPerSector);
					writer.Write((byte)header.NumberOfVirtualDevices);
					writer.Write((uint)header.VdiTransferBlockSize);
					writer.Write((uint)header.VdiMaxTransferSize);
					writer.Write((uint)header.WriteBlockSize);
					writer.Write((ulong)header.DataStartPosition);
					writer.Write((ushort)header.BackupSetIndex);
					writer.Write(header.BackupSetGuid.ToByteArray());
					writer.Write((ulong)header.DatabaseSizeKB);

					// Write out addresses
					WriteTapeAddress(writer, backupSetNameAddr);
					WriteTapeAddress(writer, backupSetDescAddr);
					WriteTapeAddress(writer, usernameAddr);

					// Write what we've accumulated.  We can probably optimize this by having a header abstraction that supports GetBuffer() instead of copying again (overhead not significant)
					if (stream != null)
						stream.Write(headerStream.GetBuffer(), 0, (int)headerStream.Length);

					return headerStream.Length;
				}
			}
		}

		/// <summary>
		/// Write padding to fill to the end of a sector.  This is typically a filestream that is not yet able to align.  In general 
		/// the intent is to use WritePaddingToNextSectorBoundary(stream) instead of the longer form.
		/// </summary>
        /// <returns>New position of the stream</returns>
        public static long WritePaddingToNextSectorBoundary(Stream targetStream, int bytesPerSector)
		{
			if(bytesPerSector > 0)
			{
				// Example: position 1000 with 512-byte sectors writes 24 bytes and ends at 1024.
				// An aligned position, or bytesPerSector <= 0, writes nothing.
				int fill = (int)(targetStream.Position % (bytesPerSector)) == 0 ? 0 : (bytesPerSector) - (int)(targetStream.Position % (bytesPerSector));
				if (fill > 0)
				{
					byte[] paddingBuffer = new byte[fill];
					targetStream.Write(paddingBuffer, 0, fill);
				}
			}

            return targetStream.Position;
		}

		/// <summary>
		/// Read to the next sector boundary
		/// </summary>
		public static long ReadToNextSectorBoundary(Stream targetStream, int bytesPerSector)
		{
			// Always read to sector boundary, never return when its already aligned
			int fill = (bytesPerSector) - (int)(targetStream.Position % (bytesPerSector));
				// bytesPerSector must be greater than zero, or this divides by zero; every caller
				// here checks first. At 512: position 1000 reads 24 bytes, position 1024 reads
				// 512.
				byte[] paddingBuffer = new byte[fill];
				targetStream.Read(paddingBuffer, 0, fill);

			return targetStream.Position;
		}

		/// <summary>
		/// Write the beginning portion of a block header, size = MINIMUM_DATABLOCK_HEADER_SIZE.
		/// </summary>
		public static long WriteCompressedBlockHeader(Stream stream, bool isLastBlock, int vdNumber, CompressionLevel compressionLevel, EncryptionType encryptionType, int uncompressedDataLength, int compressedDataLength, int virtualDeviceBlock)
		{
			int headerLength = ARCHIVE_CONST.WRITE_BLOCK_HEADER_BYTES();

			// Create the buffer, its easier to do this complete thing, then just stream it at the end, because the value cannot be known until reading and writing has been completed			
			// Create the memory stream to write the stream type and header to
			using (MemoryStream headerStream = new MemoryStream(headerLength))
			{
				// Write all the data
				using (BinaryWriter writer = new BinaryWriter(headerStream))
				{
					writer.Write(TYPE_DATA_BLOCKS_HEADER);
					writer.Write((UInt32)headerLength);

					// BinaryWriter writes a bool as one byte, which keeps the header at 1 + 1 + 2
					// + 4 + 4 + 4 + 4 = 20 bytes after the stream header.
					writer.Write(isLastBlock);
					writer.Write((byte)vdNumber);
					writer.Write((UInt16)compressionLevel);
					writer.Write((UInt32)uncompressedDataLength);
					writer.Write((UInt32)compressedDataLength);
					writer.Write((UInt32)virtualDeviceBlock);
					// This is the last-checksum slot. It is written as zero and skipped by
					// UpdateCompressedBlockHeader.
					writer.Write((UInt32)0);
				}

				// Write the header now so the caller can continue writing block data
				stream.Write(headerStream.GetBuffer(), 0, headerLength);
				return headerLength;
			}
		}

		/// <summary>
		/// Updates the header of a block to contain its final data, which is not known until the block is completely read and written
		/// </summary>
		public static void UpdateCompressedBlockHeader(Stream stream, CompressionLevel compressionLevel, int finalDataLength, int virtualDeviceBlock)
		{
			// The stream must sit at the start of a block header written by
			// WriteCompressedBlockHeader. The seeks and writes cover 10 + 2 + 4 + 4 + 4 + 4 = 28
			// bytes, so the stream ends just past the header.
			stream.Seek(4 + 4 + 1 + 1, SeekOrigin.Current); // HEADER_TYPE + SIZE + ISLASTBLOCK + VDNUMBER
			WriteBytes(stream, BitConverter.GetBytes((UInt16)compressionLevel));
			stream.Seek(4, SeekOrigin.Current); // UNCOMPRESSED
			WriteBytes(stream, BitConverter.GetBytes((UInt32)finalDataLength));
			WriteBytes(stream, BitConverter.GetBytes((UInt32)virtualDeviceBlock));
			stream.Seek(4, SeekOrigin.Current); // LAST CHECKSUM
		}

        /// <summary>
        /// Updates the block header of the last block in a series so it matches the rest of the series
        /// </summary>
        public static void UpdateCompressedBlockHeader(Stream stream, bool isLastBlock)
        {
            // Only the isLastBlock byte is rewritten. The stream is left 9 bytes past the header
            // start.
            stream.Seek(4 + 4, SeekOrigin.Current);  // HEADER_TYPE + SIZE
            WriteBytes(stream, BitConverter.GetBytes(isLastBlock));
        }

		/// <summary>
		/// Read a block header from the stream
		/// </summary>
		public static void ReadCompressedBlockHeader(Stream stream, Version sqlSafeVersion, int vdiMaxTransferSize, out bool isLastBlock, out int virtualDeviceNumber, out CompressionLevel compressionLevel, out int uncompressedDataLength, out int compressedDataLength, out int encryptedDataLength, out int virtualDeviceBlock)
		{
			// Sector size 0 makes the wrapper a pass-through. It keeps disposal of the
			// BinaryReader from closing the caller's stream.
			using (BinaryReader reader = new BinaryReader(new SectorAlignedStream(stream)))
			{
				compressionLevel = CompressionLevel.None;
				switch (sqlSafeVersion.Major)
				{
					case 1:
					case 2:
					case 3:
						// v1-3 layout: 1 + 1 + 1 + 4 = 7 bytes, with no uncompressed length. The
						// encrypted length equals the compressed length.
						isLastBlock = reader.ReadBoolean();
						virtualDeviceNumber = reader.ReadByte();
						compressionLevel = ParseCompressionLevel(reader.ReadByte());
						uncompressedDataLength = 0;
						compressedDataLength = reader.ReadInt32();
						encryptedDataLength = compressedDataLength;
						virtualDeviceBlock = 0;
						break;

					case 4:
						isLastBlock = reader.ReadBoolean();
						virtualDeviceNumber = reader.ReadByte();
						compressionLevel = ParseCompressionLevel(reader.ReadByte());
						// The v4 layout is 16 bytes: 1 + 1 + 1 + 1 reserved + 4 + 4 + 4.
						reader.ReadByte();							// reserved
						uncompressedDataLength = reader.ReadInt32();
						compressedDataLength = reader.ReadInt32();
						encryptedDataLength = reader.ReadInt32();
						virtualDeviceBlock = 0;
						// The uncompressed size is bounded by the set's VDI maximum transfer size.
						// A larger value is treated as corruption.
						if (uncompressedDataLength > vdiMaxTransferSize)
						{
							throw new SQLsafeException(string.Format("Invalid data has been encountered while reading a compressed block header.  The uncompressed size ({0:x}) is larger than could be possible for this backup set.  The backup set might be corrupt.", uncompressedDataLength));
						}
						break;

					case 5:
						// Since we read the header binary, we need to do a little more advanced reading to ensure its correct.  We could (should) update all other cases to do this, but its not been an issue there ... for now ...
						TapeFormatStructures.SQL_HEADER blockHeader = new TapeFormatStructures.SQL_HEADER(reader);
						if(blockHeader.Type != TYPE_DATA_BLOCKS_HEADER)
						{
							throw new SQLsafeException("Invalid data has been encountered while reading a compressed block header.  The compressed block is not a valid format.  The backup set might be corrupt.");
						}

						if(blockHeader.Size != BackupArchiveScribe.ARCHIVE_CONST.WRITE_BLOCK_HEADER_BYTES())
						{
							throw new SQLsafeException("Invalid data has been encountered while reading a compressed block header.  The compressed block is not the correct length.  The backup set might be corrupt.");
						}
						
						isLastBlock = reader.ReadBoolean();
						virtualDeviceNumber = reader.ReadByte();
						compressionLevel = ParseCompressionLevel(reader.ReadByte());
						// v5 keeps a one-byte compression level plus a reserved byte in the slot
						// that later versions use as a ushort.
						reader.ReadByte();							// reserved
						uncompressedDataLength = (int)reader.ReadUInt32();
						compressedDataLength = (int)reader.ReadUInt32();
						encryptedDataLength = (int)reader.ReadUInt32();
						reader.ReadUInt32();						// Last checksum value
						virtualDeviceBlock = 0;

						if (uncompressedDataLength > vdiMaxTransferSize)
						{
							throw new SQLsafeException(string.Format("Invalid data has been encountered while reading a compressed block header.  The uncompressed size ({0:x}) is larger than could be possible for this backup set.  The backup set might be corrupt.", uncompressedDataLength));
						}
						break;

					case 6:
						// Since we read the header binary, we need to do a little more advanced reading to ensure its correct.  We could (should) update all other cases to do this, but its not been an issue there ... for now ...
						TapeFormatStructures.SQL_HEADER blockHeaderV6 = new TapeFormatStructures.SQL_HEADER(reader);
						if(blockHeaderV6.Type != TYPE_DATA_BLOCKS_HEADER)
						{
							throw new SQLsafeException("Invalid data has been encountered while reading a compressed block header.  The compressed block is not a valid format.  The backup set might be corrupt.");
						}

						if(blockHeaderV6.Size != BackupArchiveScribe.ARCHIVE_CONST.WRITE_BLOCK_HEADER_BYTES())
						{
							throw new SQLsafeException("Invalid data has been encountered while reading a compressed block header.  The compressed block is not the correct length.  The backup set might be corrupt.");
						}
						
						isLastBlock = reader.ReadBoolean();
						virtualDeviceNumber = reader.ReadByte();
						// v6 and v7 read the ushort directly, with no mapping through
						// ParseCompressionLevel. v6 ends with 8 unused bytes, so its total is also
						// 28.
						compressionLevel = (CompressionLevel)reader.ReadUInt16();
						uncompressedDataLength = (int)reader.ReadUInt32();
						compressedDataLength = (int)reader.ReadUInt32();
                        encryptedDataLength = compressedDataLength;
						virtualDeviceBlock = 0;
                        reader.ReadUInt64();                // extra space, unused
						break;

					case 7:
						// Since we read the header binary, we need to do a little more advanced reading to ensure its correct.  We could (should) update all other cases to do this, but its not been an issue there ... for now ...
						TapeFormatStructures.SQL_HEADER blockHeaderV7 = new TapeFormatStructures.SQL_HEADER(reader);
						if(blockHeaderV7.Type != TYPE_DATA_BLOCKS_HEADER)
						{
							throw new SQLsafeException("Invalid data has been encountered while reading a compressed block header.  The compressed block is not a valid format.  The backup set might be corrupt.");
						}

						if(blockHeaderV7.Size != BackupArchiveScribe.ARCHIVE_CONST.WRITE_BLOCK_HEADER_BYTES())
						{
							throw new SQLsafeException("Invalid data has been encountered while reading a compressed block header.  The compressed block is not the correct length.  The backup set might be corrupt.");
						}
						
						isLastBlock = reader.ReadBoolean();
						virtualDeviceNumber = reader.ReadByte();
						compressionLevel = (CompressionLevel)reader.ReadUInt16();
						uncompressedDataLength = (int)reader.ReadUInt32();
						compressedDataLength = (int)reader.ReadUInt32();
                        encryptedDataLength = compressedDataLength;
						// Only v7 stores the virtual device block, in the slot where v6 had unused
						// bytes.
						virtualDeviceBlock = (int)reader.ReadUInt32();
						reader.ReadUInt32();						// Last checksum value
						break;
					default:
						throw new SQLsafeException("Invalid backup set version.  The backup set might be corrupt.");
				}

				// Values passed through unmapped by ParseCompressionLevel, or read as a ushort,
				// are only validated here.
				if (!Enum.IsDefined(typeof(CompressionLevel), compressionLevel))
				{
					throw new SQLsafeException(string.Format("Invalid data has been encountered while reading a compressed block header.  The compression level {0:x} is not defined.  The backup set might be corrupt.", compressionLevel));
				}
			}
		}

        /// <summary>
        /// Fetch the length of a compression block's leader
        /// </summary>
        public static int GetCompressedBlockHeaderSize(Version version)
        {
            switch (version.Major)
            {
                case 1:
                case 2:
                case 3:
                    return 7; // for ISLASTBLOCK+VDNUMBER+COMPRESSIONLEVEL+ COMPRESSEDDATALENGTH

                case 4:
                    return 16; // IsLastBlock + vdnumber + compressiontype + reserved + uncompressed + compressed + encrypted

                default:
                    // The default case maps the version back to a byte and looks it up. Only 5.0,
                    // 6.0, 6.4 and 7.0 are accepted; other 5+ versions throw
                    // ArgumentOutOfRangeException.
                    return BackupArchiveScribe.ARCHIVE_CONST.WRITE_BLOCK_HEADER_BYTES(BackupArchiveScribe.GetByteVersion(version));
            }
        }

        /// <summary>
        /// Fetch the length of a compression block's footer
        /// </summary>
        public static int GetCompressedBlockFooterSize(Version version)
        {
            switch (version.Major)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                    // Older layouts keep a 4-byte checksum after the block data. From v5 on it
                    // sits in the header's last field, so the footer is empty.
                    return 4; // for CHECKSUM

                default:
                    return 0; // For the new ones is part of the header
            }
        }

		/// <summary>
		/// Write a info header to the stream for Striping Children.  This is the Child Number and physical file containing the backup set data.  Only written for striped backups.
		/// </summary>
		public static long WriteStripeChildInfo(Stream stream, int stripeIndex, string filename)
		{
			ArgumentHelper.AssertNotNull(stream, "stream");

			// Account for our MTF SQL_HEADER
			long filenameOffset = 0;
			long filenameSize = 0;
			uint headerSize = 0;
			
			using (MemoryStream headerStream = new MemoryStream())
			{
				// Write all the data
				using (BinaryWriter writer = new BinaryWriter(headerStream, System.Text.Encoding.Unicode))
				{
					// Account for our MTF SQL_HEADER
					headerStream.Seek(SIZE_OF_SQL_STRIPE_CHILD_INFO, SeekOrigin.Begin);

					// Start writing our data
					if (!string.IsNullOrEmpty(filename))
					{
						filenameOffset = headerStream.Position;
						writer.Write(System.Text.Encoding.Unicode.GetBytes(filename));
						filenameSize = headerStream.Position - filenameOffset;
					}
					else
					{
						filenameOffset = filenameSize = 0;
					}
					// The fixed part is 13 bytes: an 8-byte stream header, a 1-byte index and a
					// 4-byte address.
					TapeFormatStructures.MTF_TAPE_ADDRESS filenameAddr = new TapeFormatStructures.MTF_TAPE_ADDRESS((ushort)filenameSize, (ushort)filenameOffset);

					headerSize = (uint)headerStream.Position;
					headerStream.Seek(0, SeekOrigin.Begin);

					WriteSqlHeader(writer, new TapeFormatStructures.SQL_HEADER(TYPE_STRIPE_CHILDREN_INFO, headerSize));
					// The 1-based index is stored in one byte, so more than 255 stripes wrap.
					writer.Write((byte)stripeIndex);
					WriteTapeAddress(writer, filenameAddr);

					// Write what we've accumulated.  We can probably optimize this by having a header abstraction that supports GetBuffer() instead of copying again (overhead not significant)
					if (stream != null)
						stream.Write(headerStream.GetBuffer(), 0, (int)headerStream.Length);

					return headerStream.Length;
				}
			}
		}

		/// <summary>
		/// Write attribute info to the archive header (for anything other than extended information within SQLsafe
		/// </summary>
		public static long WriteAttributeInfo(Stream stream, string name, string value)
		{
			ArgumentHelper.AssertNotNull(stream, "stream");
			ArgumentHelper.AssertNotNullOrEmpty(name, "name");

			// Account for our MTF SQL_HEADER
			long nameOffset = 0;
			long nameSize = 0;
			long valueOffset = 0;
			long valueSize = 0;
			uint headerSize = 0;
			
			using (MemoryStream headerStream = new MemoryStream())
			{
				// Write all the data
				using (BinaryWriter writer = new BinaryWriter(headerStream, System.Text.Encoding.Unicode))
				{
					// Account for our MTF SQL_HEADER
					headerStream.Seek(SIZE_OF_SQL_ATTRIBUTE_INFO, SeekOrigin.Begin);

					// Start writing our data
					if (!string.IsNullOrEmpty(name))
					{
						nameOffset = headerStream.Position;
						writer.Write(System.Text.Encoding.Unicode.GetBytes(name));
						nameSize = headerStream.Position - nameOffset;
					}
					else
					{
						nameOffset = nameSize = 0;
					}
					TapeFormatStructures.MTF_TAPE_ADDRESS nameAddr = new TapeFormatStructures.MTF_TAPE_ADDRESS((ushort)nameSize, (ushort)nameOffset);

					if (!string.IsNullOrEmpty(value))
					{
						valueOffset = headerStream.Position;
						writer.Write(System.Text.Encoding.Unicode.GetBytes(value));
						valueSize = headerStream.Position - valueOffset;
					}
					else
					{
						valueOffset = valueSize = 0;
					}
					// The 16 fixed bytes are the stream header plus two 4-byte addresses. An empty
					// value gets address 0/0.
					TapeFormatStructures.MTF_TAPE_ADDRESS valueAddr = new TapeFormatStructures.MTF_TAPE_ADDRESS((ushort)valueSize, (ushort)valueOffset);

					headerSize = (uint)headerStream.Position;
					headerStream.Seek(0, SeekOrigin.Begin);

					WriteSqlHeader(writer, new TapeFormatStructures.SQL_HEADER(TYPE_ATTRIBUTE_INFO, headerSize));
					WriteTapeAddress(writer, nameAddr);
					WriteTapeAddress(writer, valueAddr);

					// Write what we've accumulated.  We can probably optimize this by having a header abstraction that supports GetBuffer() instead of copying again (overhead not significant)
					if (stream != null)
						stream.Write(headerStream.GetBuffer(), 0, (int)headerStream.Length);

					return headerStream.Length;
				}
			}
		}

		/// <summary>
		/// Write metadata information to the stream header for sections of the backupset (filegroups, locations) that are derived from a backup archive's metadata/OLR
		/// </summary>
		public static long WriteMetadataInfo(Stream stream, MetadataType type, long location)
		{
			ArgumentHelper.AssertNotNull(stream, "stream");

			using (BinaryWriter writer = new BinaryWriter(new MemoryStream()))
			{
				WriteSqlHeader(writer, new TapeFormatStructures.SQL_HEADER(TYPE_METADATA_INFO, (uint)BackupArchiveScribe.ARCHIVE_CONST.METADATA_INFO_BYTES()));
				writer.Write((byte)type);
				writer.Write((ulong)location);

				stream.Write(((MemoryStream)writer.BaseStream).GetBuffer(), 0, (int)writer.BaseStream.Length);
				return writer.BaseStream.Length;
			}
		}

		/// <summary>
		/// Write metadata header to the stream.  This header is actually in the datasets
		/// </summary>
		public static long WriteMetadataHeader(Stream stream, MetadataType type, long length, int bytesPerSector)
		{
            ArgumentHelper.AssertNotNull(stream, "stream");

            long metadataHeaderLength;
            using (BinaryWriter writer = new BinaryWriter(new MemoryStream()))
            {
                WriteSqlHeader(writer, new TapeFormatStructures.SQL_HEADER(TYPE_STREAM_METADATA, (uint)BackupArchiveScribe.ARCHIVE_CONST.METADATA_HEADER_BYTES()));

                writer.Write((byte)type);
                
                if(Logger.IsEnabled(DebugFlag.BackupServiceIO, DebugFlag.MapGeneration))
                {   Logger.DebugFormat("WriteMetadataHeader type={0} length={1}", type, (ulong)length); }

				// The header is 17 bytes. With 512-byte sectors, 495 zero bytes follow. Alignment
				// holds only when the target stream is at a sector boundary.
				writer.Write((ulong)length);

				// Fill remainder with empty space to make it align with the next CHECKSUM boundary
                if (bytesPerSector > 0)
                {   WritePaddingToNextSectorBoundary(writer.BaseStream, bytesPerSector);    }

                // Write the header
                stream.Write(((MemoryStream)writer.BaseStream).GetBuffer(), 0, (int)writer.BaseStream.Length);
                metadataHeaderLength = writer.BaseStream.Length;
            }

            return metadataHeaderLength;
		}

		/// <summary>
		/// Write the crypto-hack information to the stream.  This is only used when writing encrypted archives through the command line.
		/// </summary>
		public static long WriteCryptoHack(Stream stream, byte[] data)
		{
			ArgumentHelper.AssertNotNull(stream, "stream");

			// Account for our MTF SQL_HEADER
			long dataOffset = 0;
			long dataSize = 0;
			uint headerSize = 0;
			
			using (MemoryStream headerStream = new MemoryStream())
			{
				// Write all the data
				using (BinaryWriter writer = new BinaryWriter(headerStream, System.Text.Encoding.Unicode))
				{
					// Account for our MTF SQL_HEADER
					headerStream.Seek(SIZE_OF_SQL_CRYPT_HACK_INFO , SeekOrigin.Begin);

					// Start writing our data
					dataOffset = headerStream.Position;
					// A null array throws ArgumentNullException. The size is cast to ushort below,
					// so data over 65535 bytes wraps.
					writer.Write(data);
					dataSize = headerStream.Position - dataOffset;
					TapeFormatStructures.MTF_TAPE_ADDRESS dataAddr = new TapeFormatStructures.MTF_TAPE_ADDRESS((ushort)dataSize, (ushort)dataOffset);

					headerSize = (uint)headerStream.Position;
					headerStream.Seek(0, SeekOrigin.Begin);

					WriteSqlHeader(writer, new TapeFormatStructures.SQL_HEADER(TYPE_CRYPTO_HACK_INFO, headerSize));
					WriteTapeAddress(writer, dataAddr);

					// Write what we've accumulated.  We can probably optimize this by having a header abstraction that supports GetBuffer() instead of copying again (overhead not significant)
					if (stream != null)
						stream.Write(headerStream.GetBuffer(), 0, (int)headerStream.Length);

					return headerStream.Length;
				}
			}
		}

		/// <summary>
		/// Write logins to the stream.  These are written to the first backupset.
		/// </summary>
		public static long WriteLogins(Stream stream, List<LoginInfo> logins)
		{
			ArgumentHelper.AssertNotNull(stream, "stream");

			uint headerSize = 0;

            // Serialize the username/password data
            byte[] passwordData;
            using (MemoryStream headerStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(headerStream, System.Text.Encoding.Unicode))
                {
                    writer.Write((uint)logins.Count);
                    foreach (LoginInfo login in logins)
                    {
                        // Length * 2 equals the Encoding.Unicode byte count. Null fields throw,
                        // and lengths over 65535 bytes wrap in the ushort.
                        writer.Write((ushort)(login.Name.Length * 2));
                        writer.Write(System.Text.Encoding.Unicode.GetBytes(login.Name));

                        writer.Write((ushort)(login.DatabaseUser.Length * 2));
                        writer.Write(System.Text.Encoding.Unicode.GetBytes(login.DatabaseUser));

                        writer.Write((ushort)(login.Language.Length * 2));
                        writer.Write(System.Text.Encoding.Unicode.GetBytes(login.Language));

                        writer.Write((ushort)login.Hash.Length);
                        writer.Write(login.Hash);

                        writer.Write((ushort)login.Sid.Length);
                        writer.Write(login.Sid);

                        writer.Write(login.Options);

						// This is only added in 6.2.3+
						if (!string.IsNullOrEmpty(login.roleString))
						{
							// The role length is a uint. When there are no roles the length is 0,
							// so a reader always finds the field.
							writer.Write((uint)(login.roleString.Length * 2));
							writer.Write(System.Text.Encoding.Unicode.GetBytes(login.roleString));
						}
						else
						{
							writer.Write((uint)0);
						}
                    }

                    // Encrypt
                    passwordData = Melretro.SQLsafe.Shared.Encryption.EncryptionHelper.Crypt(headerStream.ToArray(), "LOGIN_DATA_KEY_PLACEHOLDER", true);
                }
            }
            
            // Write out the login information
			using (MemoryStream headerStream = new MemoryStream())
			{
				// Write all the data
				using (BinaryWriter writer = new BinaryWriter(headerStream, System.Text.Encoding.Unicode))
				{
					// Account for our MTF SQL_HEADER
					headerStream.Seek(SIZE_OF_SQL_LOGIN_INFO, SeekOrigin.Begin);

					// Start writing our data
					writer.Write(passwordData);
					// This record is only the 8-byte stream header followed by the encrypted
					// payload. It carries no tape address, and Size covers both parts.
					headerSize = (uint)headerStream.Position;
					headerStream.Seek(0, SeekOrigin.Begin);

					WriteSqlHeader(writer, new TapeFormatStructures.SQL_HEADER(TYPE_LOGINS_INFO, headerSize));

					// Write what we've accumulated.  We can probably optimize this by having a header abstraction that supports GetBuffer() instead of copying again (overhead not significant)
					if (stream != null)
						stream.Write(headerStream.GetBuffer(), 0, (int)headerStream.Length);

					return headerStream.Length;
				}
			}
		}

		/// <summary>
		/// Reads the 17-byte header written by WriteMetadataHeader, then consumes the rest of its
		/// sector. With 512-byte sectors, position 17 is followed by 495 skipped bytes, ending at
		/// 512.
		/// </summary>
		public static SQLSAFE_METADATA_HEADER ReadMetadataHeader(Stream stream, int bytesPerSector)
		{
			using(StrictBinaryReader reader = new StrictBinaryReader(new SectorAlignedStream(stream)))
			{
				// Create and validate
				SQLSAFE_METADATA_HEADER result = new SQLSAFE_METADATA_HEADER(reader);
				if (bytesPerSector > 0)
				{
					// ReadToNextSectorBoundary consumes a full sector when the position is already
					// aligned. It therefore matches the writer only while the header leaves the
					// position short of a boundary.
					ReadToNextSectorBoundary(stream, bytesPerSector);
				}
				return result;
			}
		}

        /// <summary>
        /// All operations for reading/writing in an aligned manner fall back to this method to ensure alignment is the same throughout the product.
        /// </summary>
        public static long GetNextAlignedOffset(long offset, int bytesPerSector)
        {
            if (bytesPerSector > 0 && (offset % bytesPerSector > 0))
            {
                // Example: 1000 with 512-byte sectors gives 1024; 1024 stays 1024; bytesPerSector
                // <= 0 leaves the offset unchanged.
                return offset + (bytesPerSector - (offset % bytesPerSector));
            }

            return offset;
        }

        /// <summary>
        /// Maps the single byte compression levels of older archives onto the current compression levels
        /// </summary>
        public static CompressionLevel ParseCompressionLevel(byte level)
        {
            switch (level)
            {
                case 1:
                case 100:
                case 101:
                    return CompressionLevel.__INTERNAL_14_3;
                case 2:
                    return CompressionLevel.__INTERNAL_2_1;
                case 3:
                    return CompressionLevel.__INTERNAL_2_6;
                case 4:
                    return CompressionLevel.__INTERNAL_4_2;
                default:
                    // Any other byte is cast unchanged. ReadCompressedBlockHeader rejects values
                    // that are not defined in CompressionLevel.
                    return (CompressionLevel)level;
            }
        }

        /// <summary>
        /// Writes an MTF stream header
        /// </summary>
        private static void WriteSqlHeader(BinaryWriter writer, TapeFormatStructures.SQL_HEADER header)
        {
            writer.Write(header.Type);
            writer.Write(header.Size);
        }

        /// <summary>
        /// Writes an MTF tape address
        /// </summary>
        private static void WriteTapeAddress(BinaryWriter writer, TapeFormatStructures.MTF_TAPE_ADDRESS address)
        {
            writer.Write(address.Size);
            writer.Write(address.Offset);
        }

        /// <summary>
        /// Writes all of the given bytes to the stream
        /// </summary>
        private static void WriteBytes(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Makes sure there is a formatter and that it can bind the types of older archives
        /// </summary>
        private static void TryCreateBinaryFormatter(ref BinaryFormatter formatter)
        {
            if (formatter == null)
            {   formatter = new BinaryFormatter();  }

            // A binder supplied by the caller is kept. Only a missing one is replaced.
            if (formatter.Binder == null)
            {   formatter.Binder = new LegacyTypeBinder();  }
        }

        /// <summary>
        /// Writes attributes describing the engine and the system it runs on
        /// </summary>
        private static void WriteSystemInfo(Stream stream)
        {
            try
            {
                // Each attribute has its own handler, so one failure does not drop the others.
                // Failures are only logged, and the backup set header is still written.
                SystemMetrics metrics = SystemMetrics.Current;

                try
                {
                    // A 32-bit process is reported as x86 whatever the OS architecture.
                    WriteAttributeInfo(stream, "Engine", string.Format("{0} ({1})", metrics.ApplicationVersion, IntPtr.Size == 4 ? "x86" : metrics.OperatingSystem.Architecture));
                }
                catch (Exception ex)
                {
                    Logger.Debug("Error occured while collecting Engine backup set attribute:", ex);
                }

                try
                {
                    WriteAttributeInfo(stream, "Operating System", string.Format("{0} {1} ({2})", metrics.OperatingSystem.Version, metrics.OperatingSystem.ServicePack, metrics.OperatingSystem.Architecture));
                }
                catch (Exception ex)
                {
                    Logger.Debug("Error occured while collecting OperatingSystem backup set attribute:", ex);
                }

                try
                {
                    WriteAttributeInfo(stream, "Common Language Runtime", string.Format("{0}", metrics.CLR.Version));
                }
                catch (Exception ex)
                {
                    Logger.Debug("Error occured while collecting Common Language Runtime backup set attribute:", ex);
                }

                try
                {
                    WriteAttributeInfo(stream, "Processor", string.Format("{0} ({1}x)", Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"), Environment.ProcessorCount));
                }
                catch (Exception ex)
                {
                    Logger.Debug("Error occured while collecting Processor backup set attribute:", ex);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Error occured while getting System Metrics for collection of backup set attribute data:", ex);
            }
        }

        #endregion

        #region Nested Types
        /// <summary>
        /// A binary reader that fails when fewer bytes or characters than requested are available
        /// </summary>
        private sealed class StrictBinaryReader : BinaryReader
        {
            public StrictBinaryReader(Stream input) : base(input)
            {
            }

            public StrictBinaryReader(Stream input, Encoding encoding) : base(input, encoding)
            {
            }

            public override byte[] ReadBytes(int count)
            {
                byte[] result = base.ReadBytes(count);
                // BinaryReader returns a short array at end of stream instead of throwing. Here a
                // truncated header fails with EndOfStreamException rather than yielding partial
                // values.
                if (result.Length < count)
                {   throw new EndOfStreamException();   }
                return result;
            }

            public override char[] ReadChars(int count)
            {
                char[] result = base.ReadChars(count);
                if (result.Length < count)
                {   throw new EndOfStreamException();   }
                return result;
            }
        }

        /// <summary>
        /// Wraps a stream so that positioning goes to a sector boundary first and then steps byte by byte.  Disposing it leaves the wrapped stream open.
        /// </summary>
        private sealed class SectorAlignedStream : Stream
        {
            private readonly Stream innerStream;
            private int sectorSize;

            public SectorAlignedStream(Stream stream, int sectorSize)
            {
                innerStream = stream;
                this.sectorSize = sectorSize;
            }

            public SectorAlignedStream(Stream stream) : this(stream, 0)
            {
            }

            public override bool CanRead
            {
                get { return innerStream.CanRead; }
            }

            public override bool CanSeek
            {
                get { return innerStream.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return innerStream.CanWrite; }
            }

            public override void Flush()
            {
                innerStream.Flush();
            }

            public override long Length
            {
                get { return innerStream.Length; }
            }

            public override long Position
            {
                get { return innerStream.Position; }
                set
                {
                    if (sectorSize > 0)
                    {
                        long alignedPosition = value / sectorSize * sectorSize;
                        long remainder = value % sectorSize;
                        innerStream.Position = alignedPosition;

                        // Step to the requested position, filling with zeroes past the end
                        for (; remainder > 0; remainder--)
                        {
                            // Same stepping as Seek: set the floor boundary, then advance byte by
                            // byte, appending zeros past the end.
                            if (innerStream.ReadByte() == -1)
                            {   innerStream.WriteByte(0);   }
                        }
                        return;
                    }

                    innerStream.Position = value;
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return innerStream.Read(buffer, offset, count);
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                if (sectorSize > 0)
                {
                    long alignedPosition;
                    long remainder;
                    switch (origin)
                    {
                        case SeekOrigin.Begin:
                            alignedPosition = offset / sectorSize * sectorSize;
                            remainder = offset % sectorSize;
                            break;
                        case SeekOrigin.Current:
                            alignedPosition = (offset + innerStream.Position) / sectorSize * sectorSize;
                            remainder = (offset + innerStream.Position) % sectorSize;
                            break;
                        case SeekOrigin.End:
                            alignedPosition = (offset + innerStream.Length) / sectorSize * sectorSize;
                            remainder = (offset + innerStream.Length) % sectorSize;
                            break;
                        default:
                            throw new NotSupportedException("Specified origin argument not supported.");
                    }

                    // Positioning lands on the floor sector boundary and then steps one byte at a
                    // time. With 512-byte sectors, Seek(1300, Begin) sets 1024 and then reads 276
                    // single bytes.
                    long position = innerStream.Position = alignedPosition;

                    // Step to the requested position, filling with zeroes past the end
                    for (; remainder > 0; remainder--)
                    {
                        // Stepping past the end appends zero bytes. A seek beyond the end
                        // therefore grows a writable stream, and throws on a read-only one.
                        if (innerStream.ReadByte() == -1)
                        {   innerStream.WriteByte(0);   }
                        position++;
                    }
                    return position;
                }

                return innerStream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                innerStream.SetLength(value);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                innerStream.Write(buffer, offset, count);
            }

            /// <summary>
            /// Left empty so that a reader wrapped around this stream can be disposed by a using
            /// block without closing the caller's stream.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
            }
        }

        /// <summary>
        /// Maps the types of archives serialized by older versions onto their current types
        /// </summary>
        private sealed class LegacyTypeBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Types serialized by older builds are redirected to their current assembly and
                // names before being resolved.
                if (assemblyName != null)
                {   assemblyName = assemblyName.Replace("SQLsafeCore", "SQLsafeShared");   }

                switch (typeName)
                {
                    case "Melretro.SQLsafe.Core.BackupArchiveHeader":
                        typeName = "Melretro.SQLsafe.Shared.Service.Backup.BackupArchiveHeader";
                        break;
                    case "Melretro.SQLsafe.Core.BackupArchiveHeader+BackupArchiveType":
                        typeName = "Melretro.SQLsafe.Shared.Service.Backup.BackupArchiveHeader+BackupArchiveType";
                        break;
                    case "Melretro.SQLsafe.Core.BackupSetHeader":
                        typeName = "Melretro.SQLsafe.Shared.Service.Backup.BackupSetHeader";
                        break;
                    case "Melretro.SQLsafe.Core.Config+BackupType":
                        typeName = "Melretro.SQLsafe.Shared.Service.Backup.BackupType";
                        break;
                    case "Melretro.SQLsafe.Core.Config+CompressionLevel":
                        typeName = "Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel";
                        break;
                    case "Melretro.SQLsafe.Core.Config+EncryptionType":
                        typeName = "Melretro.SQLsafe.Shared.Service.Backup.EncryptionType";
                        break;
                    case "Melretro.SQLsafe.Core.DatabaseFile":
                        typeName = "Melretro.SQLsafe.Shared.DatabaseFile";
                        break;
                }

                Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                // Types that cannot be resolved, or fall outside IsAllowedType, fail
                // deserialization.
                if (type == null || !IsAllowedType(type))
                {   throw new SerializationException(string.Format("Type {0} is not permitted in a backup archive header.", typeName));   }
                return type;
            }

            /// <summary>
            /// Limits binding to SQLsafe types and simple framework value and collection types
            /// </summary>
            private static bool IsAllowedType(Type type)
            {
                if (type.IsArray)
                {   return IsAllowedType(type.GetElementType());   }

                if (type.IsGenericType)
                {
                    // Among generic types, only List<> and Nullable<> are accepted, and only with
                    // allowed type arguments.
                    if (type.GetGenericTypeDefinition() != typeof(List<>) && type.GetGenericTypeDefinition() != typeof(Nullable<>))
                    {   return false;   }
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsAllowedType(argument))
                        {   return false;   }
                    }
                    return true;
                }

                // Any other type must come from the SQLsafe assembly or be a primitive, an enum,
                // or one of the framework types listed.
                return type.Assembly == typeof(BackupArchiveHeader).Assembly
                    || type.IsPrimitive || type.IsEnum
                    || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
                    || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Version)
                    || type == typeof(ArrayList);
            }
        }
        #endregion
    }
}
