/*
 * Declares a UInt16-plus-inline-text record, a union exposing three views of one storage area, and
 * a Unicode record holding two pointer-sized handles.
 */
using System;
using System.Runtime.InteropServices;
using Interop.LayoutStructures;

namespace Interop.SessionStructures
{
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct LengthPrefixedString
    {
        private UInt16 Length;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 501)]
        private string Text;
    }

    /// <summary>
    /// Explicit layout places every view at offset 0, so all three share the same bytes and writing
    /// through one view changes what the others read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 8)]
    internal struct StringUnion
    {
        [FieldOffset(0)]
        internal LengthPrefixedString FirstView;
        [FieldOffset(0)]
        internal LengthPrefixedString SecondView;
        [FieldOffset(0)]
        internal CharHeaderBuffer CharView;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct HandleRecord
    {
        internal UInt16 Length;
        internal UInt32 Flags;
        internal IntPtr Handle;
        internal IntPtr Parent;
    }
}
