using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// Critical section of 40 bytes (the size PageCleaner allocates); here it holds a handle to
    /// the managed lock object that stands for it (see NativeMethods.InitializeCriticalSection).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    public struct _RTL_CRITICAL_SECTION
    {
        internal IntPtr LockHandle;
    }

    /// <summary>
    /// A SQL Server data page (8 KB).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8192)]
    public struct Page
    {
        private long header;
    }
}
