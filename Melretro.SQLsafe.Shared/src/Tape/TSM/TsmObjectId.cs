/*
 * Holds a TSM object id as two 32-bit halves in interop layout and converts it implicitly to and
 * from one 64-bit number and its decimal text, so ids round-trip through strings and compare as
 * numbers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Interop.NodeStructures;
using Interop.QueryStructures;
using Interop.SessionStructures;
using Interop.UnionStructures;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct TsmObjectId
    {
        public uint HighPart;
        public uint LowPart;

        public static implicit operator string(TsmObjectId value)
        {
            return ((ulong)value).ToString();
        }

        public static implicit operator TsmObjectId(string value)
        {
            TsmObjectId result;
            ulong ul;
            if (ulong.TryParse(value, out ul))
            {
                result = ul;
            }
            else
            {
                // Text that is not an unsigned decimal number, including null or empty text, fails
                // the cast.
                throw new InvalidCastException();
            }

            return result;
        }

        public static implicit operator ulong(TsmObjectId value)
        {
            ulong u = value.HighPart;
            u <<= 32;
            u |= (value.LowPart);

            return u;
        }

        public static implicit operator TsmObjectId(ulong value)
        {
            var sl = new TsmObjectId();
            // Shifting left then right by 32 clears the high half; for 0x0000000500000007 this
            // gives LowPart 7 and HighPart 5.
            sl.LowPart = (uint)((value << 32) >> 32);
            sl.HighPart = (uint)(value >> 32);
            return sl;
        }

        public override string ToString()
        {
            return ((ulong)this).ToString();
        }
    }
}
