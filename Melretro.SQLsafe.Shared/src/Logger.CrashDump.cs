using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
    public static partial class Logger {
        private sealed partial class NativeDumpMethods {
            /// <summary>
            /// Writes a minidump of this process to <paramref name="path"/>. The dump is written from a
            /// separate thread, so the calling (failing) thread is captured in a stopped state. Returns
            /// false when no dump could be written, for example where DbgHelp.dll does not exist.
            /// </summary>
            public static bool WriteDump(string path, DumpType options) {
                NativeDumpMethods dumper = new NativeDumpMethods();
                dumper._context.Filename = path;
                dumper._context.Options = options;
                try {
                    dumper._thread = GetCurrentThreadId();
                } catch (Exception) {
                    dumper._thread = Thread.CurrentThread.ManagedThreadId;
                }

                Thread worker = new Thread(dumper.Write);
                worker.Name = "Crash dump";
                worker.Start();
                worker.Join();
                return dumper._result.Success;
            }

            private void Write() {
                _result.Thread = _thread;
                _result.Success = false;
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(_context.Filename));
                    using (FileStream file = new FileStream(_context.Filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None)) {
                        Process process = Process.GetCurrentProcess();
                        _result.Handle = file.SafeFileHandle.DangerousGetHandle();
                        _result.Success = MiniDumpWriteDump(process.Handle, process.Id, _result.Handle,
                            _context.Options, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    }
                } catch (Exception) {
                    _result.Success = false;
                }

                if (!_result.Success) {
                    try {
                        if (File.Exists(_context.Filename))
                            File.Delete(_context.Filename);
                    } catch (Exception) {
                    }
                }
            }
        }
    }
}
