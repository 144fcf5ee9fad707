/*
 * Unicode record pairing a UInt16 with a string marshaled as a pointer, not inline.
 */
using System;
using System.Runtime.InteropServices;

namespace Interop.ObjectStructures
{
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct NameRecord
    {
        internal UInt16 Length;
        internal string Text;
    }
}
