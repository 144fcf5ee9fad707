using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Interop.NodeStructures;
using Interop.ObjectStructures;
using Interop.UnionStructures;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// A 64-bit TSM object id as two halves; 0:0 means no object.
    /// </summary>
    [Serializable]
    public struct Struct64
    {
        public uint hi;
        public uint lo;
    }

    /// <summary>
    /// Queries of the TSM server's backup objects (tsmBeginQuery / tsmGetNextQObj / tsmEndQuery).
    /// </summary>
    public static class Query
    {
        /// <summary>Object states a backup query asks for.</summary>
        private const byte ActiveObjects = 1;
        private const byte AnyObjects = 3;

        /// <summary>Id of the active backup object highLevel\objectName, or 0:0 when there is none.</summary>
        public static Struct64 GetObjectID(TsmSessionHandle session, string objectName, string highLevel)
        {
            Struct64 result = new Struct64();
            List<QueryResponseBackupData> found = GetBackupObjects(session, "*", highLevel ?? "*", objectName ?? "*", false);
            if (found.Count > 0)
            {
                TsmObjectId id = found[found.Count - 1].objId;
                result.hi = id.HighPart;
                result.lo = id.LowPart;
            }
            return result;
        }

        /// <summary>
        /// The archive metadata of the SQLsafe backup objects on the server the options name whose
        /// names match the options' file space, high- and low-level names (TSM's wildcards; all
        /// when not given), inactive versions too when the options include them: one
        /// BackupSetHeaderWithArchive for each, named "TSM: " and the options that read it back.
        /// Without a session, one is started from the options.
        /// </summary>
        public static ArrayList GetBackupArchiveTSMMetaData(TsmSessionHandle session, Hashtable configOptions)
        {
            bool ownSession = session == null;
            if (ownSession)
            {
                session = NativeUtilities.StartSession(configOptions);
            }
            try
            {
                object inactive = configOptions[TSMOption.IncludeInactive];
                List<QueryResponseBackupData> found = GetBackupObjects(session, configOptions, inactive != null && Convert.ToBoolean(inactive));
                ArrayList result = new ArrayList();
                foreach (QueryResponseBackupData item in found)
                {
                    RestoreOperationConfig config = new RestoreOperationConfig();
                    config.StorageType = StorageDevice.Tape;
                    config.StorageProvider = StorageDeviceProvider.TSM;
                    foreach (DictionaryEntry entry in configOptions)
                    {
                        config.StorageConfigOptions[entry.Key] = entry.Value;
                    }
                    config.StorageConfigOptions[TSMOption.Filespace] = item.objName.FileSpace;
                    config.StorageConfigOptions[TSMOption.HighLevel] = item.objName.HighLevel;
                    config.StorageConfigOptions[TSMOption.LowLevel] = item.objName.LowLevel;
                    config.StorageConfigOptions[TSMOption.Id] = item.objId.ToString();
                    try
                    {
                        BackupArchiveHeader archiveHeader;
                        BackupSetHeader header = BackupSetHeader.GetBackupSetMetadataFromTape(config, out archiveHeader);
                        result.Add(new BackupSetHeaderWithArchive("TSM: " + config.StorageConfigOptionsString, header, archiveHeader));
                    }
                    catch (SQLsafeException x)
                    {
                        Logger.DebugFormat("The TSM object {0}{1}{2} ({3}) holds no backup archive: {4}", item.objName.FileSpace,
                            item.objName.HighLevel, item.objName.LowLevel, item.objId, x.Message);
                    }
                }
                return result;
            }
            finally
            {
                if (ownSession)
                {
                    NativeUtilities.EndSession(session);
                }
            }
        }

        /// <summary>
        /// The backup objects the options name (their file space, high- and low-level name; any
        /// where they name none), oldest first: the active versions, or every version with
        /// includeInactive.
        /// </summary>
        public static List<QueryResponseBackupData> GetBackupObjects(TsmSessionHandle session, Hashtable options, bool includeInactive)
        {
            return GetBackupObjects(session, TsmProvider.Rooted(options[TSMOption.Filespace] as string) ?? "*",
                TsmProvider.Rooted(options[TSMOption.HighLevel] as string) ?? "*", TsmProvider.GetLowLevel(options) ?? "*", includeInactive);
        }

        /// <summary>
        /// The backup objects whose names match (TSM's wildcards: * and ?), oldest first: the
        /// active versions, or every version with includeInactive.
        /// </summary>
        public static List<QueryResponseBackupData> GetBackupObjects(TsmSessionHandle session, string fileSpace, string highLevel, string lowLevel, bool includeInactive)
        {
            ObjectName name = new ObjectName();
            name.FileSpace = fileSpace;
            name.HighLevel = highLevel;
            name.LowLevel = lowLevel;
            DateRecord query = new DateRecord();
            query.Length = 1;
            query.Status = includeInactive ? AnyObjects : ActiveObjects;
            query.Handle = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ObjectName)));
            IntPtr answer = IntPtr.Zero;
            List<QueryResponseBackupData> result = new List<QueryResponseBackupData>();
            try
            {
                Marshal.StructureToPtr(name, query.Handle, false);
                NativeUtilities.Check(TsmApi.BeginQuery(session, QueryType.Backup, ref query), session, m => new TsmBeginQueryException(m));
                try
                {
                    int size = Marshal.SizeOf(typeof(QueryResponseBackupData));
                    answer = Marshal.AllocHGlobal(size);
                    while (true)
                    {
                        SizedHeader data = new SizedHeader();
                        data.Size = 1;
                        data.Flags = (uint)size;
                        data.Handle = answer;
                        short rc = NativeUtilities.Check(TsmApi.GetNextQObj(session, ref data), session, m => new TsmGetNextQueryObjectException(m),
                            TsmApi.ResultMoreData, TsmApi.ResultFinished);
                        if (rc != TsmApi.ResultMoreData)
                        {
                            break;
                        }
                        result.Add((QueryResponseBackupData)Marshal.PtrToStructure(answer, typeof(QueryResponseBackupData)));
                    }
                }
                finally
                {
                    NativeUtilities.Check(TsmApi.EndQuery(session), session, m => new TsmEndQueryException(m));
                }
            }
            finally
            {
                Marshal.DestroyStructure(query.Handle, typeof(ObjectName));
                Marshal.FreeHGlobal(query.Handle);
                if (answer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(answer);
                }
            }
            result.Sort((a, b) => ((ulong)a.objId).CompareTo((ulong)b.objId));
            return result;
        }

        /// <summary>Deletes the backup objects with these ids, in one transaction.</summary>
        public static void DeleteBackupObjects(TsmSessionHandle session, IEnumerable<TsmObjectId> ids)
        {
            NativeUtilities.Check(TsmApi.BeginTxn(session), session, m => new TsmBeginTransactionException(m));
            ushort reason = 0;
            byte vote = TsmApi.VoteAbort;
            try
            {
                foreach (TsmObjectId id in ids)
                {
                    ResultUnion what = new ResultUnion();
                    what.Version = 1;
                    what.ObjectId = id;
                    NativeUtilities.Check(TsmApi.DeleteObj(session, TsmDeleteType.BackupId, what), session, m => new TsmDeleteObjectException(m));
                }
                vote = TsmApi.VoteCommit;
            }
            finally
            {
                NativeUtilities.Check(TsmApi.EndTxn(session, vote, ref reason), session, m => new TsmEndTransactionException(m));
            }
            if (reason != 0)
            {
                throw new TsmDeleteObjectException(string.Format("The TSM server deleted none of the objects (reason {0}).", reason));
            }
        }
    }
}
