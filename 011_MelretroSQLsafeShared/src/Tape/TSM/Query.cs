using System;
using System.Collections;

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
    /// The query records are a later wave: without them every query reports the API missing.
    /// </summary>
    public static class Query
    {
        /// <summary>Id of the active backup object highLevel\objectName, or 0:0 when there is none.</summary>
        public static Struct64 GetObjectID(TsmSessionHandle session, string objectName, string highLevel)
        {
            throw NotAvailable();
        }

        /// <summary>The archive metadata of the SQLsafe backup objects on the server the options name.</summary>
        public static ArrayList GetBackupArchiveTSMMetaData(TsmSessionHandle session, Hashtable configOptions)
        {
            throw NotAvailable();
        }

        private static Exception NotAvailable()
        {
            return new NotSupportedException("Querying TSM backup objects needs the TSM client API, which is not available on this platform.");
        }
    }
}
