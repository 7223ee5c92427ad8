using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace ElnoFen.Helper {
    /// <summary>
    /// COM message filter: when Excel rejects a call because it is busy, wait and retry
    /// instead of failing at once.
    /// </summary>
    internal sealed class MessageFilter : IOleMessageFilter {
        /// <summary>
        /// The previous filter handed back in oldFilter is not kept or restored.
        /// </summary>
        [DllImport("ole32.dll")]
        static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        public static void Register() {
            // Registration applies to the calling thread's apartment. Any failure is swallowed, so
            // calls simply fail fast instead of retrying.
            try { IOleMessageFilter old; CoRegisterMessageFilter(new MessageFilter(), out old); } catch { }
        }
        /// <summary>
        /// 0 accepts every incoming call.
        /// </summary>
        public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo) { return 0; }
        public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType) {
            // Excel busy: retry every 150 ms for up to 30 seconds, then give up.
            return (dwRejectType == 2 || dwRejectType == 1) && dwTickCount < 30000 ? 150 : -1;
        }
        /// <summary>
        /// 2 lets the default processing handle pending messages while the call waits.
        /// </summary>
        public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType) { return 2; }
    }

    public sealed partial class ExcelCom {
    }
}
