/*
 * Wraps a System.IO.Stream as a backup pipeline stage; the holder owns the stream, and disposing
 * the holder disposes it.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared.Licensing;
using ManualResetEventSlim = Melretro.SQLsafe.Shared.ManualResetEventSlim;

namespace BackupTasks
{
    #region StreamHolder
    sealed partial class StreamHolder : Backup.IBackupStream, IDisposable
    {
        readonly System.IO.Stream _stream;

        /// <summary>
        /// The stream is stored without a null check.
        /// </summary>
        public StreamHolder( System.IO.Stream stream )
        {
            _stream = stream;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }

	#endregion //StreamHolder
}
