/*
 * Declares managed mirrors of TSM date and session-info records so they can be marshalled from
 * native memory. Both structs use sequential layout with Pack = 8, so field order, types and fixed
 * string sizes must match the native record exactly. TsmSessionInfo embeds TsmDate twice by value,
 * so changing TsmDate shifts every later field. Strings are fixed-length Unicode buffers whose
 * SizeConst counts characters.
 */
using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// The definition of a TSM date descriptor (TsmDate) record.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct TsmDate
    {
        /// <summary>
        /// A two-byte year plus five one-byte fields is 7 bytes, padded to 8 because the widest
        /// field is 2 bytes.
        /// </summary>
        public UInt16 year;
        public byte month;
        public byte day;
        public byte hour;
        public byte minute;
        public byte second;
    }

    /// <summary>
    /// The definition of a TSM session info (TsmQuerySessionInfo) record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    public struct TsmSessionInfo
    {
        internal UInt16 SessionVersion;
        /// <summary>
        /// A 65-character buffer holds up to 64 characters plus the null terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64 + 1)]
        internal string ServerName;
        internal UInt16 ServerPlatform;
        internal TsmDate ServerDate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32 + 1)]
        internal string ServerLevel;
        internal UInt16 MaxVersion;
        internal UInt16 MinVersion;
        internal UInt16 ProtocolVersion;
        internal UInt16 ProtocolLevel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16 + 1)]
        internal string ServerTypeName;
        /// <summary>
        /// Because of CharSet.Unicode, each char marshals as a 2-byte character.
        /// </summary>
        internal char DelimiterChar;
        internal char EscapeChar;
        internal byte MajorVersion;
        internal byte MinorVersion;
        internal byte PatchLevel;
        /// <summary>
        /// This is a 4-byte field aligned to a 4-byte boundary, so padding may come before it.
        /// </summary>
        internal uint MaxObjectSize;
        internal UInt16 SessionFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64 + 1)]
        internal string NodeName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64 + 1)]
        internal string OwnerName;
        /// <summary>
        /// A 1280-character buffer (256 * 5) holds up to 1279 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256 * 5)]
        internal string ConfigFilePath;
        internal byte AuthMode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30 + 1)]
        internal string ClientHost;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30 + 1)]
        internal string ClientAddress;
        internal TsmDate SessionStartDate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30 + 1)]
        internal string SessionUser;
        internal UInt16 ReadBufferSize;
        internal UInt16 WriteBufferSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64 + 1)]
        internal string ServerAddress;
        internal int ResultCode;
    }
}
