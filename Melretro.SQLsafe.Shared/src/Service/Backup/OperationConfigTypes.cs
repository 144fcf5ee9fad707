using System;

using Melretro.SQLsafe.Shared.Service.Backup.OLR;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// A set of values indictating the consequences an I/O retry policy that is applied when a torn page has occurred (SQL Server 2005+)
    /// </summary>
    [Serializable]
    public sealed class IoErrorRetrySettings : IEquatable<IoErrorRetrySettings>
    {
        /// <summary>
        /// All zeros means no retries; Default shares this same instance.
        /// </summary>
        public static IoErrorRetrySettings Disabled = new IoErrorRetrySettings(0, 0, 0);
        public static IoErrorRetrySettings Default = Disabled;
        public static IoErrorRetrySettings DefaultOn = new IoErrorRetrySettings(10, 300, 3600);

        private readonly uint _retryInterval;
        private readonly uint _retrySeconds;
        private readonly uint _totalRetrySeconds;

        /// <summary>
        /// The ranges checked here match the field widths used by ToInt64: 16 bits for the interval
        /// and 24 bits for each seconds value.
        /// </summary>
        public IoErrorRetrySettings(int retryInterval, int retrySeconds, int totalRetrySeconds)
            : this((uint)retryInterval, (uint)retrySeconds, (uint)totalRetrySeconds)
        {
            ArgumentHelper.AssertNotOutOfRange(retryInterval, 0, 65536, "retryInterval");
            ArgumentHelper.AssertNotOutOfRange(retrySeconds, 0, 16777216, "retrySeconds");
            ArgumentHelper.AssertNotOutOfRange(totalRetrySeconds, 0, 16777216, "totalRetrySeconds");
        }

        public IoErrorRetrySettings(uint retryInterval, uint retrySeconds, uint totalRetrySeconds)
        {
            _retryInterval = retryInterval;
            _retrySeconds = retrySeconds;
            _totalRetrySeconds = totalRetrySeconds;
        }

        /// <summary>
        /// Gets the retry interval in seconds between attempts (default is 10)
        /// </summary>
        public uint RetryInterval
        {
            get { return _retryInterval; }
        }

        /// <summary>
        /// Gets the inpidual retry period in seconds (default is 300 e.g. 5 minutes)
        /// </summary>
        public uint RetrySeconds
        {
            get { return _retrySeconds; }
        }

        /// <summary>
        /// Get the total retry time in seconds (default is 3600 e.g. 1 hour)
        /// </summary>
        public uint TotalRetrySeconds
        {
            get { return _totalRetrySeconds; }
        }

        /// <summary>
        /// Gets a boolean indicating if the settings are disabled
        /// </summary>
        public bool IsDisabled
        {
            // Disabled only when all three values are zero; ToString calls a policy "disabled"
            // more broadly, when either seconds value is zero.
            get { return Equals(Disabled); }
        }

        /// <summary>
        /// Overriden. Indicates whether this instance and a specified object are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            IoErrorRetrySettings other = obj as IoErrorRetrySettings;
            if (other == null)
                return false;
            return Equals(other);
        }

        /// <summary>
        /// Provides a hashcode the current ioerror retry
        /// Required when overriding Equals.  Uses ArgumentHelper.GetHashCode to build the has code.
        /// </summary>
        public override int GetHashCode()
        {
            return ArgumentHelper.GetHashCode(_retryInterval, _retrySeconds, _totalRetrySeconds);
        }

        public override string ToString()
        {
            string description;
            if (_totalRetrySeconds == 0 || _retrySeconds == 0)
                description = "disabled";
            else
                description =
                    string.Format("On each error retry every {1} seconds for up to {0} seconds.  Total retry time allowed is {2} minutes.",
                    _retrySeconds, _retryInterval, _totalRetrySeconds/60);
                                                                                                          
            return description;
        }

        #region IEquatable<IoErrorRetrySettings> Members

        public bool Equals(IoErrorRetrySettings other)
        {
            return other != null &&
                other._retryInterval == _retryInterval && other._retrySeconds == _retrySeconds &&
                other._totalRetrySeconds == _totalRetrySeconds;
        }

        #endregion

        public long ToInt64()
        {
            // Packed layout: interval in bits 48 and up, per-error seconds in bits 24 to 47, total
            // in bits 0 to 23. For example DefaultOn (10, 300, 3600) packs to
            // (10<<48)|(300<<24)|3600.
            long interval = (((long)_retryInterval) << 48);
            long seconds = (((long)_retrySeconds) << 24);
            long value = interval | seconds | _totalRetrySeconds;
            return value;
        }

        public static IoErrorRetrySettings FromInt64(long value)
        {
            // The arithmetic shift reads the top bits; values packed from in-range settings have
            // bit 63 clear, so no sign bits appear.
            uint interval = (uint)(value >> 48);
            uint seconds = (uint)((value >> 24) & 0x00FFFFFFL);
            // Masking to 24 bits mirrors the packing; a value wider than 24 bits would not survive
            // a round trip.
            uint total = (uint)(value & 0x00FFFFFFL);

            return new IoErrorRetrySettings(interval, seconds, total);
        }
    }

    /// <summary>
    /// Configuration options for verifying a backup set.
    /// </summary>
    [Serializable]
    public sealed class VerifyOperationConfig : RestoreOperationConfig
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of VerifyOperationConfig.
        /// </summary>
        public VerifyOperationConfig()
            : base(OperationType.Verify, (OperationConfig)null, 1)
        {
        }

        /// <summary>
        /// Initializes a new instance of VerifyOperationConfig.
        /// </summary>
        /// <param name="operationConfig">The operation config.</param>
        public VerifyOperationConfig(OperationConfig operationConfig, int backupSetIndex)
            : base(OperationType.Verify, operationConfig, backupSetIndex)
        {
        }
        #endregion
    }
    /// <summary>
    /// Configuration options for object restores from backup files.
    /// </summary>
    /// <remarks>
	/// Obsolete because SQL objects restore functionality was removed.
	/// </remarks>
    [Serializable]
	[Obsolete("This class is no longer supported.", false)]
    public sealed class ObjectRestoreOperationConfig : CommonRestoreOperationConfig
    {
        #region Backup specific variables
        private TableMetadataLite tableMetadata;
        private string targetTableName;
        private String blobTempPath;
        #endregion

        #region Constructors

        /// <summary>
        /// The private constructor stops new instances of this obsolete config from being created
        /// outside the class.
        /// </summary>
        private ObjectRestoreOperationConfig()
            : base(OperationType.ObjectRestore, null, 1)
        {
        }
        #endregion

        #region Methods
        public override string GetScript()
        {
            throw new NotSupportedException();
        }
        #endregion
    }

    /// <summary>
    /// Represents the settings for a single SurrogateEngine operation
    /// </summary>
    [Serializable]
    public sealed class SurrogateEngineConfig
    {
        private Guid _opGuid;
        private string _inst;
        private int _utcOffset;
        private bool _caseSens;
        private int _blockSize;
        private int _maxTransferSize;

        private SqlServerVersionMajor _sqlServerVersionMajor;

        public SurrogateEngineConfig()
        {
        }

        public SurrogateEngineConfig(Guid operationGuid, string instanceNameCanonical, int utcOffset, bool isInstanceCaseSensitive)
        {
            ArgumentHelper.AssertNotNull(instanceNameCanonical, "instanceNameCanonical");
            this._opGuid = operationGuid;
            this._inst = instanceNameCanonical;
            this._utcOffset = utcOffset;
            this._caseSens = isInstanceCaseSensitive;
        }

        #region Properties

        public Guid OperationGuid
        {
            get { return _opGuid; }
            set { _opGuid = value; }
        }

        public string InstanceNameCanonical
        {
            get { return _inst; }
            set { _inst = value; }
        }

        public int UtcOffset
        {
            get { return _utcOffset; }
            set { _utcOffset = value; }
        }

        public bool IsInstanceCaseSensitive
        {
            get { return _caseSens; }
            set { _caseSens = value; }
        }

        public int VdiTransferBlockSize
        {
            get { return _blockSize; }
            set { _blockSize = value; }
        }

        public int VdiMaxTransferSize
        {
            get { return _maxTransferSize; }
            set { _maxTransferSize = value; }
        }

        public SqlServerVersionMajor SqlServerVersionMajor
        {
            get { return _sqlServerVersionMajor; }
            set { _sqlServerVersionMajor = value; }
        }
        #endregion
    }
}
