/*
 * Native layout of a character, a UInt16 and an inline 501-character text buffer, marshaled as
 * ANSI because no CharSet is set.
 */
using System;
using System.Runtime.InteropServices;

namespace Interop.LayoutStructures
{
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct CharHeaderBuffer
    {
        internal char Character;
        internal UInt16 Length;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 501)]
        internal string Text;
    }
}
