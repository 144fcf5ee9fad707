using System;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Interop.UnionStructures
{
    /// <summary>
    /// The API library's version. Field order and Int16 widths mirror the native structure;
    /// Unicode is the only 32-bit field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct ApiVersion
    {
        internal Int16 StructVersion;
        internal Int16 Version;
        internal Int16 Release;
        internal Int16 Level;
        internal Int16 SubLevel;
        internal Int32 Unicode;
    }

    /// <summary>
    /// Name is a pointer-marshaled string; byte Status is followed by padding before the embedded
    /// date.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct DateRecord
    {
        internal UInt16 Length;
        internal IntPtr Handle;
        internal string Name;
        internal byte Status;
        internal TsmDate Date;
    }
}
