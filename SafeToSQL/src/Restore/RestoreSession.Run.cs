using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Archives;
using Defaults;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;
using Streams;

namespace Restore
{
    internal partial class RestoreSession
    {
        /// <summary>The backup set's header, from the first archive file.</summary>
        private BackupSetHeader m_setHeader;

        internal override int GetNextSegmentSize()
        {
            return m_cacheSize;
        }

        internal override int GetWriteBlockSize()
        {
            return m_setHeader.WriteBlockSize;
        }

        internal override int GetBackupSetIndex()
        {
            return m_config.BackupSetIndex;
        }

        internal override string FormatOperationId(string code)
        {
            return code + "-" + m_engineConfig.OperationGuid.ToString("N");
        }

        internal override RestoreWriterBase[] GetEngineThreads()
        {
            return m_writers;
        }

        /// <summary>
        /// Converts the backup set into native backup files, one per virtual device, each holding
        /// what SQL Server wrote to its device: opens the archive files, checks the password of an
        /// encrypted set, asks confirmOverwrite about each output file that exists, then runs one
        /// writer a device. Returns the files written, or null when an overwrite was declined
        /// (nothing is written then).
        /// </summary>
        internal string[] Run(Predicate<string> confirmOverwrite)
        {
            try
            {
                OpenArchives();
                string[] names = GetOutputFileNames();
                foreach (string name in names)
                {
                    if (File.Exists(name) && !confirmOverwrite(name))
                    {
                        return null;
                    }
                }
                Convert(names);
                return names;
            }
            finally
            {
                foreach (RestoreBlockWriter writer in m_writers ?? new RestoreBlockWriter[0])
                {
                    if (writer != null)
                    {
                        writer.Dispose();
                    }
                }
                foreach (BackupArchiveFile archive in m_archiveFiles ?? new BackupArchiveFile[0])
                {
                    archive.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the headers of the archive files (the archive and its stripes, in stripe order)
        /// and takes the set's format, devices and encryption from them.
        /// </summary>
        private void OpenArchives()
        {
            List<string> files = new List<string>();
            files.Add(m_config.BackupFilename);
            files.AddRange(m_config.StripedBackupFiles);
            m_archiveFiles = files.ConvertAll(file => BackupArchiveFile.OpenForRead(file, m_config.BackupSetIndex)).ToArray();
            Array.Sort(m_archiveFiles, (a, b) => a.GetArchiveHeader().StripeFileNumber.CompareTo(b.GetArchiveHeader().StripeFileNumber));
            BackupArchiveHeader archiveHeader = m_archiveFiles[0].GetArchiveHeader();
            if (archiveHeader.NumberOfStripeChildren + 1 != files.Count)
            {
                throw new SQLsafeException(string.Format(ServiceConstants.IncorrectFileCountMessage, archiveHeader.NumberOfStripeChildren + 1, files.Count));
            }
            for (int i = 0; i < m_archiveFiles.Length; i++)
            {
                if (m_archiveFiles[i].GetArchiveHeader().StripeFileNumber != i)
                {
                    throw new SQLsafeException(string.Format(ServiceConstants.StripeFileNotSpecifiedFormat, i + 1));
                }
            }

            m_setHeader = m_archiveFiles[0].GetBackupSetHeader();
            m_engineConfig.BackupSetAssemblyVersion = archiveHeader.AssemblyVersion;
            m_engineConfig.BackupSetArchiveVersion = archiveHeader.AssemblyVersion;
            m_engineConfig.BackupSetIndex = m_config.BackupSetIndex;
            m_engineConfig.BackupSetGuid = m_setHeader.BackupSetGuid;
            m_engineConfig.CompressionLevel = m_setHeader.CompressionLevelUsed;
            m_engineConfig.EncryptionType = m_config.EncryptionType = m_setHeader.EncryptionTypeUsed;
            m_engineConfig.VdiMaxTransferSize = m_setHeader.VdiMaxTransferSize;
            m_engineConfig.NumberOfVirtualDevices = m_setHeader.NumberOfVirtualDevices;
            m_engineConfig.BytesPerSector = m_setHeader.BytesPerSector;
            m_engineConfig.MultipleVirtualDevicesSingleBackupArchive = m_setHeader.NumberOfVirtualDevices > m_archiveFiles.Length;

            CipherMode cipherMode = EncryptionHelper.GetCipherMode(m_setHeader.EncryptionTypeUsed, archiveHeader.AssemblyVersion, (byte)m_config.BackupSetIndex, null);
            BlockCompressor.CheckPassword(m_setHeader, archiveHeader.AssemblyVersion.Major < 4, cipherMode, m_config.EncryptionPrivateKey);
        }

        /// <summary>
        /// The native backup files, one per virtual device, in the output folder (by default the
        /// archive's): named after the archive, with .bak, or _1.bak to _n.bak for n devices.
        /// </summary>
        private string[] GetOutputFileNames()
        {
            string folder = string.IsNullOrEmpty(m_config.OutputDirectory) ? Path.GetDirectoryName(Path.GetFullPath(m_config.BackupFilename)) : m_config.OutputDirectory;
            string name = Path.GetFileNameWithoutExtension(m_config.BackupFilename);
            int devices = m_setHeader.NumberOfVirtualDevices;
            string[] names = new string[devices];
            for (int d = 0; d < devices; d++)
            {
                names[d] = Path.Combine(folder, devices == 1 ? name + ".bak" : string.Format("{0}_{1}.bak", name, d + 1));
            }
            return names;
        }

        /// <summary>
        /// Runs one writer a virtual device, each on its own thread, device d reading the blocks of
        /// archive file d % files. Where several devices share a file, one read stream of the file
        /// hands each device its blocks. The first writer error is thrown.
        /// </summary>
        private void Convert(string[] names)
        {
            Stream[] sources = new Stream[m_archiveFiles.Length];
            for (int f = 0; f < m_archiveFiles.Length; f++)
            {
                CompressedBlockStream blocks = m_archiveFiles[f].GetBlockStream(m_engineConfig, f, m_prefetchFactor);
                sources[f] = m_engineConfig.MultipleVirtualDevicesSingleBackupArchive
                    ? new MultiThreadedReadStream<RestoreBlockWriter>(m_engineConfig, blocks, this, m_cacheSize)
                    : (Stream)blocks;
            }
            FileStream[] outputs = new FileStream[names.Length];
            try
            {
                m_writers = new RestoreBlockWriter[names.Length];
                for (int d = 0; d < names.Length; d++)
                {
                    outputs[d] = new FileStream(names[d], FileMode.Create, FileAccess.Write, FileShare.None);
                    m_writers[d] = new RestoreBlockWriter(this, m_engineConfig, sources[d % sources.Length], outputs[d], d);
                }
                Thread[] threads = Array.ConvertAll(m_writers, writer => ThreadSpawner.StartBackground("@Convert" + writer.GetDeviceNumber(), writer.Run));
                Array.ForEach(threads, thread => thread.Join());
            }
            finally
            {
                foreach (FileStream output in outputs)
                {
                    if (output != null)
                    {
                        output.Close();
                    }
                }
            }
            Exception error = Array.Find(Array.ConvertAll(m_writers, writer => writer.GetException()), x => x != null);
            if (error != null)
            {
                throw error is SQLsafeException ? error : new SQLsafeException(error.Message, error);
            }
        }
    }
}
