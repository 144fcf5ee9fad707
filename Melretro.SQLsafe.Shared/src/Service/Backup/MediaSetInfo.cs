/*
 * Describes one backup media set: which logical backup set in the file is meant, the primary
 * filename and any further stripe files, the database files with their optional move targets, and
 * the backup type, size and private key. The key field only ever holds the QuickEncrypt form.
 * Every constructor assigns the key through the property, so it is decrypted on each read.
 * GetMoveStrings turns the database file list into MOVE clauses for a restore statement.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Melretro.SQLsafe.Shared.Encryption;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Represents the media set of a single SQLsafe stripe set, containing the names of all the physical filenames
    /// that make up the set as well as some other higher level information
    /// </summary>
    /// 
    [Serializable]
    public sealed class MediaSetInfo : IMediaSetInfo, ICloneable
    {
        private int _backupSetIndex; // which logical backup in the file this corresponds to
        private string _backupFilename; // this should contain the address of the first stripe, if striped.
        private BackupType _backupType;

        /// <summary>
        /// Holds the output of EncryptionHelper.QuickEncrypt, not the plain key; read and write it
        /// only through EncryptionPrivateKey.
        /// </summary>
        private string _encryptionPrivateKey;

        private long _backupSizeKB;

        #region Striped Files

        private readonly List<string> _stripedFiles;

        #endregion

        #region Database Files

        private readonly List<DatabaseFile> _databaseFiles;

        #endregion

        #region Constructors
        public MediaSetInfo()
        {
            // Without other input, the object points at the first backup set in the file and
            // treats it as a full backup.
            this._backupSetIndex = 1;
            this._backupType = BackupType.Full;
            this._stripedFiles = new List<string>();
            this._databaseFiles = new List<DatabaseFile>();
        }

        /// <summary>
        /// Builds new lists from the source's stripe and database file collections, so adding or
        /// removing entries here leaves the source's lists unchanged. The key passes through the
        /// source's getter and this object's setter, so it is decrypted and then encrypted again.
        /// </summary>
        public MediaSetInfo(IMediaSetInfo toCopy)
        {
            this._backupSetIndex = toCopy.BackupSetIndex;
            this._backupFilename = toCopy.BackupFilename;
            this._backupType = toCopy.BackupType;

            this.EncryptionPrivateKey = toCopy.EncryptionPrivateKey;

            this._backupSizeKB = toCopy.BackupSizeKB;

            this._stripedFiles = new List<string>(toCopy.StripedBackupFiles);

            this._databaseFiles = new List<DatabaseFile>(toCopy.DatabaseFiles);
        }
        public MediaSetInfo(string backupFilename)
            : this()
        {
            this._backupFilename = backupFilename;
        }
        /// <summary>
        /// Creates a new instance of MediaSetInfo.
        /// </summary>
        /// <param name="backupSetIndex">Index of the backup set.</param>
        /// <param name="backupFilename">The backup filename.</param>
        /// <param name="stripedBackupFiles">The striped backup files.</param>
        /// <param name="databaseFiles">The database files.</param>
        /// <param name="type">The type.</param>
        /// <param name="encryptionKey">The encryption key.</param>
        /// <param name="backupSizeKB">The backup size in KB.</param>
        public MediaSetInfo(int backupSetIndex, string backupFilename, List<string> stripedBackupFiles, List<DatabaseFile> databaseFiles, BackupType type, string encryptionKey, long backupSizeKB)
            : this()
        {
            // Unlike the copy constructor, this stores the caller's own lists, replacing the empty
            // ones made by this(). Later changes the caller makes to those lists show up here.
            this._backupSetIndex = backupSetIndex;
            this._backupFilename = backupFilename;
            this._stripedFiles = stripedBackupFiles;
            this._databaseFiles = databaseFiles;
            this._backupType = type;

            this.EncryptionPrivateKey = encryptionKey;

            this._backupSizeKB = backupSizeKB;
        }
        #endregion

        #region Properties

        public int BackupSetIndex
        {
            get { return this._backupSetIndex; }
            set { this._backupSetIndex = value; }
        }

        public string BackupFilename
        {
            // A null filename reads as an empty string.
            get { return (this._backupFilename ?? string.Empty); }
            set { this._backupFilename = value; }
        }

        public List<string> StripedBackupFiles
        {
            get { return this._stripedFiles; }
        }

        /// <summary>
        /// Yields the primary filename first, then each stripe in list order, turning null entries
        /// into empty strings. The list is read when the sequence is enumerated, not when the
        /// property is fetched.
        /// </summary>
        public IEnumerable<string> AllBackupFiles
        {
            get
            {
                yield return _backupFilename ?? string.Empty;
                foreach (string id in _stripedFiles)
                {
                    yield return id ?? string.Empty;
                }
            }
        }
        public List<DatabaseFile> DatabaseFiles
        {
            get { return this._databaseFiles; }
        }

        public BackupType BackupType
        {
            get { return this._backupType; }
            set { this._backupType = value; }
        }

        /// <summary>
        /// Returns the private key or Null if the backup stripe isn't encrypted.
        /// </summary>
        public string EncryptionPrivateKey
        {
            get
            {
                return EncryptionHelper.QuickDecrypt(this._encryptionPrivateKey);
            }
            set
            {
                // Encrypts on every write, so the field never holds the plain value.
                this._encryptionPrivateKey = EncryptionHelper.QuickEncrypt(value, true);
            }
        }

        public long BackupSizeKB
        {
            get { return this._backupSizeKB; }
            set { this._backupSizeKB = value; }
        }
        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // Delegates the copy to ArgumentHelper.CloneSerializableObject; the result is typed as
            // object and must be cast.
            return ArgumentHelper.CloneSerializableObject(this);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Returns one string per database file, in the same order. For example, files [A moved to
        /// a new path, B with no move target] give ["MOVE &lt;safe A&gt; TO &lt;safe path&gt;",
        /// ""].
        /// </summary>
        public static List<string> GetMoveStrings(IMediaSetInfo mediaSet)
        {
            List<string> ret = new List<string>();

            for (int j = 0; j < mediaSet.DatabaseFiles.Count; j++)
            {
                StringBuilder moveStatement = new StringBuilder();
                DatabaseFile file = mediaSet.DatabaseFiles[j];
                
                // A file that is null or has no move target adds an empty string instead of being
                // skipped. This keeps entry j matched to DatabaseFiles[j].
                if ((file != null) && (file.MovePhysicalFilename != null) && (file.MovePhysicalFilename.Length != 0))
                {
                    moveStatement.Append("MOVE ");
                    moveStatement.Append(LoginMover.CreateSafeString(file.LogicalFilename));
                    moveStatement.Append(" TO ");
                    moveStatement.Append(LoginMover.CreateSafeString(file.MovePhysicalFilename));
                }
                ret.Add(moveStatement.ToString());
            }
            return ret;
        }

        #endregion
    }
}
