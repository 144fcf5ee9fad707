using System;
using System.IO;
using Archives;
using Melretro.SQLsafe.Shared;

namespace Restore
{
    internal partial class RestoreBlockWriter
    {
        internal override RestoreSessionBase GetContext()
        {
            return m_session;
        }

        internal override int GetDeviceNumber()
        {
            return m_index;
        }

        internal override void SetException(Exception exception)
        {
            lock (m_completed.SyncRoot)
            {
                if (m_error == null)
                {
                    m_error = exception;
                }
            }
        }

        internal override Exception GetException()
        {
            lock (m_completed.SyncRoot)
            {
                return m_error;
            }
        }

        internal override bool IsComplete()
        {
            return m_completed.SyncValue;
        }

        /// <summary>
        /// The copy loop (this writer's engine thread): reads the device's data, decrypted and
        /// decompressed, from the source stream and writes it to the output file, until the
        /// device's last block or until another writer fails. An error is kept for the session.
        /// </summary>
        internal void Run()
        {
            try
            {
                using (Stream source = new Console.DecompressingStream(m_engineConfig, this, m_sourceStream))
                {
                    int read;
                    while (!m_session.AnotherOperationHasExcepted() && (read = source.Read(m_buffer, 0, m_buffer.Length)) > 0)
                    {
                        m_outputFile.Write(m_buffer, 0, read);
                    }
                    m_outputFile.Flush();
                }
            }
            catch (Exception x)
            {
                SetException(x);
            }
            finally
            {
                m_completed.SyncValue = true;
            }
        }
    }
}
