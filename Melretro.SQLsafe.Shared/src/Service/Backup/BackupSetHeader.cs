using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Melretro.SQLsafe.Shared.Service.Backup.IO;
using static Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;
using Melretro.SQLsafe.Shared.Tape;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Represents a database backup set header.
    /// </summary>
    /// <remarks>
    /// This class is public because it is returned by the <see cref="BackupService.GetBackupSetInformation"/>
    /// method.
    /// </remarks>
    [Serializable]
    public sealed class BackupSetHeader
    {
        #region Private Members

        /// <summary>
        /// Upper bound, in bytes, on how much of a tape is read while searching for a complete
        /// header; also the cap applied when the header reports a larger data start position.
        /// </summary>
        private const int SNIFF_MAX = 0x1000000;
        /// <summary>
        /// Step by which each tape read attempt grows; the first attempt reads 66 of these blocks,
        /// so 66 * 0x200 = 33,792 bytes.
        /// </summary>
        private const int SNIFF_BLOCK = 0x200;

        private string serverInstanceName;
        private string database;

        private readonly ArrayList stripedBackupFiles;
        private BackupType backupType;
        private readonly ArrayList databaseFiles;
        private CompressionLevel compressionLevelUsed;
        private EncryptionType encryptionTypeUsed;
        private Guid backupSetGuid;
        private string backupSetName;
        private string backupSetDescription;
        private int numberOfVirtualDevices;
        private int vdiTransferBlockSize;
        private int vdiMaxTransferSize;
        private long startPosition;
        private long dataStartPosition;
        private int bytesPerSector;
        private int backupSetIndex;
        private string username;
        private DateTime startTime;
        private long databaseSize;
        private SqlServerVersionMajor sqlServerVersionMajor;

        /// <summary>
        /// The optional fields below let headers serialized before these members existed still
        /// deserialize; they come back as default values.
        /// </summary>
        [OptionalField]
        private bool olrEnabled;

        [OptionalField]
        private int writeBlockSize;

        [OptionalField]
        private long olrMetadataOffset;

        /// <summary>
        /// Counted in 15-minute steps, so -20 means UTC-5:00 and 22 means UTC+5:30.
        /// </summary>
        [OptionalField]
        private SByte utcOffset;

        [OptionalField]
        private List<ISQL_INFO> extendedInfo;

        /// <summary>
        /// Copied from the archive header when the set header is read; Guid.Empty when deserialized
        /// from data without this field.
        /// </summary>
        [OptionalField]
        private Guid stripeSet;

        // PROCESSOR_ARCHITECTURE
        //      AMD64   CPU architecture of x64 (AMD or Intel)
        //      IA64    Intel Itanium (Abbreviation for Intel Architecture, 64-Bit)
        //      x86     CPU architecture of x86
        //  To support USER_ARCHITECTURE
        [OptionalField]
        private Int32? processorArchitecture;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the server instance name for the backup set.
        /// </summary>
        /// <remarks>
        /// If the server is the default instance or a named instance on the local machine, returns ".".
        /// Otherwise, returns &lt;server&gt;\&lt;instance&gt;.
        /// </remarks>
        public string ServerInstanceName
        {
            get { return serverInstanceName; }
            set { serverInstanceName = value; }
        }

        /// <summary>
        /// Gets or sets the database for the backup set.
        /// </summary>
        public string Database
        {
            get { return database; }
            set { database = value; }
        }

        /// <summary>
        /// Gets the files that comprise the backup set if the backup set is striped.
        /// </summary>
        public ArrayList StripedBackupFiles
        {
            get { return stripedBackupFiles; }
        }

        /// <summary>
        /// Gets or sets the backup type.
        /// </summary>
        /// <seealso cref="Melretro.SQLsafe.Shared.Service.Backup.BackupType"/>
        public BackupType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }

        /// <summary>
        /// Gets an <see cref="ArrayList"/> of database files found in the backup set.
        /// </summary>
        public ArrayList DatabaseFiles
        {
            get { return databaseFiles; }
        }

        /// <summary>
        /// Gets or sets the compression level used for the backup set.
        /// </summary>
        /// <seealso cref="Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel"/>
        public CompressionLevel CompressionLevelUsed
        {
            get { return compressionLevelUsed; }
            set { compressionLevelUsed = value; }
        }

        /// <summary>
        /// Gets or sets the encryption type used for the backup set.
        /// </summary>
        /// <seealso cref="Melretro.SQLsafe.Shared.Service.Backup.EncryptionType"/>
        public EncryptionType EncryptionTypeUsed
        {
            get { return encryptionTypeUsed; }
            set { encryptionTypeUsed = value; }
        }

        /// <summary>
        /// Gets or sets the guid for the backup set.
        /// </summary>
        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
            set { backupSetGuid = value; }
        }

        /// <summary>
        /// Gets or sets the backup set name.
        /// </summary>
        public string BackupSetName
        {
            get { return backupSetName; }
            set { backupSetName = value; }
        }

        /// <summary>
        /// Gets or sets the backup set description.
        /// </summary>
        public string BackupSetDescription
        {
            get { return backupSetDescription; }
            set { backupSetDescription = value; }
        }

        /// <summary>
        /// Gets or sets the number of virtual devices.
        /// </summary>
        public int NumberOfVirtualDevices
        {
            get { return numberOfVirtualDevices; }
            set { numberOfVirtualDevices = value; }
        }

        /// <summary>
        /// Gets or sets the transfer block size for the Virtual Device Interface API.
        /// </summary>
        public int VdiTransferBlockSize
        {
            get { return vdiTransferBlockSize; }
            set { vdiTransferBlockSize = value; }
        }

        /// <summary>
        /// Gets or sets the maximum transfer size for the Virtual Device Interface API.
        /// </summary>
        public int VdiMaxTransferSize
        {
            get { return vdiMaxTransferSize; }
            set { vdiMaxTransferSize = value; }
        }

        public long StartPosition
        {
            get { return startPosition; }
            set { startPosition = value; }
        }

        public long DataStartPosition
        {
            get { return dataStartPosition; }
            set { dataStartPosition = value; }
        }

        /// <summary>
        /// Gets or sets the bytes per sector for the backup set.
        /// </summary>
        public int BytesPerSector
        {
            get { return bytesPerSector; }
            set { bytesPerSector = value; }
        }

        /// <summary>
        /// Gets or sets the backup set index for the backup set within an archive.
        /// </summary>
        public int BackupSetIndex
        {
            get { return backupSetIndex; }
            set { backupSetIndex = value; }
        }

        /// <summary>
        /// Gets or sets the user name used to create the backup set.
        /// </summary>
        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        /// <summary>
        /// Gets or sets the start time for the backup operation.
        /// </summary>
        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        /// <summary>
        /// Gets the start time of the backup operation in Coordinated Universal Time (UTC)/
        /// </summary>
        public DateTime StartTimeUtc
        {
            get
            {
                // utcOffset is in quarter hours, so dividing by 4.0 gives hours; an offset of -20
                // adds 5 hours to a local start time to reach UTC.
                return startTime.AddHours(-utcOffset / 4.0);
            }
        }

        /// <summary>
        /// Gets or sets the size of the source database backed up, in kilobytes
        /// </summary>
        public long DatabaseSizeKB
        {
            get { return databaseSize; }
            set { databaseSize = value; }
        }

        /// <summary>
        /// Gets the size of the entire backup set archive, in kilobytes
        /// </summary>
        public long BackupSizeKB
        {
            get
            {
                // Only the first SQL_CONFIG_INFO entry counts; without one, or with no extended
                // info, the size reads as 0.
                if (extendedInfo != null)
                {
                    foreach (ISQL_INFO sqlInfo in extendedInfo)
                    {
                        SQL_CONFIG_INFO configInfo = sqlInfo as SQL_CONFIG_INFO;
                        if (configInfo != null)
                            return (long)configInfo.BackupSize / 1024;
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the version of SQL Server that created this backup
        /// </summary>
        public SqlServerVersionMajor SqlServerVersionMajor
        {
            get { return sqlServerVersionMajor; }
            set { sqlServerVersionMajor = value; }
        }

        /// <summary>
        /// Gets or sets whether OLR (online restore) was enabled for this backup.
        /// </summary>
        public bool OlrEnabled
        {
            get { return olrEnabled; }
            set { olrEnabled = value; }
        }

        /// <summary>
        /// Gets or sets the write block size for this backup.
        /// </summary>
        public int WriteBlockSize
        {
            get { return writeBlockSize; }
            set { writeBlockSize = value; }
        }

        /// <remarks>
        /// For OLR (online restore), this member specifies the location of the metadata block.
        /// </remarks>
        public long OlrMetadataOffset
        {
            get { return olrMetadataOffset; }
            set { olrMetadataOffset = value; }
        }

        /// <remarks>
        /// timezone differential
        /// signed number of 15 minute intervals between GMT &amp; Local time that was in
        /// effect when the source database was last backed up.
        /// </remarks>
        /// <seealso cref="Melretro.SQLsafe.Shared.Service.TimeHelper.GetUtcOffsetMinutes()"/>
        public SByte UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        public List<ISQL_INFO> ExtendedInfo
        {
            get { return extendedInfo; }
            internal set { extendedInfo = value; }
        }

        /// <summary>
        /// Gets or sets the stripe set unique identifier for this backup.
        /// </summary>
        public Guid StripeSet
        {
            get { return stripeSet; }
            set { stripeSet = value; }
        }

        public Int32 ProcessorArchitecture
        {
            get
            {
                if (!this.processorArchitecture.HasValue)
                {
                    // Unlike BackupSizeKB, there is no null check here, so extendedInfo must be
                    // set; the constructor and OnDeserialized both ensure it is.
                    foreach (ISQL_INFO sqlInfo in extendedInfo)
                    {
                        SQL_CONFIG_INFO configInfo = sqlInfo as SQL_CONFIG_INFO;
                        if (configInfo != null)
                        {
                            this.processorArchitecture = (Int32)configInfo.Processor;
                            return this.processorArchitecture.Value;
                        }
                    }
                    // -1 is cached so that the search runs once when no config info exists.
                    this.processorArchitecture = -1;
                }
                return this.processorArchitecture.Value;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a new <see cref="BackupSetHeader"/>.
        /// </summary>
        public BackupSetHeader()
        {
            this.databaseFiles = new ArrayList();
            this.stripedBackupFiles = new ArrayList();
            this.extendedInfo = new List<ISQL_INFO>();
            // Defaults to the local machine's current offset in quarter hours, for example -300
            // minutes / 15 = -20. Readers replace this with the value stored in the archive.
            this.utcOffset = (SByte)(TimeHelper.GetUtcOffsetMinutes() / 15f);
        }

        #endregion

        #region Public Methods

        public bool MapsExist
        {
            get
            {
                // The type is matched by its numeric tag before casting, so the cast only applies
                // to entries carrying the metadata tag, and a zero Location means no map was
                // written.
                return extendedInfo.Exists(i => i.Header.Type == 1229801043u && ((SQLSAFE_METADATA_INFO)i).Location != 0);
            }
        }

        /// <summary>
        /// Gets a string representing the version of SQLsafe that created this backup.
        /// </summary>
        public string EngineVersionString
        {
            get
            {
                // Matches the attribute record tag and the name "Engine" ignoring case; the first
                // match wins.
                SQLSAFE_ATTRIBUTE_INFO sqlsafeInfo = extendedInfo.Find(i => i.Header.Type == 1229017939u
                    && ((SQLSAFE_ATTRIBUTE_INFO)i).Name.Equals("Engine", StringComparison.OrdinalIgnoreCase)) as SQLSAFE_ATTRIBUTE_INFO;

                // Returns an empty string, never null, both when there is no attribute and when
                // its value is null.
                return sqlsafeInfo != null ? sqlsafeInfo.Value ?? string.Empty : string.Empty;
            }
        }

        /// <summary>
        /// Determines if <paramref name="file"/> is new since the creation of this backup set
        /// </summary>
        /// <param name="file">Database file to check against</param>
        /// <returns><c>true</c> if <paramref name="file"/> is new, <c>false</c> otherwise</returns>
        public bool IsNewDatabaseFile(DatabaseFile file)
        {
            if (file != null)
            {
                string logicalName = file.LogicalFilename;
                if (!string.IsNullOrEmpty(logicalName))
                {
                    // look for file info about this database file to see if it's new
                    SQL_FILE_INFO fileInfo = (SQL_FILE_INFO)extendedInfo.Find(delegate(ISQL_INFO i)
                           {
                               return i is SQL_FILE_INFO &&
                                   logicalName.Equals(((SQL_FILE_INFO)i).LogicalName, StringComparison.CurrentCultureIgnoreCase);
                           });

                    // get the cinfo so we can see if the createLsn is greater than the 1st lsn in this backup
                    SQL_CONFIG_INFO cinfo = (SQL_CONFIG_INFO)extendedInfo.Find(delegate(ISQL_INFO i)
                                                                                   {
                                                                                       return i is SQL_CONFIG_INFO;
                                                                                   });

                    // Without matching file info or config info, the file is not reported as new.
                    if (fileInfo != null && cinfo != null)
                    {
                        // A file created at or after the first LSN of this backup did not exist
                        // when the backup began.
                        return (fileInfo.CreateLsn >= cinfo.FirstLsn);
                    }
                }
            }

            return false;
        }

        internal static IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> archiveFiles, bool strict)
        {
            return GetBackupSetMetadata(archiveFiles, strict, null, null);
        }

        internal static IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> archiveFiles, bool strict,
            string windowsUsername, string windowsPassword)
        {
            List<BackupSetHeaderWithArchive> results = new List<BackupSetHeaderWithArchive>();
            // One entry per directory, so network credentials are set up once per share rather
            // than once per file.
            Dictionary<string, int> dict = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            BinaryFormatter bf = new BinaryFormatter();
            FileStream[] backupArchives = new FileStream[archiveFiles.Count];
            try
            {
                for (int i = 0; i < archiveFiles.Count; i++)
                {
                    string filePath = archiveFiles[i];
                    string directoryPath = Path.GetDirectoryName(filePath);
                    if (Path.IsPathRooted(filePath))
                    {
                        // A path starting with three or more backslashes gives a null directory
                        // name; it is rewritten to a standard two-backslash UNC path only for the
                        // directory lookup, while the file is still opened with the path as given.
                        if (directoryPath == null && !string.IsNullOrEmpty(filePath) && filePath.StartsWith("\\\\\\"))
                        {
                            filePath = "\\\\" + filePath.TrimStart('\\');
                            directoryPath = Path.GetDirectoryName(filePath);
                        }
                        if (!string.IsNullOrEmpty(directoryPath) && !dict.ContainsKey(directoryPath))
                        {
                            dict.Add(directoryPath, 0);
                            // Must happen before the FileStream is opened below, because reaching
                            // a network share may need these credentials.
                            AuthenticationHelper.InitWNet(archiveFiles[i], windowsUsername, windowsPassword);
                        }
                    }
                    // FileShare.ReadWrite lets the archive be read while another process still has
                    // it open for writing.
                    backupArchives[i] = new FileStream(archiveFiles[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }

                BackupArchiveHeader[] headers = new BackupArchiveHeader[backupArchives.Length];

                for (int i = 0; i < backupArchives.Length; i++)
                {
                    backupArchives[i].Seek(0, SeekOrigin.Begin);

                    try
                    {
                        headers[i] = BackupArchiveScribe.ReadArchiveHeader(backupArchives[i], null, 0x1000);
                    }
                    catch (Exception ex)
                    {
                        throw new SQLsafeException(
                            "The header for the backup archive cannot be read.  The file may not be a valid SQLsafe backup archive.", ex);
                    }

                    // A header with no set positions cannot be walked, so it is treated like an
                    // unreadable file.
                    if (headers[i] == null || headers[i].BackupSetPositions == null)
                    {
                        throw new SQLsafeException(
                            "The header for the backup archive cannot be read.  The file may not be a valid SQLsafe backup archive.");
                    }
                }

                // In strict mode the first file decides how the whole selection must look: all
                // single-file archives, one stripe master with its children, or a child plus
                // exactly one master.
                if (strict)
                {
                    bool aIsIndependantStripeBackups = false;
                    // Stays 0 when the first file is itself the stripe master.
                    int indexToMasterArchive = 0;
                    // Determine what the value of Archive[0] is
                    if (headers[0].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.SingleFileOldFormat)
                    {
                        // If Archive[0] is a D then check the remaining are also all D
                        for (int i = 1; i < headers.Length; i++)
                        {
                            if (headers[i].BackupArchiveTypeUsed != BackupArchiveHeader.BackupArchiveType.SingleFileOldFormat)
                                throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                        }
                        aIsIndependantStripeBackups = true;
                    }
                    else if (headers[0].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                    {
                        // If Archive[0] is a SM then check the remaining are not also a SM
                        for (int i = 1; i < headers.Length; i++)
                        {
                            if (headers[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                                throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                        }
                    }
                    else if (headers[0].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeChild)
                    {
                        // If Archive[0] is a SC then check that there is only 1 SM
                        int numberMasterArchives = 0;
                        // The loop starts at 1 because file 0 is already known to be a child, not
                        // a master.
                        for (int i = 1; i < headers.Length; i++)
                        {
                            if (headers[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                            {
                                indexToMasterArchive = i;
                                numberMasterArchives++;
                            }
                        }
                        if (numberMasterArchives != 1)
                            throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                    }

                    if (aIsIndependantStripeBackups)
                    {
                        for (int i = 0; i < backupArchives.Length; i++)
                        {
                            // Each independent archive contributes its own sets.
                            results.AddRange(GetBackupSetHeadersFromMaster(bf, backupArchives[i], headers[i]));
                        }
                    }
                    else
                    {
                        // In a striped set only the master is read for set headers; the children
                        // are checked for type but not read here.
                        results.AddRange(GetBackupSetHeadersFromMaster(bf, backupArchives[indexToMasterArchive], headers[indexToMasterArchive]));
                    }
                }
                else // Single Stripe or just loading headers for original select screen
                {
                    for (int i = 0; i < headers.Length; i++)
                    {
                        if (headers[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.SingleFileOldFormat ||
                            headers[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                        {
                            results.AddRange(GetBackupSetHeadersFromMaster(bf, backupArchives[i], headers[i]));
                        }
                        else // a stripe child this should not happen when not strict
                        {
                            // Children are read separately and, for older archive versions,
                            // produce empty headers.
                            results.AddRange(GetBackupSetHeadersFromChild(bf, backupArchives[i], headers[i]));
                        }
                    }
                }
            }
            finally
            {
                // The helper methods already close the streams they read; closing again here also
                // releases files opened before a failure.
                for (int i = 0; i < backupArchives.Length; i++)
                {
                    if (backupArchives[i] != null)
                        backupArchives[i].Close();
                }
            }

            // The list is wrapped as read-only so callers cannot change it.
            return results.AsReadOnly();
        }

        internal static BackupSetHeader GetBackupSetMetadataFromTape(OperationConfig operationConfig,
            out BackupArchiveHeader archiveHeader)
        {
            string backupSetDescription = null;
            if (operationConfig is BackupOperationConfig)
                backupSetDescription = ((BackupOperationConfig)operationConfig).BackupSetDescription;

            using (TapeStream tape = new TapeStream(operationConfig.StorageProvider, operationConfig.StorageConfigOptions,
                                                    FileAccess.Read, backupSetDescription))
            {
                int max = SNIFF_MAX;
                bool streamPositionNeedsFixing = false;

                // Each attempt reads a larger prefix of the tape, starting at 33,792 bytes and
                // stepping by 512, until a header is found or SNIFF_MAX is passed.
                for (int attempt = 66 * SNIFF_BLOCK; attempt <= max; attempt += SNIFF_BLOCK)
                {
                    Logger.DebugFormat("Attempting to read backup archive metadata from first {0:#,0} bytes.", attempt);

                    try
                    {
                        // Reopens at offset 0 for every attempt, because the tape can only be read
                        // forward.
                        tape.Reopen(0, attempt);

                        using (MemoryStream mstream = new MemoryStream())
                        {
                            if (ArgumentHelper.CopyStream(tape, mstream, attempt))
                            {
                                archiveHeader = BackupArchiveScribe.ReadArchiveHeader(mstream, null, 0);

                                BackupSetHeader header = BackupArchiveScribe.ReadBackupSetHeader(archiveHeader.AssemblyVersion,
                                    mstream, null, 0, archiveHeader.StripeSet, streamPositionNeedsFixing);

                                if (header != null)
                                {
                                    // Complete when the header is in archive version 4 or earlier,
                                    // or when a re-read has reached the data start position.
                                    // Otherwise the header was only partly contained in the bytes
                                    // read.
                                    if ((streamPositionNeedsFixing && header.DataStartPosition <= tape.Position) ||
                                        archiveHeader.AssemblyVersion.Major < 5)
                                    {
                                        foreach (SQLSAFE_ATTRIBUTE_INFO info in tape.GetExtendedAttributes())
                                        {
                                            header.ExtendedInfo.Add(info);
                                        }

                                        Logger.DebugFormat("Successfully read complete backup set header from first {0:#,0} bytes.", attempt);
                                        return header;
                                    }

                                    Logger.DebugFormat("Successfully read partial backup set header from first {0:#,0} bytes.  Re-reading first {1:#,0} bytes to read all header information.",
                                        attempt, header.DataStartPosition);

                                    if (streamPositionNeedsFixing)
                                        break;

                                    streamPositionNeedsFixing = true;
                                    // Jumps straight to the data start position, capped at
                                    // SNIFF_MAX, so everything before the data is read in one
                                    // pass; the loop's increment brings attempt back up to max.
                                    max = Math.Min((int)header.DataStartPosition, SNIFF_MAX);
                                    attempt = max - SNIFF_BLOCK;
                                    continue;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is EndOfStreamException || ex is SerializationException)
                        {
                            Logger.DebugFormat("Could not read backup archive metadata from first {0:#,0} bytes.", attempt);

                            // A short or partial read is expected when the prefix is too small, so
                            // the loop moves on to a larger prefix.
                            if (attempt <= max)
                                continue;
                            
                            SQLsafeException.Throw(ex, "The backup archive header cannot be read.  This backup archive is corrupted.");
                        }

                        if (!(ex is EndOfStreamException || ex is SerializationException))
                            Logger.DebugFormat("An error was encountered while attempting to read the backup archive header.  Troubleshooting information follows:\n{0}", ex);

                        SQLsafeException.Throw("The backup archive header cannot be read.  {0}", ex.Message);
                    }
                }
            }

            // Reached when every prefix up to max has been tried without producing a header.
            throw new SQLsafeException("Too many attempts: The backup set header cannot be read.");
        }

        internal static Version GetBackupArchiveVersion(string archiveFilename)
        {
            using (FileStream backupArchive = new FileStream(archiveFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                backupArchive.Seek(0, SeekOrigin.Begin);
                BackupArchiveHeader header;
                try
                {
                    header = BackupArchiveScribe.ReadArchiveHeader(backupArchive, null, 0x1000);
                }
                catch (Exception ex)
                {
                    throw new SQLsafeException(
                        "The header for the backup archive cannot be read.  The file may not be a valid SQLsafe backup archive.", ex);
                }

                if (header == null || header.BackupSetPositions == null)
                {
                    throw new SQLsafeException(
                        "The header for the backup archive cannot be read.  The file may not be a valid SQLsafe backup archive.");
                }

                // Archives without an assembly version are from releases this code does not read.
                if (header.AssemblyVersion == null)
                {
                    throw new SQLsafeException(
                        "This version of SQLsafe does not support backup archive files created with SQLsafe 1.5 or earlier.");
                }

                return header.AssemblyVersion;
            }
        }

        #endregion

        #region Private Methods

        private static IList<BackupSetHeaderWithArchive> GetBackupSetHeadersFromMaster(BinaryFormatter bf,
                                                                                       FileStream backupArchive,
                                                                                       BackupArchiveHeader header)
        {
            List<BackupSetHeaderWithArchive> archiveResults = new List<BackupSetHeaderWithArchive>(header.BackupSetPositions.Count);

            foreach (object position in header.BackupSetPositions)
            {
                // Positions are held as objects, so each is parsed from its text form into a byte
                // offset.
                long backupSetStartPosition = Int64.Parse(position.ToString());
                backupArchive.Seek(backupSetStartPosition, SeekOrigin.Begin);
                // A position at the end of the file holds no set header and is skipped.
                if (backupArchive.Position != backupArchive.Length)
                {
                    BackupSetHeader backupSetHeader;
                    try
                    {
                        backupSetHeader = BackupArchiveScribe.ReadBackupSetHeader(header.AssemblyVersion, backupArchive, null, 0x1000, header.StripeSet);
                    }
                    catch (Exception ex)
                    {
                        throw new SQLsafeException("The backup set header cannot be read.", ex);
                    }

                    archiveResults.Add(new BackupSetHeaderWithArchive(backupArchive.Name, backupSetHeader, header));
                }
            }

            // Closes the caller's stream; the caller's finally block closes it again.
            backupArchive.Close();
            return archiveResults.AsReadOnly();
        }

        private static IList<BackupSetHeaderWithArchive> GetBackupSetHeadersFromChild(BinaryFormatter bf,
                                                                                       FileStream backupArchive,
                                                                                       BackupArchiveHeader header)
        {
            List<BackupSetHeaderWithArchive> archiveResults = new List<BackupSetHeaderWithArchive>(header.BackupSetPositions.Count);

            foreach (object position in header.BackupSetPositions)
            {
                long backupSetStartPosition = Int64.Parse(position.ToString());
                backupArchive.Seek(backupSetStartPosition, SeekOrigin.Begin);
                if (backupArchive.Position != backupArchive.Length)
                {
                    BackupSetHeader backupSetHeader = new BackupSetHeader();
                    try
                    {
                        // Only archives newer than Atlas carry a readable set header in a child;
                        // older children produce a default header.
                        if (header.AssemblyVersion > SQLsafeVersion.Atlas)
                        {
                            backupSetHeader = BackupArchiveScribe.ReadBackupSetHeader(header.AssemblyVersion, backupArchive, null, 0x1000, header.StripeSet);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new SQLsafeException("The backup set header cannot be read.", ex);
                    }

                    archiveResults.Add(new BackupSetHeaderWithArchive(backupArchive.Name, backupSetHeader, header));
                }
            }

            backupArchive.Close();
            return archiveResults.AsReadOnly();
        }

        /// <summary>
        /// Called by .NET deserialization
        /// </summary>
        /// <param name="context"><see cref="StreamingContext"/> containing the serialized <see cref="BackupSetHeader"/></param>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (extendedInfo == null)
            {
                extendedInfo = new List<ISQL_INFO>();
                // Data serialized without extendedInfo also predates utcOffset, so the offset is
                // worked out from the time zone at the stored start time rather than left at 0.
                utcOffset = (SByte)(TimeHelper.GetCurrentTimeZone().GetUtcOffset(startTime).TotalMinutes / 15d);
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is BackupSetHeader))
                return false;

            // Equality depends only on the backup set GUID, so two headers with the same GUID are
            // equal whatever their other fields.
            return GetHashCode() == obj.GetHashCode();
        }

        public override int GetHashCode()
        {
            return backupSetGuid.GetHashCode();
        }

        #endregion
    }
}
