using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Melretro.SQLsafe.Shared.Encryption;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
	[Serializable]
	public sealed class SQLSAFE_STRIPE_CHILD_INFO : TapeFormatStructures.ISQL_INFO
	{
        private readonly TapeFormatStructures.SQL_HEADER _header;

		private readonly byte _stripeIndex;
        private readonly string _physicalName;

		/// <summary>
		/// Creates a new instance of SQLSAFE_STRIPE_CHILD_INFO.
		/// The reader's base stream position is expected to be at the start of the structure data.
		/// </summary>
		/// <param name="reader">The reader.</param>
		public SQLSAFE_STRIPE_CHILD_INFO(BinaryReader reader)
		{
			// Offsets in the property address and the header size are relative to this start
			// position, so it is captured before anything is read.
			long startPosition = reader.BaseStream.Position;
			this._header = new TapeFormatStructures.SQL_HEADER(reader);
			// Fails fast when the header claims more bytes than remain in the stream, before any
			// field is read.
			this._header.AssertNotEndOfStream(reader.BaseStream);

			this._stripeIndex = reader.ReadByte();
			TapeFormatStructures.MTF_TAPE_ADDRESS propertyValueAddress = new TapeFormatStructures.MTF_TAPE_ADDRESS(reader);

			// A zero-size address means no name was stored; PhysicalName then stays null.
			if (propertyValueAddress.Size > 0)
			{
				// The name is stored out of line, so the reader jumps to it and the final seek
				// below restores the struct boundary.
				reader.BaseStream.Seek(startPosition + propertyValueAddress.Offset, SeekOrigin.Begin);
				// Stored as UTF-16, two bytes per character; for example a size of 20 yields a
				// 10-character name.
				this._physicalName = Encoding.Unicode.GetString(reader.ReadBytes((int)propertyValueAddress.Size));
			}
			
			//make sure that the reader is now at the end of the struct
			reader.BaseStream.Seek(startPosition + this._header.Size, SeekOrigin.Begin);
		}

		public byte StripeIndex
		{
			get { return this._stripeIndex; }
		}

		public string PhysicalName
		{
			get { return this._physicalName; }
		}

		#region ISQL_INFO Members

		TapeFormatStructures.SQL_HEADER TapeFormatStructures.ISQL_INFO.Header
		{
			get { return this._header; }
		}

		#endregion
	}

    /// <summary>
    /// Represents a cryptography hack that was entered into some backups.
    /// </summary>
    [Serializable]
    public sealed class SQLSAFE_CRYPT_HACK_INFO : TapeFormatStructures.ISQL_INFO
    {
        private readonly TapeFormatStructures.SQL_HEADER _header;

        private readonly byte[] data;

        /// <summary>
        /// Creates a new instance of SQLSAFE_CRYPT_HACK_INFO.
        /// The reader's base stream position is expected to be at the start of the structure data.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public SQLSAFE_CRYPT_HACK_INFO(BinaryReader reader)
        {
            long startPosition = reader.BaseStream.Position;
            this._header = new TapeFormatStructures.SQL_HEADER(reader);
            this._header.AssertNotEndOfStream(reader.BaseStream);

            // The payload is located by an address rather than following inline, and is read only
            // when its size is non-zero; otherwise Data stays null.
            TapeFormatStructures.MTF_TAPE_ADDRESS propertyValueAddress = new TapeFormatStructures.MTF_TAPE_ADDRESS(reader);

            if (propertyValueAddress.Size > 0)
            {
                reader.BaseStream.Seek(startPosition + propertyValueAddress.Offset, SeekOrigin.Begin);
                this.data = reader.ReadBytes((int)propertyValueAddress.Size);
            }

            // Ensure that the reader is now at the end of the struct.
            reader.BaseStream.Seek(startPosition + this._header.Size, SeekOrigin.Begin);
        }

        public byte[] Data
        {
            get { return this.data; }
        }

        #region ISQL_INFO Members

        TapeFormatStructures.SQL_HEADER TapeFormatStructures.ISQL_INFO.Header
        {
            get { return this._header; }
        }

        #endregion
    }

	/// <summary>
	/// Represents the login info block of a backup header, whose content is stored encrypted.
	/// The data is decrypted while reading; if it cannot be read, Data is null.
	/// </summary>
	[Serializable]
	public sealed class SQLSAFE_LOGIN_INFO : TapeFormatStructures.ISQL_INFO
	{
        private readonly TapeFormatStructures.SQL_HEADER _header;

        private readonly byte[] data;

		/// <summary>
		/// Creates a new instance of SQLSAFE_LOGIN_INFO.
		/// The reader's base stream position is expected to be at the start of the structure data.
		/// </summary>
		/// <param name="reader">The reader.</param>
		public SQLSAFE_LOGIN_INFO(BinaryReader reader, int bytesPerSector)
		{
			// Also used by the finally block, which returns the reader to the struct end even when
			// reading fails.
			long startPosition = reader.BaseStream.Position;

		    try
		    {
		        this._header = new TapeFormatStructures.SQL_HEADER(reader);
		        this._header.AssertNotEndOfStream(reader.BaseStream);

		        if (this._header.Size > 0)
		        {
		            // The first 8 bytes are taken to be the SQL_HEADER, so the encrypted payload
		            // starts 8 bytes in.
		            long startOfData = startPosition + 8;

		            // If there is padding at the start and skipping it will put us on an even sector boundary, skip it.
		            if (bytesPerSector > 0)
		            {
		                // Rounds down to the sector start; for example with 512-byte sectors, a
		                // start of 1000 becomes 512.
		                startOfData = (startOfData/bytesPerSector)*bytesPerSector;
		            }

		            long endPosition = startPosition + this._header.Size;
		            // Spans from the rounded-down start to the struct end, so it includes the
		            // bytes skipped before the payload.
		            int length = (int) (endPosition - startOfData);

		            // If there is padding at the end and it would put us on an even sector boundary, include it (less confusing).
		            if ((bytesPerSector > 0) && (length%bytesPerSector != 0))
		            {
		                // Rounds up to a whole sector; for example a length of 700 with 512-byte
		                // sectors becomes 1024.
		                length += (bytesPerSector - (length%bytesPerSector));
		            }

		            reader.BaseStream.Seek(startOfData, SeekOrigin.Begin);
		            // The read is widened to whole sectors and may be shorter at end of stream;
		            // any shortfall surfaces as an exception caught below.
		            byte[] temp = reader.ReadBytes(length);

		            byte[] headerData = new byte[this._header.Size - 8];
		            // Copies only the real payload out of the sector-aligned buffer; the source
		            // offset is how far the rounded start lies before the payload.
		            Buffer.BlockCopy(temp, (int) ((startPosition + 8) - startOfData), headerData, 0, (int) this._header.Size - 8);

		            // Decrypts rather than encrypts, as the class summary says the block is stored
		            // encrypted.
		            this.data = EncryptionHelper.Crypt(headerData, "<login-info-key>", false);
		        }
		    }
		    catch (Exception error)
		    {
                // Any failure while reading or decrypting leaves Data null instead of propagating,
                // so callers must check for null.
                this.data = null;
		        Logger.DebugFormat("Error reading login info: {0}", error);
		    }
		    finally
		    {
				//make sure that the reader is now at the end of the struct
		        reader.BaseStream.Seek(startPosition + this._header.Size, SeekOrigin.Begin);
		    }
		}

	    public byte[] Data
		{
		    get { return this.data; }
		}

		#region ISQL_INFO Members

		TapeFormatStructures.SQL_HEADER TapeFormatStructures.ISQL_INFO.Header
		{
			get { return this._header; }
		}

		#endregion
	}

    public sealed class MetadataLocations
    {
        public MetadataLocations(long infoLocation, long headerLocation)
        {
            this.InfoLocation = infoLocation;
            this.HeaderLocation = headerLocation;
        }

        public long InfoLocation;
        public long HeaderLocation;
    }

    /// <summary>
    /// Represents a SQLSAFE_METADATA_INFO block that can be written into the backup or used to locate metadata in a backup.
    /// </summary>
    [Serializable]
    public sealed class SQLSAFE_METADATA_INFO : TapeFormatStructures.ISQL_INFO
    {
        /// <summary>
        /// 8-byte SQL_HEADER plus the 1-byte type plus the 8-byte location gives 17.
        /// </summary>
        public const short Length = 17;

        private readonly TapeFormatStructures.SQL_HEADER _header;

        // Type is the SQLSAFE_METADATA_TYPE enum value - for default, just omit the SQLSAFE_METADATA_INFO block...
        private byte _type;
        private ulong _location;
        
        /// <summary>
        /// Initializes a new instance of SQLSAFE_METADATA_INFO.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="location">The location of a SQLSAFE_METADATA_HEADER file.</param>
        public SQLSAFE_METADATA_INFO(byte type, ulong location)
        {
            // The size written into the header must match Length, since readers seek by the header
            // size.
            this._header = new TapeFormatStructures.SQL_HEADER((uint)TapeFormatStructures.SQL_SIGNATURE.SQLSAFE_METADATA_INFO, 17);
            this._type = type;
            this._location = location;
        }

        /// <summary>
        /// Creates a new instance of SQLSAFE_METADATA_INFO from a BinaryReader that is positioned at
        /// the start of SQLSAFE_METADATA_INFO structure.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public SQLSAFE_METADATA_INFO(BinaryReader reader)
        {
            // Get the starting position in order to adjust it and make sure that the length of the header read is 17.
            long startPosition = reader.BaseStream.Position;

            this._header = new TapeFormatStructures.SQL_HEADER(reader);
            this._header.AssertNotEndOfStream(reader.BaseStream);

            // Rejects a block with another signature, so a misplaced reader fails loudly instead
            // of yielding a bogus location.
            if (this._header.Type != (uint)TapeFormatStructures.SQL_SIGNATURE.SQLSAFE_METADATA_INFO)
            {
                throw new InvalidDataException("Underlying data does not represent the content of a SQLSAFE_METADATA_INFO.");
            }

            this._type = reader.ReadByte();
            this._location = reader.ReadUInt64();

            //make sure that the reader is now at the end of the struct
            reader.BaseStream.Seek(startPosition + this._header.Size, SeekOrigin.Begin);
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public byte Type
        {
            get { return this._type;  }
        }

        /// <summary>
        /// Gets the location.
        /// </summary>
        /// <value>The location.</value>
        public ulong Location
        {
            get { return this._location; }
        }

        #region ISQL_INFO Members

        TapeFormatStructures.SQL_HEADER TapeFormatStructures.ISQL_INFO.Header
        {
            get { return this._header; }
        }

        #endregion
    }


    /// <summary>
    /// Represents a SQLSAFE_METADATA_HEADER block that can be written into a metadata file.
    /// </summary>
    public sealed class SQLSAFE_METADATA_HEADER
    {
        /// <summary>
        /// 8-byte SQL_HEADER plus the 1-byte type plus the 8-byte metadata length gives 17.
        /// </summary>
        public const short Length = 17;

        private readonly TapeFormatStructures.SQL_HEADER _header;

        // Type is the SQLSAFE_METADATA_TYPE enum value
        private byte _type;
        private ulong _metadataLength;

        /// <summary>
        /// Initializes a new instance of SQLSAFE_METADATA_HEADER.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="metadataLength">The length of the Metadata content.</param>
        public SQLSAFE_METADATA_HEADER(byte type, ulong metadataLength)
        {
            this._header = new TapeFormatStructures.SQL_HEADER((uint)TapeFormatStructures.SQL_SIGNATURE.SQLSAFE_METADATA_HEADER, 17);
            this._type = type;
            this._metadataLength = metadataLength;
        }

        /// <summary>
        /// Creates a new instance of SQLSAFE_METADATA_HEADER from a BinaryReader that is positioned at
        /// the start of SQLSAFE_METADATA_HEADER structure.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public SQLSAFE_METADATA_HEADER(BinaryReader reader)
        {
            // Get the starting position in order to adjust it and make sure that the length of the header read is 17.
            long startPosition = reader.BaseStream.Position;

            this._header = new TapeFormatStructures.SQL_HEADER(reader);
            this._header.AssertNotEndOfStream(reader.BaseStream);

            // Rejects a block with another signature before its fields are read.
            if (this._header.Type != (uint)TapeFormatStructures.SQL_SIGNATURE.SQLSAFE_METADATA_HEADER)
            {
                throw new InvalidDataException("Underlying data does not represent the content of a SQLSAFE_METADATA_HEADER.");
            }

            this._type = reader.ReadByte();
            this._metadataLength = reader.ReadUInt64();

            //make sure that the reader is now at the end of the struct
            reader.BaseStream.Seek(startPosition + this._header.Size, SeekOrigin.Begin);
        }

        /// <summary>
        /// Gets the Metadata type.
        /// </summary>
        /// <value>The type.</value>
        public byte Type
        {
            get { return this._type; }
        }

        /// <summary>
        /// Gets the length of the Metadata.
        /// </summary>
        /// <value>The length of the Metadata.</value>
        public ulong MetadataLength
        {
            get { return this._metadataLength; }
        }
    }
}
