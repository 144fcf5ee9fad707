/*
 * DirectIoOptions joins the asynchronous and sequential-scan file options with NoBuffering, a
 * value cast in from a plain number.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace VirtualDisks
{
    internal static class FileOptionSets
    {
        private const System.IO.FileOptions NoBuffering = ((System.IO.FileOptions) 536870912);
        internal const System.IO.FileOptions DirectIoOptions = System.IO.FileOptions.Asynchronous | NoBuffering | System.IO.FileOptions.SequentialScan;
    }
}
