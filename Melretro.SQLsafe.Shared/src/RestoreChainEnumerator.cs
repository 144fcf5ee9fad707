using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Enumerator of LSN's that are valid for restore following a given full backup.
    /// </summary>
    /// <remarks>
    /// <para>The list of archives is expected to be ordered from newest archive to oldest - this
    /// includes the order that the SQLsafe catalog returns its backup histories.  Backup archives
    /// created by SQLsafe should also be organized in this order as well.
    /// </para>
    /// </remarks>
    public sealed class RestoreChainEnumerator<T> : IEnumerable<T>
        where T : ILsnInfo
    {
        readonly IList<T> m_archives;
        readonly bool m_checkFileIfLogTooLate;
        readonly bool m_throwLogException;
        readonly bool m_skipDifferentials;

        #region constructors

        /// <summary>
        /// Creates a new Archives wrapper of the usable archives for a given full backup.
        /// </summary>
        /// <param name="list">The set of all archives in the archiveset (must include full backup archives).</param>
        /// <param name="checkFile">If true, fail as soon as a log archive to be restored is not found as a file on the disk.</param>
        public RestoreChainEnumerator( IList<T> list, bool checkFile )
        {
            m_archives = list;
			m_checkFileIfLogTooLate = checkFile;
			m_throwLogException = false;
        }

        /// <summary>
        /// Creates a new Archives wrapper of the usable archives for a given full backup.
        /// </summary>
		/// <param name="list">The set of all archives in the archiveset (must include full backup archives).</param>
		/// <param name="checkFile">If true, fail if the next log backup isn't found on disk.</param>
		/// <param name="throwLogException">Should a log that comes too early cause an exception</param>
        public RestoreChainEnumerator( IList<T> list, bool checkFile, bool throwLogException )
			:this( list, checkFile )
        {
			m_throwLogException = throwLogException;
        }

        /// <summary>
        /// Creates a new Archives wrapper of the usable archives for a given full backup.
        /// </summary>
		/// <param name="list">The set of all archives in the archiveset (must include full backup archives).</param>
		/// <param name="checkFile">If true, fail if the next log backup isn't found on disk.</param>
		/// <param name="pointInTime">When set, the database is restored to a point in time: differentials are skipped and every log from the full backup on is used.</param>
        public RestoreChainEnumerator( IList<T> list, bool checkFile, DateTime? pointInTime )
			:this( list, checkFile )
        {
			// Only this constructor turns on skipping. Here throwLogException stays at its default
			// of false.
			m_skipDifferentials = pointInTime.HasValue;
        }
        #endregion constructors

        #region IEnumerable implementation

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Retuns an enumerator of all the archives in the chain.
        /// </summary>
        /// <remarks>
        /// <para>This method iterates through the list of archives specified in the constructor for
        /// for full, differential, and transaction log backups and selects ones that can be used
        /// to create a valid restore chain:  <br/>
        /// 1. Full backup most recent to the target time <br/>
        /// 2. Diffs more recent than the selected full OR no diffs <br/>
        /// 3. Set of ALL log backups that directly preceed the selected diff OR if no diff then full <br/>
        /// 4. Set of ALL log backups that directly preceed the end of the log series
        /// </para>
        /// </remarks>
        /// <exception cref="BrokenRestoreChainException">The restore chain is invalid due to a missing log backup or a log too early</exception>
        public IEnumerator<T> GetEnumerator()
        {
            /*
             * Get the oldest full backup that fits the Full/LSN or Diff/LSN reqeusted.
             */
            int fullIndex = -1;
            int differentialIndex = -1;
            // Scans from the last index toward 0 and stops at the first full, so the selected full
            // is the one at the highest index. Only a differential at a higher index than that
            // full can be picked, namely the highest such. Log and other types are ignored here.
            for ( int i = m_archives.Count-1 ; i >= 0; i-- )
            {
                T temp = m_archives[i];
                switch ( temp.BackupType )
                {
                    case BackupType.Full:
                        if ( fullIndex == -1 )
                            fullIndex = i;
                        break;
                    case BackupType.Differential:
                        if ( differentialIndex == -1 && !m_skipDifferentials )
                            differentialIndex = i;
                        break;
                    default:
                        break;
                }
                if ( fullIndex > -1 )
                    break;
            }
            if ( fullIndex > -1 )
            {
                yield return m_archives[fullIndex];
            }
            else
            {
                // Without a full, nothing is returned, even if logs are present.
                yield break;
            }

            // Check diff next
            if ( differentialIndex > -1 )
            {
                T diff = m_archives[differentialIndex];
                // The differential must come from the selected full: its DatabaseBackupLsn must
                // equal the full's CheckpointLsn. Because this is an iterator, the exception
                // reaches the caller after the full has already been yielded.
                if ( diff.DatabaseBackupLsn != m_archives[fullIndex].CheckpointLsn )
                {
                    throw new BrokenRestoreChainException(
                        String.Format(
"This differential backup set in {2} belongs to a more recent "
+ "full backup than the one selected.  The full backup that this "
+ "differential corresponds to was created between {0:g} and {1:g}.",
                            m_archives[fullIndex].CheckpointLsn,
                            diff.DatabaseBackupLsn,
                            Path.GetFileName( diff.Filename ) )
                        );
                }

                //The differential is the correct one, so return it.
                yield return m_archives[differentialIndex];
            }


            // Start the enumeration for transaction logs after
            // we've seen all of the possible full or diff backups
            // that might preceed it.
            int baseIndex = Math.Max( fullIndex, differentialIndex );
            // Logs are read from after the base, which is the differential when one was taken
            // because it sits at a higher index. The base's LastLsn is the point the first usable
            // log must reach.
            decimal runningLsn = m_archives[baseIndex].LastLsn;
            int logIndex = -1;
            int previousLogIndex = -1;
            T candidate;
            for ( int scanIndex = baseIndex + 1 ; scanIndex < m_archives.Count ; scanIndex++ )
            {
                candidate = m_archives[scanIndex];
                if ( candidate.BackupType == BackupType.Log )
                {
                    //Logs can overlap lsn's when the previous log backup is copy-only.

                    previousLogIndex = logIndex;
                    // Both indexes move before the checks, so a skipped log still counts as
                    // "previous" for the gap message.
                    logIndex = scanIndex;

                    //Throw exception
                    if ( candidate.FirstLsn > runningLsn )
                    {
                        throw new BrokenRestoreChainException(
                            String.Format(
"The log backup set in {2} is too recent to apply to the database.  "
+ "A one or more log backups that occured between {0:g} and {1:g} must be restored first.",
                                m_archives[( previousLogIndex > baseIndex ? previousLogIndex : baseIndex )].Timestamp,
                                candidate.Timestamp,
                                Path.GetFileName( candidate.Filename ) )
                            );
                    }
                    else if ( candidate.FirstLsn == candidate.LastLsn )
                    {
                        // A log with no LSN range adds nothing and is skipped without a file
                        // check.
                        continue;
                    }
                    else if ( candidate.LastLsn <= runningLsn )
                    {
                        //If exceptions allowed, throw the exception
                        if ( m_throwLogException )
                        {
                            throw new BrokenRestoreChainException(
                                String.Format( "The log backup {0} is too early to be used with full backup {1}.", candidate.Filename,
                                    m_archives[fullIndex].Filename ) );
                        }
                        else       //Otherwise just skip it, moving on to the next one
                        {
                            continue;
                        }
                    }

                    // Only logs about to be used are checked on disk. File.Exists is also false
                    // for a null, invalid or inaccessible path.
                    if ( m_checkFileIfLogTooLate )
                    {
                        if ( !File.Exists( candidate.Filename ) )
                        {
                            throw new BrokenRestoreChainException(
                                String.Format(
"The existance of backup archive {0} cannot be verified.  "
+ "The backup archives must be located manually.",
                                    Path.GetFileName( candidate.Filename ) 
                                ) );

                        }
                    }
                    
                    // Overlap with the next log is allowed; it only needs a FirstLsn no greater
                    // than this LastLsn.
                    runningLsn = candidate.LastLsn;
                    yield return candidate;
                }
            } // for each log
        }
        #endregion IEnumerable implementation
    }
}
