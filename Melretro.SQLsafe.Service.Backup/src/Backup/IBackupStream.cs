/*
 * Declares a disposable backup stream contract: read, write and seek capability flags, attaching a
 * compressed-block device with a crypt method, and reading into byte arrays or memory segments,
 * writing bytes and seeking.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace Backup
{
    internal interface IBackupStream : System.IDisposable
    {
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanSeek { get; }
        void AttachDevice(int cryptMethod, Shared.Service.Backup.IO.ICompressedBlockDevice encryptionDevice);
        int ReadSegment(Shared.MemorySegment memory, int bufferLength);
        void ReadIntoSegment(Shared.MemorySegment memory, int length, Devices.IRequestSource device);
        int Read(byte[] buffer, int offset, int length);
        void Write(byte[] buffer, int offset, int length);
        void Seek(int sizePerChunk);
    }
}
