/*
 * Watches one registry key for changes on a background thread and raises RegChanged each time it
 * changes, or Error when watching fails. On Windows the thread blocks on advapi32 change
 * notifications; elsewhere it takes a text snapshot of the key every two seconds and compares it
 * with the last one. Start creates the thread, and StopMonitoring signals disposeEvent and joins
 * it. The handler fields and watchThread are guarded by syncRoot, and handlers are invoked outside
 * that lock. The GetHandleKey overloads turn a hive or a full key name into a predefined handle,
 * and GetHive maps that handle back to a managed base key for polling.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared
    {
    public static partial class RegistrySettings
        {
        private sealed partial class RegistryChangeMonitor
            {
            /// <summary>
            /// How often the key is compared with its last state where the registry gives no change
            /// notification (Mono's registry is kept in files and has no RegNotifyChangeKeyValue).
            /// </summary>
            private const int PollIntervalMilliseconds = 2000;

            /// <summary>
            /// Raised on the watch thread when the key (or, with a sub-tree watch, a key below it)
            /// changes, unless the monitor is paused.
            /// </summary>
            public event EventHandler RegChanged
                {
                // Subscriptions take syncRoot so that they do not race with the watch thread,
                // which copies the handler under the same lock before it invokes it.
                add { lock (syncRoot) { RegChangedHandler += value; } }
                remove { lock (syncRoot) { RegChangedHandler -= value; } }
                }

            /// <summary>
            /// Raised on the watch thread when watching fails; the watch thread then ends.
            /// </summary>
            public event ErrorEventHandler Error
                {
                add { lock (syncRoot) { ErrorHandler += value; } }
                remove { lock (syncRoot) { ErrorHandler -= value; } }
                }

            /// <summary>
            /// Starts watching on a background thread named <paramref name="threadName"/>. Does nothing
            /// when the monitor is already watching.
            /// </summary>
            public void Start(string threadName)
                {
                // The disposed check and the thread creation happen under one lock, so two
                // concurrent Start calls create at most one thread.
                lock (syncRoot)
                    {
                    if (disposed)
                        throw new ObjectDisposedException(GetType().Name);
                    if (watchThread != null)
                        return;

                    // Clears the signal left by an earlier StopMonitoring; otherwise the new
                    // thread would see disposeEvent set and end at once.
                    disposeEvent.Reset();
                    watchThread = new Thread(MonitorThread);
                    watchThread.Name = threadName;
                    // A background thread does not keep the process alive if StopMonitoring is
                    // never called.
                    watchThread.IsBackground = true;
                    watchThread.Start();
                    }
                }

            /// <summary>
            /// Stops watching and waits for the watch thread to end (unless called from that thread).
            /// </summary>
            public void StopMonitoring()
                {
                Thread thread;
                lock (syncRoot)
                    {
                    thread = watchThread;
                    // Clearing watchThread under the lock lets a later Start create a fresh
                    // thread, and it makes a second StopMonitoring call return early.
                    watchThread = null;
                    if (thread == null)
                        return;
                    disposeEvent.Set();
                    }

                // The join happens outside syncRoot because the watch thread takes that lock to
                // raise its events. It is skipped when a RegChanged or Error handler stops the
                // monitor, because a thread that joins itself would block forever.
                if (thread != Thread.CurrentThread)
                    thread.Join();
                }

            private static bool HasChangeNotification
                {
                get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
                }

            private void MonitorThread()
                {
                try
                    {
                    if (HasChangeNotification)
                        WatchByNotification();
                    else
                        WatchByPolling();
                    }
                catch (Exception e)
                    {
                    // Any exception ends the thread here after it is reported, so a failing watch
                    // stops rather than retrying.
                    OnError(e);
                    }
                }

            /// <summary>Waits for advapi32 change notifications until the monitor is stopped.</summary>
            private void WatchByNotification()
                {
                IntPtr registryKey;
                // KEY_NOTIFY is the right that RegNotifyChangeKeyValue needs; the open handle is
                // used only for waiting.
                int result = RegOpenKeyEx(hKey, keyName, 0, STANDARD_RIGHTS_READ | KEY_QUERY_VALUE | KEY_NOTIFY, out registryKey);
                if (result != 0)
                    throw new Win32Exception(result);

                try
                    {
                    using (AutoResetEvent changed = new AutoResetEvent(false))
                        {
                        WaitHandle[] handles = new WaitHandle[] { changed, disposeEvent };
                        while (true)
                            {
                            // With asynchronous mode (true), each call signals the event once and
                            // then returns, so the notification has to be registered again on
                            // every pass through the loop.
                            result = RegNotifyChangeKeyValue(registryKey, watchSubTree, watchFilter, changed.SafeWaitHandle, true);
                            if (result != 0)
                                throw new Win32Exception(result);

                            // WaitAny returns the lowest signalled index. A change (0) that is
                            // pending when the monitor stops is therefore still raised, and the
                            // next wait then returns 1 and ends the loop.
                            if (WaitHandle.WaitAny(handles) != 0)
                                break;
                            OnRegChanged();
                            }
                        }
                    }
                finally
                    {
                    // Runs on a normal stop and also when a Win32Exception leaves the loop, so the
                    // key handle is always released.
                    RegCloseKey(registryKey);
                    }
                }

            /// <summary>Compares the key with its last state at an interval until the monitor is stopped.</summary>
            private void WatchByPolling()
                {
                // The first snapshot is the baseline, so changes made before watching starts are
                // never reported. Changes that are undone between two polls are not seen either.
                string last = TakeSnapshot();
                // WaitOne returns true only when disposeEvent is set, which ends polling; a
                // timeout returns false and triggers the next comparison.
                while (!disposeEvent.WaitOne(PollIntervalMilliseconds))
                    {
                    string current = TakeSnapshot();
                    if (current != last)
                        {
                        last = current;
                        OnRegChanged();
                        }
                    }
                }

            /// <summary>
            /// The watched part of the key as text: its values (with the Value filter), its sub-key names
            /// (with the Key filter), and with a sub-tree watch the same for every key below it. A key that
            /// does not exist gives an empty string.
            /// </summary>
            private string TakeSnapshot()
                {
                RegistryKey hive = GetHive(hKey);
                // Only GetHive's six hives can be polled. HKEY_DYN_DATA gives null here, so every
                // snapshot of it is empty and never differs from the last.
                if (hive == null)
                    return string.Empty;

                StringBuilder snapshot = new StringBuilder();
                if (string.IsNullOrEmpty(keyName))
                    {
                    AppendSnapshot(hive, snapshot);
                    return snapshot.ToString();
                    }

                using (RegistryKey key = hive.OpenSubKey(keyName, false))
                    {
                    // A missing key snapshots as empty. If the key is created or deleted, the text
                    // changes between empty and filled, so that is reported as a change.
                    if (key == null)
                        return string.Empty;
                    AppendSnapshot(key, snapshot);
                    return snapshot.ToString();
                    }
                }

            private void AppendSnapshot(RegistryKey key, StringBuilder snapshot)
                {
                // Each key writes its full name in brackets first. Two sub-keys with equal
                // contents then still give different text, and with a sub-tree watch a change of
                // depth shows as well.
                snapshot.Append('[').Append(key.Name).Append(']').Append('\n');

                if ((watchFilter & RegistryChangeFilter.Value) != 0)
                    {
                    string[] names = key.GetValueNames();
                    // Names are sorted case-insensitively, so enumeration order cannot make two
                    // snapshots of an unchanged key differ.
                    Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                    foreach (string name in names)
                        {
                        snapshot.Append(name).Append('=');
                        // Expandable strings are read unexpanded, so a change in an environment
                        // variable does not count as a change of the key.
                        AppendValue(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), snapshot);
                        snapshot.Append('\n');
                        }
                    }

                // Sub-key names are read even without the Key filter, because a sub-tree walk
                // needs them.
                string[] subKeyNames = key.GetSubKeyNames();
                Array.Sort(subKeyNames, StringComparer.OrdinalIgnoreCase);
                if ((watchFilter & RegistryChangeFilter.Key) != 0)
                    snapshot.Append("keys=").Append(string.Join("|", subKeyNames)).Append('\n');

                if (watchSubTree)
                    {
                    foreach (string subKeyName in subKeyNames)
                        {
                        using (RegistryKey subKey = key.OpenSubKey(subKeyName, false))
                            {
                            // A sub-key deleted between listing and opening gives null and is
                            // skipped.
                            if (subKey != null)
                                AppendSnapshot(subKey, snapshot);
                            }
                        }
                    }
                }

            private static void AppendValue(object value, StringBuilder snapshot)
                {
                // For example, bytes 1 and 2 become "01-02", and the int 5 becomes "Int32:5". The
                // type name keeps "5" as a string apart from 5 as a number, and a null value adds
                // nothing after "=".
                if (value is byte[])
                    snapshot.Append(BitConverter.ToString((byte[])value));
                else if (value is string[])
                    snapshot.Append(string.Join("\u0001", (string[])value));
                else if (value != null)
                    snapshot.Append(value.GetType().Name).Append(':').Append(value);
                }

            private void OnRegChanged()
                {
                EventHandler handler;
                lock (syncRoot)
                    {
                    handler = RegChangedHandler;
                    }
                // A change seen while paused is dropped rather than queued, and polling has
                // already moved its baseline past it.
                if (!paused && handler != null)
                    handler(this, EventArgs.Empty);
                }

            private void OnError(Exception e)
                {
                ErrorEventHandler handler;
                lock (syncRoot)
                    {
                    handler = ErrorHandler;
                    }
                // With no Error subscriber, the failure goes to the debug log instead.
                if (handler != null)
                    handler(this, new ErrorEventArgs(e));
                else
                    Logger.Debug("Registry change monitoring of " + keyName + " stopped.", e);
                }

            /// <summary>The predefined handle of <paramref name="hive"/>.</summary>
            private static IntPtr GetHandleKey(RegistryHive hive)
                {
                switch (hive)
                    {
                    case RegistryHive.ClassesRoot: return HKEY_CLASSES_ROOT;
                    case RegistryHive.CurrentUser: return HKEY_CURRENT_USER;
                    case RegistryHive.LocalMachine: return HKEY_LOCAL_MACHINE;
                    case RegistryHive.Users: return HKEY_USERS;
                    case RegistryHive.PerformanceData: return HKEY_PERFORMANCE_DATA;
                    case RegistryHive.CurrentConfig: return HKEY_CURRENT_CONFIG;
                    case RegistryHive.DynData: return HKEY_DYN_DATA;
                    // Any RegistryHive value outside the seven listed throws.
                    default: throw new ArgumentOutOfRangeException("hive");
                    }
                }

            /// <summary>
            /// Splits a full key name such as "HKEY_LOCAL_MACHINE\Software\Microsoft" (or "HKLM\...") into
            /// the handle of its hive and the sub-key name below it.
            /// </summary>
            private static IntPtr GetHandleKey(string name, out string subKeyName)
                {
                int slash = name.IndexOf('\\');
                // Only the hive part is matched case-insensitively. For example, "hklm\Software\X"
                // gives HKEY_LOCAL_MACHINE with the sub-key "Software\X", and "HKCU" alone gives
                // an empty sub-key name, which means the hive itself.
                string hiveName = (slash < 0 ? name : name.Substring(0, slash)).ToUpperInvariant();
                subKeyName = slash < 0 ? string.Empty : name.Substring(slash + 1);

                switch (hiveName)
                    {
                    case "HKEY_CLASSES_ROOT": case "HKCR": return HKEY_CLASSES_ROOT;
                    case "HKEY_CURRENT_USER": case "HKCU": return HKEY_CURRENT_USER;
                    case "HKEY_LOCAL_MACHINE": case "HKLM": return HKEY_LOCAL_MACHINE;
                    case "HKEY_USERS": case "HKU": return HKEY_USERS;
                    case "HKEY_PERFORMANCE_DATA": return HKEY_PERFORMANCE_DATA;
                    case "HKEY_CURRENT_CONFIG": case "HKCC": return HKEY_CURRENT_CONFIG;
                    case "HKEY_DYN_DATA": return HKEY_DYN_DATA;
                    // Performance data and dyn data have no short form here.
                    default: throw new ArgumentException("The registry hive of '" + name + "' is not recognized.", "name");
                    }
                }

            /// <summary>The managed base key of a predefined hive handle.</summary>
            private static RegistryKey GetHive(IntPtr handle)
                {
                if (handle == HKEY_CLASSES_ROOT) return Registry.ClassesRoot;
                if (handle == HKEY_CURRENT_USER) return Registry.CurrentUser;
                if (handle == HKEY_LOCAL_MACHINE) return Registry.LocalMachine;
                if (handle == HKEY_USERS) return Registry.Users;
                if (handle == HKEY_PERFORMANCE_DATA) return Registry.PerformanceData;
                if (handle == HKEY_CURRENT_CONFIG) return Registry.CurrentConfig;
                return null;
                }
            }
        }
    }
