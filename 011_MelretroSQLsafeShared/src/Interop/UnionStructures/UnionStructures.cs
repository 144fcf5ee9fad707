using System;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Interop.UnionStructures
{
    /// <summary>
    /// Field order and Int16 widths mirror the native date parts; Microseconds is the only 32-bit
    /// field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct DateTimeParts
    {
        internal Int16 Year;
        internal Int16 Month;
        internal Int16 Day;
        internal Int16 Hour;
        internal Int16 Minute;
        internal Int32 Microseconds;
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
