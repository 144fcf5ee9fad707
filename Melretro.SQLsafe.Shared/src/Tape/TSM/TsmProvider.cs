/*
 * Opens a TSM session on first use and keeps it across transfers until a close with reinit ends
 * it. OpenRange picks the write path (register the file space, begin a transaction, bind the
 * management class, send the object) or the read path (query, pick one object, begin the get,
 * first get). The sending and getting flags record which path is live and make a second open fail.
 * Write fills a managed block and sends each full one; Read drains an unmanaged buffer and fetches
 * the next chunk while the API reports more data. CloseDevice finishes whichever transfer is open
 * and then frees the unmanaged memory, so each OpenRange needs a matching CloseDevice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Interop.NodeStructures;
using Interop.ObjectStructures;
using Interop.QueryStructures;
using Interop.SessionStructures;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// The TSM storage provider of TapeStream: an archive is one backup object on the TSM server
    /// that the options name (file space, high- and low-level name). Writing sends it in one
    /// transaction, in blocks of TSMConstants.BlockSizeBytes; closing commits it, or takes it back
    /// after an abort. Reading gets the object the options' Id names, else the name's active
    /// version, whole or a range of it.
    /// </summary>
    internal sealed class TsmProvider : Provider
    {
        /// <summary>Structure version of the API records this provider fills in.</summary>
        private const ushort RecordVersion = 1;
        /// <summary>The API's "more data" and "finished" return codes.</summary>
        private const short MoreData = TsmApi.ResultMoreData;
        private const short Finished = TsmApi.ResultFinished;

        /// <summary>
        /// Put in the object descriptor's text when the object is sent.
        /// </summary>
        private readonly string backupSetDescription;
        private TsmSessionHandle session;
        /// <summary>
        /// True from the start of the transaction until CloseDevice; Write refuses to run without
        /// it.
        /// </summary>
        private bool sending;
        /// <summary>
        /// True once tsmBeginGetData succeeded; Read requires it, and CloseDevice then ends the
        /// get.
        /// </summary>
        private bool getting;
        /// <summary>
        /// Set after the first tsmGetObj succeeds, so CloseDevice calls EndGetObj only when an
        /// object get was started.
        /// </summary>
        private bool gotObject;
        /// <summary>
        /// Managed write buffer of TSMConstants.BlockSizeBytes and the count of bytes filled in it;
        /// it is sent when full, and on Flush or close.
        /// </summary>
        private byte[] block;
        private int blockCount;
        /// <summary>
        /// Unmanaged buffer the API fills on reads; released in FreeMemory.
        /// </summary>
        private IntPtr dataBuffer = IntPtr.Zero;
        /// <summary>
        /// Unmanaged memory holding the object id followed by the range record; the get list points
        /// into it, so it is kept until the transfer closes.
        /// </summary>
        private IntPtr getList = IntPtr.Zero;
        /// <summary>
        /// Bytes the last get put in dataBuffer, how many of them Read has copied out, and whether
        /// the API said more data follows.
        /// </summary>
        private int bufferCount;
        private int bufferOffset;
        private bool moreData;
        /// <summary>
        /// The object chosen for reading; its name and id also feed GetStorageIdentifier and
        /// GetExtendedAttributes.
        /// </summary>
        private QueryResponseBackupData current;

        internal TsmProvider(Hashtable optionlist, FileAccess fileaccess, string backupSetDescription)
            : base(optionlist, fileaccess)
        {
            this.backupSetDescription = backupSetDescription;
        }

        /// <summary>A name as TSM takes it: starting with the delimiter (null when empty).</summary>
        internal static string Rooted(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            return name.StartsWith(TSMConstants.DirectoryDelimiter) ? name : TSMConstants.DirectoryDelimiter + name;
        }

        /// <summary>The file space the options name, else the product's.</summary>
        internal static string GetFileSpace(Hashtable options)
        {
            // When the file space option is missing, empty or not a string, the default file space
            // name is rooted instead.
            return Rooted(options[TSMOption.Filespace] as string) ?? TSMConstants.DirectoryDelimiter + TSMConstants.DefaultFilespaceName;
        }

        internal static string GetHighLevel(Hashtable options)
        {
            return Rooted(options[TSMOption.HighLevel] as string) ?? TSMConstants.DirectoryDelimiter;
        }

        /// <summary>The object's own name, or the delete-archive name a backup that deletes its old archives gets.</summary>
        internal static string GetLowLevel(Hashtable options)
        {
            // A missing low-level name falls back to the delete-backup option; with both missing
            // the result is null, which makes writing fail and GetStorageIdentifier return null.
            return Rooted(options[TSMOption.LowLevel] as string) ?? Rooted(options[TSMOption.DeleteBackupObject] as string);
        }

        /// <summary>The object id the options name (TSMOption.Id, as text or a number), or null.</summary>
        internal static ulong? GetObjectId(Hashtable options)
        {
            object id = options[TSMOption.Id];
            // A number is taken as is; text goes through TsmObjectId's string conversion, which
            // throws InvalidCastException on non-numeric text.
            if (id is ulong)
            {
                return (ulong)id;
            }
            if (string.IsNullOrEmpty(id as string))
            {
                return null;
            }
            TsmObjectId value = (string)id;
            return value;
        }

        /// <summary>The object's full name (file space, high- and low-level name), or null when the options name none.</summary>
        internal override string GetStorageIdentifier()
        {
            // While reading, the name comes from the object the query returned rather than from
            // the options.
            if (getting)
            {
                return current.objName.FileSpace + current.objName.HighLevel + current.objName.LowLevel;
            }
            string lowLevel = GetLowLevel(options);
            return lowLevel == null ? null : GetFileSpace(options) + GetHighLevel(options) + lowLevel;
        }

        internal override void Open()
        {
            OpenRange(0, 0);
        }

        /// <summary>
        /// Starts the transfer: for writing, the object's transaction; for reading, the get of
        /// length bytes (0: all) from offset of the object.
        /// </summary>
        internal override void OpenRange(ulong offset, ulong length)
        {
            // A second open without CloseDevice in between fails here.
            if (sending || getting)
            {
                throw new TsmInvalidOperationException("The TSM object is already open.");
            }
            if (session == null)
            {
                // The session is reused across opens and only started when none is held: on the
                // first open or after a close with reinit.
                session = NativeUtilities.StartSession(options);
            }
            // A previous abort is cleared so the new transfer is not cut short at once.
            abort = false;
            if (fileAccess == FileAccess.Read)
            {
                OpenForReading(offset, length);
            }
            else
            {
                OpenForWriting();
            }
            isReady = true;
        }

        private void OpenForWriting()
        {
            ObjectName name = new ObjectName();
            name.FileSpace = GetFileSpace(options);
            name.HighLevel = GetHighLevel(options);
            name.LowLevel = GetLowLevel(options);
            name.ObjectType = 1;
            if (name.LowLevel == null)
            {
                throw new TsmInvalidOperationException("The TSM options name no object (low-level name).");
            }

            ExtendedRecord fileSpace = new ExtendedRecord();
            fileSpace.Length = RecordVersion;
            fileSpace.Name = name.FileSpace;
            fileSpace.Path = TSMConstants.ProductName;
            // The already-registered code is accepted, so writing into an existing file space goes
            // on.
            NativeUtilities.Check(TsmApi.RegisterFs(session, ref fileSpace), session, m => new TsmFilespaceRegistrationException(m), TsmApi.ResultFileSpaceAlreadyRegistered);
            NativeUtilities.Check(TsmApi.BeginTxn(session), session, m => new TsmBeginTransactionException(m));
            // Set right after the transaction begins, so CloseDevice still ends the transaction
            // when binding or sending the object throws.
            sending = true;

            NodeInfoRecord managementClass = new NodeInfoRecord();
            managementClass.Length = RecordVersion;
            NativeUtilities.Check(TsmApi.BindMc(session, ref name, SendType.Backup, ref managementClass), session, m => new TsmBindManagementClassException(m));

            ObjectDescriptor attributes = new ObjectDescriptor();
            attributes.Length = RecordVersion;
            attributes.Name = string.Empty;
            object estimate = options[TSMOption.EstimatedObjectSize];
            // The estimate may be any type Convert can turn into an unsigned number; when absent,
            // 0 is passed.
            attributes.Key = estimate == null ? 0UL : Convert.ToUInt64(estimate);
            attributes.Text = backupSetDescription;
            // Length2 carries the description's length in characters, 0 when there is none.
            attributes.Length2 = (ushort)(backupSetDescription == null ? 0 : backupSetDescription.Length);
            attributes.Path = options[TSMOption.ManagementClass] as string;
            NativeUtilities.Check(TsmApi.SendObj(session, SendType.Backup, IntPtr.Zero, ref name, ref attributes, IntPtr.Zero), session, m => new TsmSendObjectException(m));
            // Write fills this block and SendBlock empties it.
            block = new byte[TSMConstants.BlockSizeBytes];
            blockCount = 0;
        }

        private void OpenForReading(ulong offset, ulong length)
        {
            ulong? id = GetObjectId(options);
            string lowLevel = GetLowLevel(options);
            // With an id set, the query is told so by its third argument and the match is by id
            // alone; without one, the object state decides. When several objects match, the last
            // in query order is read.
            List<QueryResponseBackupData> found = Query.GetBackupObjects(session, options, id.HasValue);
            found = found.FindAll(o => id.HasValue ? (ulong)o.objId == id.Value : o.objState == 1);
            if (found.Count == 0)
            {
                throw new TsmObjectNotFoundException(string.Format("The TSM server has no backup object {0}{1}.",
                    GetHighLevel(options) + lowLevel, id.HasValue ? " with id " + id.Value : string.Empty));
            }
            current = found[found.Count - 1];

            // One allocation holds the object id followed at once by the range record; list.Handle
            // and list.Parent point at these two parts.
            getList = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TsmObjectId)) + Marshal.SizeOf(typeof(RangeRecord)));
            IntPtr range = getList + Marshal.SizeOf(typeof(TsmObjectId));
            Marshal.StructureToPtr(current.objId, getList, false);
            RangeRecord part = new RangeRecord();
            part.Length = RecordVersion;
            part.Start = offset;
            // End carries the length, not an end offset; Open and Reposition pass 0 for the rest
            // of the object.
            part.End = length;
            Marshal.StructureToPtr(part, range, false);
            HandleRecord list = new HandleRecord();
            list.Length = RecordVersion;
            list.Flags = 1;
            list.Handle = getList;
            list.Parent = range;
            // One object is requested. getting is set only after this call succeeds, so a failure
            // here leaves EndGetData uncalled, while FreeMemory in CloseDevice still releases
            // getList.
            NativeUtilities.Check(TsmApi.BeginGetData(session, 1, Melretro.SQLsafe.Shared.Tape.TSM.GetType.Backup, ref list), session, m => new TsmBeginGetDataException(m));
            getting = true;

            dataBuffer = Marshal.AllocHGlobal(TSMConstants.BlockSizeBytes);
            SizedHeader data = NewDataBlock();
            // Both "more data" and "finished" count as success; TakeData keeps which one came
            // back, so Read knows whether to fetch again.
            short rc = NativeUtilities.Check(TsmApi.GetObj(session, ref current.objId, ref data), session, m => new TsmGetObjectException(m), MoreData, Finished);
            gotObject = true;
            TakeData(rc, data);
        }

        private SizedHeader NewDataBlock()
        {
            SizedHeader data = new SizedHeader();
            data.Size = RecordVersion;
            // Here Flags gives the buffer's capacity; the API reports how many bytes it filled in
            // Mask, which TakeData reads.
            data.Flags = (uint)TSMConstants.BlockSizeBytes;
            data.Handle = dataBuffer;
            return data;
        }

        private void TakeData(short rc, SizedHeader data)
        {
            // Example: a 100-byte object read into a larger buffer comes back as Finished with
            // Mask 100, so Read copies those 100 bytes and then stops.
            bufferCount = (int)data.Mask;
            bufferOffset = 0;
            moreData = rc == MoreData;
        }

        internal override void Write(byte[] buffer, int offset, int size)
        {
            try
            {
                if (!sending)
                {
                    throw new TsmInvalidOperationException(TSMConstants.NotOpenedForWritingMessage);
                }
                // Once abort is set, the rest of the input is dropped without error.
                while (size > 0 && !abort)
                {
                    int count = Math.Min(size, block.Length - blockCount);
                    Buffer.BlockCopy(buffer, offset, block, blockCount, count);
                    blockCount += count;
                    offset += count;
                    size -= count;
                    if (blockCount == block.Length)
                    {
                        // A full block is sent at once, so no more than one block waits in memory;
                        // the last partial block waits for Flush or CloseDevice.
                        SendBlock();
                    }
                }
            }
            catch (Exception x)
            {
                // Errors are recorded instead of thrown; WriteSegment and CloseDevice check
                // LastError afterward.
                RecordError(x);
            }
        }

        internal override int WriteSegment(MemorySegment segment, int size)
        {
            // At most the segment's size is copied; the result is 0 whenever LastError is set
            // after the write.
            byte[] data = new byte[Math.Min(size, segment.Size)];
            Marshal.Copy(segment.Ptr, data, 0, data.Length);
            Write(data, 0, data.Length);
            return LastError == null ? data.Length : 0;
        }

        /// <summary>Sends the bytes gathered in the block.</summary>
        private void SendBlock()
        {
            if (blockCount == 0)
            {
                return;
            }
            // The block is pinned only for the call, so the API sees a fixed address.
            GCHandle pinned = GCHandle.Alloc(block, GCHandleType.Pinned);
            try
            {
                SizedHeader data = new SizedHeader();
                data.Size = RecordVersion;
                data.Flags = (uint)blockCount;
                data.Handle = pinned.AddrOfPinnedObject();
                NativeUtilities.Check(TsmApi.SendData(session, ref data), session, m => new TsmSendDataException(m));
                // blockCount resets only after a successful send; a failed send throws and leaves
                // the bytes counted.
                blockCount = 0;
            }
            finally
            {
                pinned.Free();
            }
        }

        internal override int Read(byte[] buffer, int offset, int size)
        {
            if (!getting)
            {
                throw new TsmInvalidOperationException(TSMConstants.NotOpenedForReadingMessage);
            }
            int read = 0;
            // A request spans chunk boundaries: when the buffer is drained and more data was
            // reported, the next chunk is fetched and the loop goes on; after the last chunk,
            // fewer bytes come back, and 0 at the end.
            while (read < size && !abort)
            {
                if (bufferOffset == bufferCount)
                {
                    if (!moreData)
                    {
                        break;
                    }
                    SizedHeader data = NewDataBlock();
                    TakeData(NativeUtilities.Check(TsmApi.GetData(session, ref data), session, m => new TsmGetDataException(m), MoreData, Finished), data);
                    continue;
                }
                // Example: size 10 with 4 bytes left in the buffer copies 4, then fetches the next
                // chunk for the other 6.
                int count = Math.Min(size - read, bufferCount - bufferOffset);
                Marshal.Copy(dataBuffer + bufferOffset, buffer, offset + read, count);
                bufferOffset += count;
                read += count;
            }
            return read;
        }

        /// <summary>Goes back to the start of the object and on to byte position of it (reading only).</summary>
        internal override void Reposition(int position)
        {
            // The transfer ends without ending the session, then a new get starts with the range
            // beginning at position.
            CloseDevice(false);
            OpenRange((ulong)position, 0);
        }

        /// <summary>Sends what the block holds.</summary>
        internal override void Flush()
        {
            if (sending)
            {
                SendBlock();
            }
        }

        /// <summary>
        /// Ends the transfer: a written object is committed (or, after an abort, taken back); with
        /// reinit the session ends too.
        /// </summary>
        internal override void CloseDevice(bool reinit)
        {
            isReady = false;
            try
            {
                if (sending)
                {
                    sending = false;
                    // The last partial block is sent only when the object is to be committed.
                    if (!abort && LastError == null)
                    {
                        SendBlock();
                    }
                    // EndSendObj runs even after an abort, so the transaction can then be ended
                    // with an abort vote.
                    NativeUtilities.Check(TsmApi.EndSendObj(session), session, m => new TsmEndSendObjectException(m));
                    ushort reason = 0;
                    bool commit = !abort && LastError == null;
                    NativeUtilities.Check(TsmApi.EndTxn(session, commit ? TsmApi.VoteCommit : TsmApi.VoteAbort, ref reason), session, m => new TsmEndTransactionException(m));
                    // EndTxn can succeed and still return a nonzero reason; for a commit vote that
                    // becomes an exception.
                    if (commit && reason != 0)
                    {
                        throw new TsmEndTransactionException(string.Format("The TSM server did not commit the object {0} (reason {1}).", GetStorageIdentifier(), reason));
                    }
                }
                if (getting)
                {
                    getting = false;
                    // EndGetObj runs only when tsmGetObj succeeded; EndGetData follows whenever a
                    // get was begun.
                    if (gotObject)
                    {
                        gotObject = false;
                        NativeUtilities.Check(TsmApi.EndGetObj(session), session, m => new TsmEndGetObjectException(m));
                    }
                    NativeUtilities.Check(TsmApi.EndGetData(session), session, m => new TsmEndGetDataException(m));
                }
            }
            finally
            {
                // The unmanaged buffers are released even when ending the transfer throws; the
                // session itself ends only with reinit.
                FreeMemory();
                if (reinit && session != null)
                {
                    NativeUtilities.EndSession(session);
                    session = null;
                }
            }
        }

        private void FreeMemory()
        {
            if (dataBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(dataBuffer);
                dataBuffer = IntPtr.Zero;
            }
            if (getList != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(getList);
                getList = IntPtr.Zero;
            }
            // The block is dropped; OpenForWriting allocates a fresh one.
            block = null;
            bufferCount = bufferOffset = 0;
        }

        /// <summary>Where the archive was read from: the object's server, node, names, id and insert date.</summary>
        internal override IEnumerable<SQLSAFE_ATTRIBUTE_INFO> GetExtendedAttributes()
        {
            List<SQLSAFE_ATTRIBUTE_INFO> result = new List<SQLSAFE_ATTRIBUTE_INFO>();
            // Server and node come from the session, so they appear only while a session is held.
            if (session != null)
            {
                result.Add(new SQLSAFE_ATTRIBUTE_INFO("TSM Server", session.Info.ServerAddress));
                result.Add(new SQLSAFE_ATTRIBUTE_INFO("TSM Node", session.Info.NodeName));
            }
            // The object details appear only after a read chose an object; until then current's
            // name fields are null.
            if (current.objName.LowLevel != null)
            {
                result.Add(new SQLSAFE_ATTRIBUTE_INFO("TSM File Space", current.objName.FileSpace));
                result.Add(new SQLSAFE_ATTRIBUTE_INFO("TSM High Level", current.objName.HighLevel));
                result.Add(new SQLSAFE_ATTRIBUTE_INFO("TSM Low Level", current.objName.LowLevel));
                result.Add(new SQLSAFE_ATTRIBUTE_INFO("TSM Object ID", current.objId.ToString()));
                result.Add(new SQLSAFE_ATTRIBUTE_INFO("TSM Insert Date", NativeUtilities.ConvertTsmDate(current.insDate).ToString("s")));
            }
            return result;
        }
    }
}
