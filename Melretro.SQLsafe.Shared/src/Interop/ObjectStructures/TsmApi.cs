/*
 * Declares the constants and native entry points that the TSM code uses to call the 64-bit TSM API
 * library through platform invoke. Each import maps a managed name to one exact exported function.
 * Every import except QueryApiVersionEx returns a short result code, and 0 means success, as
 * StartSession and NativeUtilities.Check treat it. The unsigned session handle that InitEx writes
 * is passed to each per-session call until Terminate ends the session. On StartSession's full
 * path, QueryApiVersionEx and SetUp, which take no session, run before InitEx.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Interop.NodeStructures;
using Interop.QueryStructures;
using Interop.SessionStructures;
using Interop.UnionStructures;

namespace Interop.ObjectStructures
{
    internal sealed class TsmApi
    {
        #region constant definitions
        /// <summary>
        /// DefaultFlags takes its value from LegacyOptionNone, so changing LegacyOptionNone changes
        /// both.
        /// </summary>
        internal const int LegacyOptionNone = 0;
        internal const int DefaultFlags = LegacyOptionNone;

        /// <summary>
        /// Non-zero result codes that callers may accept as outcomes rather than failures, for
        /// example by passing them to NativeUtilities.Check, which then returns them instead of
        /// throwing.
        /// </summary>
        internal const int ResultFinished = 121;

        internal const int ResultFileSpaceAlreadyRegistered = 2062;

        internal const int ResultMoreData = 2200;

        internal const int MaxRetryCount = 5;

        internal const int TwoByteLimit = 2;

        internal const int TwoSegmentCount = 2;

        internal const int ZeroIndex = 0;

        internal const int TwoStepFlag = 2;

        internal const int BufferSize1024 = 1024;

        internal const int MaxNameLength255 = 255;

        internal const int ShortTimeoutSeconds = 30;

        internal const int ShortTimeoutSecondsAlt = 30;

        internal const int NameBufferSize64 = 64;

        internal const int LargeBufferSize1024 = 1024;

        internal const int HashBufferSize32 = 32;

        internal const int DataBufferSize1024 = 1024;

        internal const int PageBufferSize256 = 256;

        internal const int MaxPathLength255 = 255;

        internal const int MaxObjectCount500 = 500;

        internal const int ObjectNameSize64 = 64;

        internal const int ObjectDescSize32 = 32;

        internal const int BlockBufferSize1024 = 1024;

        internal const int SmallBufferSize16 = 16;

        internal const int MediumBufferSize64 = 64;

        internal const int RetryTimeoutSeconds = 30;

        internal const int RetryTimeoutSecondsAlt = 30;

        internal const int OneFlag = 1;

        internal const int OneFlagAlt = 1;

        internal const int TwoFlag = 2;

        /// <summary>
        /// VoteCommit and VoteAbort are bytes, the same type as EndTxn's second argument.
        /// </summary>
        internal const byte VoteCommit = 1;

        internal const byte VoteAbort = 2;

        internal const byte ByteMaxValue = 255;

        internal const int OneCount = 1;

        internal const int ZeroCount = 0;

        internal const int OneStep = 1;

        internal const int FourCount = 4;

        internal const int FourCountAlt = 4;

        internal const int TwoCount = 2;

        internal const int OneIndex = 1;

        internal const int TwoIndex = 2;

        internal const int TwoIndexAlt = 2;

        internal const int TwoIndexThird = 2;

        internal const int FiveCount = 5;

        internal const int OneMarker = 1;

        internal const int FourMarker = 4;

        internal const int TwoMarker = 2;

        internal const int ThreeMarker = 3;

        internal const int OneOption = 1;

        internal const int ThreeOption = 3;

        internal const int OneSetting = 1;

        internal const int OneSettingAlt = 1;

        internal const int OneSettingThird = 1;
        #endregion

        #region DLL Imports
        /// <summary>
        /// Fills the caller's TsmSessionInfo in place; StartSession sets its SessionVersion field
        /// before calling.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmQuerySessInfo", ExactSpelling = true, SetLastError = true)]
        internal static extern short QuerySessInfo(uint session, ref TsmSessionInfo p1);

        /// <summary>
        /// Has no result code, so InitializeLibrary judges the outcome only from the fields written
        /// into the record.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmQueryApiVersionEx", ExactSpelling = true, SetLastError = true)]
        internal static extern void QueryApiVersionEx(ref ApiVersion version);

        /// <summary>
        /// CharSet.Unicode marshals the StringBuilder as a wide-character buffer that the native
        /// side writes into; callers size it at 256 characters and do not check the returned code.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmRCMsg", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern short RcMessage(uint session, short p1, 
            System.Text.StringBuilder p2);

        /// <summary>
        /// The handle is passed by reference because the native call writes the new session's
        /// handle into it; on a non-zero result NativeUtilities still passes that value to
        /// Terminate.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmInitEx", ExactSpelling = true, SetLastError = true)]
        internal static extern short InitEx(ref uint session, ref SessionInfo p1, ref NodeInfo p2);

        /// <summary>
        /// SuppressUnmanagedCodeSecurity skips the runtime's unmanaged-code permission stack walk
        /// for this call under .NET Framework code access security.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmTerminate", ExactSpelling = true, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern short Terminate(uint session);

        /// <summary>
        /// CreateOptionsEnvFile passes 1 for the int argument and puts the options file path in the
        /// record.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmSetUp", ExactSpelling = true, SetLastError = true)]
        internal static extern short SetUp(int multiThreaded, ref LargeStringRecord p1);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmRegisterFS", ExactSpelling = true, SetLastError = true)]
        internal static extern short RegisterFs(uint session, ref ExtendedRecord p1);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmBeginTxn", ExactSpelling = true, SetLastError = true)]
        internal static extern short BeginTxn(uint session);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmBindMC", ExactSpelling = true, SetLastError = true)]
        internal static extern short BindMc(uint session, ref ObjectName p1, SendType p2, ref NodeInfoRecord p3);

        /// <summary>
        /// The two IntPtr parameters are marshalled as raw pointers, so the caller owns any memory
        /// they point to and must keep it valid for the whole call.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmSendObj", ExactSpelling = true, SetLastError = true)]
        internal static extern short SendObj(uint session, SendType p1, IntPtr p2, ref ObjectName p3, 
            ref ObjectDescriptor p4, IntPtr p5);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmSendData", ExactSpelling = true, SetLastError = true)]
        internal static extern short SendData(uint session, ref SizedHeader p1);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmEndSendObj", ExactSpelling = true, SetLastError = true)]
        internal static extern short EndSendObj(uint session);

        /// <summary>
        /// ResultUnion is passed by value, unlike the records that the other calls take by
        /// reference.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmDeleteObj", ExactSpelling = true, SetLastError = true)]
        internal static extern short DeleteObj(uint session, TsmDeleteType p1, ResultUnion p2);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmEndTxn", ExactSpelling = true, SetLastError = true)]
        internal static extern short EndTxn(uint session, byte p1, ref ushort p2);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmBeginGetData", ExactSpelling = true, SetLastError = true)]
        internal static extern short BeginGetData(uint session, byte p1, Melretro.SQLsafe.Shared.Tape.TSM.GetType p2, ref HandleRecord p3);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmGetObj", ExactSpelling = true, SetLastError = true)]
        internal static extern short GetObj(uint session, ref TsmObjectId p1, ref SizedHeader p2);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmEndGetObj", ExactSpelling = true, SetLastError = true)]
        internal static extern short EndGetObj(uint session);
        
        [DllImport("tsmapi64.dll", EntryPoint = "tsmGetData", ExactSpelling = true, SetLastError = true)]
        internal static extern short GetData(uint session, ref SizedHeader p1);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmEndGetData", ExactSpelling = true, SetLastError = true)]
        internal static extern short EndGetData(uint session);
        
        /// <summary>
        /// Two overloads bind to the same entry point. The IntPtr form passes a raw pointer to a
        /// query record that the caller has prepared. The ref DateRecord form lets the marshaller
        /// pass a pointer to a DateRecord directly.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmBeginQuery", ExactSpelling = true, SetLastError = true)]
        internal static extern short BeginQuery(uint session, QueryType p1, IntPtr p2);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmBeginQuery", ExactSpelling = true, SetLastError = true)]
        internal static extern short BeginQuery(uint session, QueryType p1, ref DateRecord p2);
        
        [DllImport("tsmapi64.dll", EntryPoint = "tsmGetNextQObj", ExactSpelling = true, SetLastError = true)]
        internal static extern short GetNextQObj(uint session, ref SizedHeader p1);
        
        [DllImport("tsmapi64.dll", EntryPoint = "tsmEndQuery", ExactSpelling = true, SetLastError = true)]
        internal static extern short EndQuery(uint session);
        #endregion

        /// <summary>
        /// Private, so the class cannot be instantiated; all of its members are static.
        /// </summary>
        private TsmApi()
        {
        }
    }
}
