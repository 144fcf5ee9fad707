/*
 * Declares Unicode interop layouts with 8-byte packing for node information, object descriptors
 * and a start-end object range. The last two embed TsmObjectId values inline, so their size
 * depends on that type.
 */
using System;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Interop.QueryStructures
{
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct NodeInfoRecord
    {
        internal UInt16 Length;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        internal string Name;
        internal Int32 Index;
        internal Int32 Offset;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        internal string Label;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        internal string Description;
    }

    /// <summary>
    /// Mixes storage kinds: Name is a 65-unit inline buffer, while Text and Path are pointers to
    /// separately marshaled strings. The two OverwriteType fields take their enum's underlying
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct ObjectDescriptor
    {
        internal UInt16 Length;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        internal string Name;
        internal TsmObjectId Key;
        internal Int32 Flags;
        internal UInt16 Length2;
        internal string Text;
        internal string Path;
        internal OverwriteType Overwrite;
        internal OverwriteType OverwriteOnClose;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct RangeRecord
    {
        internal UInt16 Length;
        internal TsmObjectId Start;
        internal TsmObjectId End;
    }
}
