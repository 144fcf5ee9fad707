/*
 * Registers and removes .NET Remoting server channels for a service, and offers small helpers for
 * forcing garbage collection and naming threads. RegisterServerChannel can add up to three
 * channels. An IPC channel is added when RemotingHelper.IpcServerChannelShared is set. For a
 * positive port it also adds two TCP channels: one on port+1 named name+"+Open" with no channel
 * security, and one on port named name that is encrypted and signed. UnregisterServerChannel looks
 * up channels by those same two TCP names and removes whichever are present.
 */
using System;
using System.Security.AccessControl;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace Melretro.SQLsafe.Shared.Service
{
    public static class ServiceHelper
    {
        /// <summary>
        /// Held by ForceGarbageCollect so that concurrent callers run the collect/finalize/collect
        /// sequence one at a time.
        /// </summary>
        private static readonly object gcLockObj = new object();
        private static readonly System.Random rnd = new System.Random();

        public static void RegisterServerChannel(string name, int port)
        {
            System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider serverProv = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
            // TypeFilterLevel.Low limits the binary formatter to a basic set of deserializable
            // types. This provider goes to the IPC channel only; the secure TCP channel gets its
            // own.
            serverProv.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

            //Register an IPC server channel so we can actually talk to this service.
            if (RemotingHelper.IpcServerChannelShared)
            {
            Hashtable props = new Hashtable();
            props["portName"] = name;
            // exclusiveAddressUse false lets the named pipe be opened again rather than claimed by
            // this channel alone. authorizedGroup limits which accounts may connect.
            props["exclusiveAddressUse"] = false;
            props["authorizedGroup"] = RemotingHelper.EveryoneGroupName;
            props["secure"] = true;
            props["protectionLevel"] = System.Net.Security.ProtectionLevel.EncryptAndSign;
            IpcServerChannel ipcChannel = new IpcServerChannel(props, serverProv);
            // The second argument (ensureSecurity) comes from
            // RemotingHelper.ChannelSecuritySupported.
            ChannelServices.RegisterChannel(ipcChannel, RemotingHelper.ChannelSecuritySupported);
            }

            //Register an open TCP channel of the form "<name>+Open" and a secure TCP channel "<name>".
            if (port > 0)
            {
                // A port of zero or less skips both TCP channels. For example, port 5000 puts the
                // secure channel on 5000 and the open channel on 5001.
                System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider openServerProv = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
                openServerProv.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

                System.Collections.Hashtable tcpProps1 = new System.Collections.Hashtable();
                tcpProps1["machineName"] = System.Environment.MachineName;
                tcpProps1["name"] = name + "+Open";
                tcpProps1["port"] = port + 1;
                // ensureSecurity is false here, so this channel accepts unauthenticated calls.
                ChannelServices.RegisterChannel(new System.Runtime.Remoting.Channels.Tcp.TcpServerChannel(tcpProps1, openServerProv), false);

                System.Collections.Hashtable tcpProps = new System.Collections.Hashtable();
                tcpProps["machineName"] = System.Environment.MachineName;
                tcpProps["name"] = name;
                tcpProps["port"] = port;
                tcpProps["secure"] = true;
                tcpProps["protectionLevel"] = System.Net.Security.ProtectionLevel.EncryptAndSign;
                // With impersonate false, calls run under the service's identity, not the
                // caller's.
                tcpProps["impersonate"] = false;
                // A fresh provider is built for this channel instead of reusing the one handed to
                // the IPC channel.
                serverProv = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low };
                System.Runtime.Remoting.Channels.Tcp.TcpServerChannel tcpChannel1 = new TcpServerChannel(tcpProps, serverProv);
                ChannelServices.RegisterChannel(tcpChannel1, RemotingHelper.ChannelSecuritySupported);
            }
        }

        public static void UnregisterServerChannel(string channelName)
        {
            var serverChannel =
                System.Runtime.Remoting.Channels.ChannelServices.GetChannel(channelName);
            // GetChannel returns null for an unregistered name, so a missing channel is skipped
            // and no exception is raised.
            if (serverChannel != null)
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(serverChannel);

            serverChannel =
                System.Runtime.Remoting.Channels.ChannelServices.GetChannel(channelName + "+Open");

            if (serverChannel != null)
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(serverChannel);
        }

        public static void ForceGarbageCollect()
        {
            lock (gcLockObj)
            {
                // Collecting, waiting for finalizers, then collecting again reclaims objects that
                // only became unreachable after their finalizers ran.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Attempts to name the current thread.
        /// </summary>
        public static void NameRemotingThread(string ident)
        {
            NameRemotingThread(ident, Thread.CurrentThread);
        }

        public static void NameRemotingThread(string ident, Thread thread)
        {
            // Only unnamed threads are renamed, because Thread.Name can be assigned once and a
            // second assignment throws.
            if (thread.Name == null)
            {
                thread.Name = GetRemotingThreadName(ident);
            }
        }

        /// <summary>
        /// Returns ident unchanged.
        /// </summary>
        public static string GetRemotingThreadName(string ident)
        {
            return ident;
        }
    }
}
