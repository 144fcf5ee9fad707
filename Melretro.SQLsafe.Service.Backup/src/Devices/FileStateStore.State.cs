/*
 * Holds each store's open file stream and disposal flag, plus statics shared by every instance:
 * one formatter, one lock, and one path that each constructor overwrites.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace Devices
{
    internal sealed partial class FileStateStore : System.IDisposable
    {
        private System.IO.FileStream stream;
        private static readonly System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        private static readonly object fileLock = new object();
        private static string filePath;
        private bool disposed;

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so only the flag is set and the stream is left untouched.
        /// </summary>
        ~FileStateStore()
        {
            this.Dispose(false);
        }
    }
}
