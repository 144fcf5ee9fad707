/*
 * Keeps one object in a file that stays open for the store's lifetime: Save truncates the file and
 * writes the object with the shared binary formatter, and Load rewinds and reads it back. Every
 * call takes the static lock, so all stores in the process run these steps one at a time.
 */
using System;
using System.IO;

namespace Devices
{
    /// <summary>
    /// The agent's state file: one serialized object, replaced whole on each save.
    /// </summary>
    internal sealed partial class FileStateStore
    {
        internal FileStateStore(string path)
        {
            lock (fileLock)
            {
                filePath = path;
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // FileShare.Read lets other handles read the file but not write it while this
                // store holds it open.
                this.stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            }
        }

        /// <summary>The saved object, or null when nothing (or nothing readable) was saved.</summary>
        internal object Load()
        {
            lock (fileLock)
            {
                if (this.stream.Length == 0)
                {
                    return null;
                }
                // Rewinding is needed because an earlier Save or Load leaves the position at the
                // end of the data.
                this.stream.Position = 0;
                try
                {
                    return formatter.Deserialize(this.stream);
                }
                catch (Exception e)
                {
                    Melretro.SQLsafe.Shared.Logger.WarnFormat("The state file {0} could not be read and is ignored: {1}", filePath, e.Message);
                    return null;
                }
            }
        }

        internal void Save(object state)
        {
            lock (fileLock)
            {
                // Truncating first means a shorter state leaves no tail of the previous, longer
                // one behind.
                this.stream.SetLength(0);
                formatter.Serialize(this.stream, state);
                this.stream.Flush();
            }
        }

        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }
            // Set before the stream is disposed, so repeated calls do nothing.
            this.disposed = true;
            if (disposing && this.stream != null)
            {
                this.stream.Dispose();
            }
        }
    }
}
