using System;
using System.Runtime.InteropServices;
using Interop.ObjectStructures;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// Session start record passed to tsmInitEx (the TSM API's init-in record): structure version, the
    /// client API version, the node name and password, the application type, the options file, extra
    /// options and the Unicode switch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct SessionInfo
    {
        internal UInt16 Version;
        /// <summary>Pointer to the client API version (pinned by the caller).</summary>
        internal IntPtr ClientApiVersion;
        /// <summary>Client node name.</summary>
        internal string ClientNodeName;
        /// <summary>Client owner name.</summary>
        internal string OwnerName;
        /// <summary>Client node password.</summary>
        internal string ClientNodePassword;
        internal string UserName;
        internal string UserPassword;
        /// <summary>Application type.</summary>
        internal string ApplicationType;
        /// <summary>Options file.</summary>
        internal string OptionsFile;
        /// <summary>Extra options, such as -tcpserveraddress=...</summary>
        internal string Options;
        internal char DirectoryDelimiter;
        /// <summary>1 to use the Unicode API.</summary>
        internal Int32 UseUnicode;
        internal byte Length;
        internal byte SessionMode;
    }

    /// <summary>
    /// Session start result filled in by tsmInitEx (the TSM API's init-out record).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct NodeInfo
    {
        internal UInt16 Version;
        internal Int16 UserNameAuthorities;
        internal Int16 InfoCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64 + 1)]
        internal string ServerName;
        internal UInt16 ServerVersion;
        internal UInt16 ServerRelease;
        internal UInt16 ServerLevel;
        internal UInt16 ServerSubLevel;
    }

    /// <summary>
    /// Full name of a TSM object: file space, high-level and low-level name, and object type.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    public struct ObjectName
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024 + 1)]
        public string FileSpace;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024 + 1)]
        public string HighLevel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256 + 1)]
        public string LowLevel;
        public byte ObjectType;
    }

    /// <summary>
    /// Which object tsmDeleteObj removes: a structure version and the object id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct ResultUnion
    {
        internal UInt16 Version;
        internal TsmObjectId ObjectId;
    }

    /// <summary>
    /// Holds an open TSM session; disposing it ends the session.
    /// </summary>
    public sealed class TsmSessionHandle : IDisposable
    {
        private readonly uint handle;
        private readonly TsmSessionInfo info;
        private bool disposed;

        public TsmSessionHandle(uint handle, TsmSessionInfo info)
        {
            this.handle = handle;
            this.info = info;
        }

        /// <summary>The API's session handle.</summary>
        public uint Handle
        {
            get { return handle; }
        }

        /// <summary>The session details queried when the session opened.</summary>
        public TsmSessionInfo Info
        {
            get { return info; }
        }

        public static implicit operator uint(TsmSessionHandle sessionHandle)
        {
            return sessionHandle.handle;
        }

        public override string ToString()
        {
            return handle.ToString();
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                TsmApi.Terminate(handle);
            }
        }
    }
}
