/*
 * Holds one backup query result in a sequential, 8-byte-packed Unicode layout that the marshaller
 * maps field by field onto native memory, so the field order and types must match that layout.
 */
using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack=8, CharSet=CharSet.Unicode)]
    public struct QueryResponseBackupData
    {
        public ObjectName objName;
        public uint copyGroup;
        public TsmObjectId objId;
        public byte objState;
        public TsmDate insDate;

        public QueryResponseBackupData(ObjectName objName, uint copyGroup, TsmObjectId objId, byte objState,
                TsmDate insDate)
        {
            this.objName = objName;
            this.copyGroup = copyGroup;
            this.objId = objId;
            this.objState = objState;
            this.insDate = insDate;
        }
    }
}
