/*
 * Declares interop layouts whose marshaled bytes follow field order with 8-byte packing, so
 * reordering, retyping or resizing a field moves every later offset. Three of the four use
 * Unicode. In those, each ByValTStr field is an inline buffer of SizeConst UTF-16 units including
 * the terminator, and a string without MarshalAs is marshaled as a pointer.
 */
using System;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Interop.SessionStructures;

namespace Interop.NodeStructures
{
    /// <summary>
    /// Has no CharSet and no strings. With Pack = 8, Flags sits at offset 4 after two padding bytes
    /// and Mask at 8. Handle sits at 12 in a 32-bit process or 16 in a 64-bit one, so the struct
    /// size depends on bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct SizedHeader
    {
        internal UInt16 Size;
        internal UInt32 Flags;
        internal UInt32 Mask;
        internal IntPtr Handle;
        internal UInt32 Length;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct LargeStringRecord
    {
        internal UInt16 Length;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1280)]
        internal string FirstText;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1280)]
        internal string SecondText;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1280)]
        internal string ThirdText;
        internal string Buffer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        internal string ShortText;
        internal Int32 Flags;
        internal Int32 Count;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct ObjectInfoRecord
    {
        internal UInt16 Length;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1025)]
        internal string Path;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        internal string Label;
        internal TsmObjectId Start;
        internal TsmObjectId End;
        internal StringUnion Data;
        internal TsmDate Created;
        internal TsmDate Modified;
        internal TsmDate Accessed;
        internal Int32 Attributes;
        internal UInt32 Checksum;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct ExtendedRecord
    {
        internal UInt16 Length;
        internal string Name;
        internal string Path;
        internal TsmObjectId Start;
        internal TsmObjectId End;
        internal StringUnion Data;
    }
}
