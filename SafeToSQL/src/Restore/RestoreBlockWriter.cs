/*
 * Holds the state for one restore writer: its session, engine configuration, source stream, output
 * file, index and a transfer buffer. Disposal closes the source stream only when it is a
 * BlockCompressionStream. The m_disposed flag makes repeated calls do nothing.
 */
using System;
using System.IO;
using Archives;
using Operations;
using Streams;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;

namespace Restore
{
    internal partial class RestoreBlockWriter : RestoreWriterBase, IDisposable
	{
        private readonly RestoreSession m_session;
        private readonly FileStream m_outputFile;
        private readonly EngineOperationConfig m_engineConfig;
        private readonly RestoreOptions m_config;
        private readonly byte[] m_buffer;
        private readonly int m_index;
        private Exception m_error;
        private readonly Stream m_sourceStream;
        private readonly Sync<bool> m_completed;
        private volatile bool m_disposed;

		internal RestoreBlockWriter(RestoreSession session, EngineOperationConfig engineConfig, Stream sourceStream, FileStream outputFile, int index)
		{
            m_session = session;
            m_engineConfig = engineConfig;
            m_sourceStream = sourceStream;
            m_outputFile = outputFile;
            m_index = index;
            // The buffer is sized once to the engine's VDI maximum transfer size and kept for the
            // writer's lifetime.
            m_buffer = new byte[engineConfig.VdiMaxTransferSize];
            // The completion flag starts false.
            m_completed = new Sync<bool>(false);
		}

        public void Dispose()
        {
            if (!m_disposed)
            {
                // The flag is set before the close, so a second Dispose call skips it.
                m_disposed = true;
                if (m_sourceStream is BlockCompressionStream)
                {
                    m_sourceStream.Close();
                }
            }
        }
	}
}
