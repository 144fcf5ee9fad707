/*
 * Holds the detail shown for one ServerStatusItem: result text, backup set name and description,
 * archive file list, storage options and sizes in kilobytes, plus display strings and a derived
 * compression ratio. Callers set most values. RefreshDetails fills the file list, the storage
 * options, an empty name or description, and the result text from the repository. It looks these
 * up by the parent's ActionId and decides what to load from the parent's StatusCode. Setting
 * UncompressedKb or CompressedKb recomputes CompressionRatio. The copy constructor attaches a copy
 * of another item to a new parent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class ServerStatusDetailItem
    {
        /// <summary>
        /// Owning status item. RefreshDetails reads its ActionId and StatusCode, so it must be set
        /// before a refresh.
        /// </summary>
        private ServerStatusItem _parent;

        private string _resultText;
        private string _name;
        private string _description;
        /// <summary>
        /// Archive file paths. Starts as an empty array and is replaced only by RefreshDetails,
        /// which treats empty as not yet loaded.
        /// </summary>
        private string[] _files;
        /// <summary>
        /// Key to value pairs parsed from text in the form key=value|key=value. For ClassicServer
        /// devices, an empty dictionary means not yet loaded.
        /// </summary>
        private Dictionary<string, string> _storageOptions;
        private StorageDevice _storageDevice;
        private decimal _databaseSize;
        private decimal _backupSize;
        /// <summary>
        /// Kept in step with _compressionRatio by the UncompressedKb and CompressedKb setters.
        /// </summary>
        private decimal _uncompressedKb;
        private decimal _compressedKb;
        /// <summary>
        /// Percent of size saved, derived in UpdateCompressionRatio; zero while the uncompressed
        /// size is zero.
        /// </summary>
        private decimal _compressionRatio;

        /// <summary>
        /// Starts with empty strings, no files and no options, so the refresh checks and the
        /// display strings work before any data is set; _name stays null.
        /// </summary>
        public ServerStatusDetailItem(ServerStatusItem parent)
        {
            _parent = parent;
            _resultText = string.Empty;
            _description = string.Empty;
            _files = new string[0];
            _storageOptions = new Dictionary<string, string>();
            _compressionRatio = 0.0M;
        }

        /// <summary>
        /// Copies another item's values under a new parent. The file array and the options
        /// dictionary are copied, so later changes to either item leave the other alone. The ratio
        /// is carried over as is rather than recomputed.
        /// </summary>
        public ServerStatusDetailItem(ServerStatusItem parent, ServerStatusDetailItem value)
        {
            _parent = parent;
            _resultText = value._resultText;
            _description = value._description;
            _files = (string[])value._files.Clone();
            _storageOptions = new Dictionary<string, string>(value._storageOptions);
            _storageDevice = value._storageDevice;
            _databaseSize = value._databaseSize;
            _backupSize = value._backupSize;
            _uncompressedKb = value._uncompressedKb;
            _compressedKb = value._compressedKb;
            _compressionRatio = value._compressionRatio;
        }

        public ServerStatusItem Parent { get { return _parent; } }

        public string ResultText { get { return _resultText; } set { _resultText = value; } }

        public string Name { get { return _name; } set { _name = value; } }

        public string Description { get { return _description; } set { _description = value; } }

        /// <summary>
        /// Returns the stored array itself. After RefreshDetails swaps in a new array, callers see
        /// it only by reading the property again.
        /// </summary>
        public string[] Files { get { return _files; } }

        public Dictionary<string, string> StorageOptions { get { return _storageOptions; } set { _storageOptions = value; } }

        public StorageDevice StorageDevice { get { return _storageDevice; } set { _storageDevice = value; } }

        public decimal DatabaseSizeKb { get { return _databaseSize; } set { _databaseSize = value; } }

        public decimal BackupSizeKb { get { return _backupSize; } set { _backupSize = value; } }

        public decimal UncompressedKb
        {
            get { return _uncompressedKb; }
            set
            {
                _uncompressedKb = value;
                // Recomputed on every set, so setting the two sizes in either order ends with the
                // ratio of the final pair.
                UpdateCompressionRatio();
            }
        }

        public decimal CompressedKb
        {
            get { return _compressedKb; }
            set
            {
                _compressedKb = value;
                UpdateCompressionRatio();
            }
        }

        /// <summary>
        /// Read-only; it changes only through the two size setters.
        /// </summary>
        public decimal CompressionRatio { get { return _compressionRatio; } }

        public string DatabaseSizeString
        {
            get
            {
                // The kilobyte value is wrapped as kibibytes and its mebibyte value is formatted
                // with one decimal and no unit suffix. The next three size strings are built the
                // same way.
                ByteSize size = new ByteSize(_databaseSize, ByteSizeUnit.Kibibyte);
                return size.ToMebibyte().ToString("#,##0.0", ByteSizeStringSuffix.None, true);
            }
        }

        public string BackupSizeString
        {
            get
            {
                ByteSize size = new ByteSize(_backupSize, ByteSizeUnit.Kibibyte);
                return size.ToMebibyte().ToString("#,##0.0", ByteSizeStringSuffix.None, true);
            }
        }

        public string UncompressedSizeString
        {
            get
            {
                ByteSize size = new ByteSize(_uncompressedKb, ByteSizeUnit.Kibibyte);
                return size.ToMebibyte().ToString("#,##0.0", ByteSizeStringSuffix.None, true);
            }
        }

        public string CompressedSizeString
        {
            get
            {
                ByteSize size = new ByteSize(_compressedKb, ByteSizeUnit.Kibibyte);
                return size.ToMebibyte().ToString("#,##0.0", ByteSizeStringSuffix.None, true);
            }
        }

        public string CompressionRatioString
        {
            get
            {
                // A zero or negative ratio, from no uncompressed size or from output larger than
                // input, shows as empty text.
                if (_compressionRatio > 0)
                {
                    // For example, a ratio of 75 becomes "75.00 % ", including the trailing space.
                    return _compressionRatio.ToString("###.00") + " % ";
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Loads missing details from the repository in two parts. First, while the parent has not
        /// succeeded and no files are held, it loads archive files and, for ClassicServer, backup
        /// set info. Then, once the parent is no longer pending and no result text is held, it
        /// loads the result text. Values already present are not fetched again. Every failure is
        /// caught and logged at debug level, so the caller never sees an exception and the item
        /// keeps whatever was loaded before the failure.
        /// </summary>
        public void RefreshDetails(IRepositoryConnectionProvider repository)
        {
            try
            {
                // Only operations whose status is not success get their archive list loaded here.
                if (_parent.StatusCode != OperationStatusCode.success)
                {
                    // Once files are found, this whole block is skipped on later calls, including
                    // the backup set query nested in it.
                    if (_files == null || _files.Length == 0)
                    {
                        using (SqlConnection connection = repository.OpenConnection())
                        {
                            using (DataTable dt = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetOperationArchives",
                                SqlServerHelper.NewParameter("@action_id", SqlDbType.Int, _parent.ActionId)))
                            {
                                if (dt == null || dt.Rows.Count == 0)
                                {
                                    Logger.Debug("ServerStatusDetailItem: No archive files found for action " + _parent.ActionId);
                                }
                                else
                                {
                                    // One path per row, taken from the first column. The array is
                                    // filled first and then swapped in, so _files never holds a
                                    // partial list.
                                    string[] newFiles = new string[dt.Rows.Count];
                                    for (int i = 0; i < dt.Rows.Count; i++)
                                    {
                                        newFiles[i] = dt.Rows[i][0].ToString();
                                    }
                                    _files = newFiles;
                                }
                            }

                            // Backup set info is read only for ClassicServer devices whose options
                            // are still empty, and it reuses the connection already open.
                            if (_storageDevice == StorageDevice.ClassicServer && _storageOptions.Count == 0)
                            {
                                using (DataTable dt = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetOperationBackupsetInfo",
                                    SqlServerHelper.NewParameter("@action_id", SqlDbType.Int, _parent.ActionId)))
                                {
                                    if (dt == null || dt.Rows.Count == 0)
                                    {
                                        Logger.Debug("ServerStatusDetailItem: No backup set info found for action " + _parent.ActionId);
                                    }
                                    else
                                    {
                                        // Only the first row is used.
                                        DataRow r = dt.Rows[0];

                                        // for storage options, reconstruct the dictionary
                                        string backupsetName = (string)r["backup_set_name"];
                                        string backupsetDescription = (string)r["backup_set_description"];
                                        // Values already set by a caller are kept; the repository
                                        // only fills empty ones.
                                        if (string.IsNullOrEmpty(_name))
                                        {
                                            _name = backupsetName;
                                        }
                                        if (string.IsNullOrEmpty(_description))
                                        {
                                            _description = backupsetDescription;
                                        }
                                        // A DBNull in this column or in the name or description
                                        // column fails the string cast. The catch below then ends
                                        // the refresh, and the result text step is skipped.
                                        string compressionOptions = (string)r["storage_options"];
                                        if (!string.IsNullOrEmpty(compressionOptions))
                                        {
                                            // Splits on '|' and then on '='. For example,
                                            // "a=1|b=2|c" adds a→1 and b→2 and skips "c". A piece
                                            // with two '=' splits into three parts and is skipped
                                            // as well.
                                            foreach (string s in compressionOptions.Split(ModelConstants.StorageOptionsDelimiter))
                                            {
                                                string[] pair = s.Split(ModelConstants.StorageOptionsPairsDelimiter);
                                                if (pair.Length == 2)
                                                {
                                                    // Add throws on a repeated key. The catch below then
                                                    // ends the refresh, keeping the pairs added so far
                                                    // and not fetching the result text.
                                                    _storageOptions.Add(pair[0], pair[1]);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs whether or not the block above ran, but only if that block raised no
                // exception. It is skipped while the parent's status counts as pending or while
                // result text is already held.
                if (!OperationStatus.IsPendingStatus(_parent.StatusCode) && string.IsNullOrEmpty(_resultText))
                {
                    using (SqlConnection connection = repository.OpenConnection())
                    {
                        // The scalar is kept only if it is a string. A null or a value of any
                        // other type becomes an empty string, so a later call queries again.
                        _resultText = SqlServerHelper.ExecuteScalarStoredProc(connection, "mc_GetOperationResult",
                            SqlServerHelper.NewParameter("@action_id", SqlDbType.Int, _parent.ActionId)) as string;
                        if (_resultText == null)
                        {
                            _resultText = string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The same message is logged whichever query or parsing step failed.
                Logger.DebugFormat("Management Console failed to retrieve backup archive list for the selected operation.  Reason: {0}", ex.Message);
            }
        }

        private void UpdateCompressionRatio()
        {
            // For example, 1000 KB compressed to 250 KB gives (1 - 250/1000) * 100 = 75. A zero
            // uncompressed size gives 0 instead of dividing by zero.
            _compressionRatio = _uncompressedKb == 0.0M ? 0.0M :
                (1.0M - _compressedKb / _uncompressedKb) * 100.0M;
        }
    }
}
