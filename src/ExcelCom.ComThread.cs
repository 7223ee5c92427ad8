using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace ElnoFen.Helper {
    /// <summary>The COM message-filter interface that CoRegisterMessageFilter takes.</summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleMessageFilter {
        [PreserveSig] int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
        [PreserveSig] int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
        [PreserveSig] int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }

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
            try { CoRegisterMessageFilter(new MessageFilter(), out _); } catch { }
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
        // Every COM call runs on one background thread (STA where the system has apartments), in
        // the order queued.
        readonly BlockingCollection<Action> _calls = new BlockingCollection<Action>();

        ExcelCom() {
            var worker = new Thread(() => {
                MessageFilter.Register();
                foreach (var call in _calls.GetConsumingEnumerable()) call();
            }) { IsBackground = true, Name = "ElnoFen COM" };
            worker.TrySetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        /// <summary>Runs call on the COM thread and returns its result, or throws its exception here.</summary>
        public T Run<T>(Func<T> call) {
            var done = new TaskCompletionSource<T>();
            _calls.Add(() => { try { done.SetResult(call()); } catch (Exception e) { done.SetException(e); } });
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>True when Excel is running; creates no window.</summary>
        public static bool IsExcelRunning() {
            object? app = GetActive("Excel.Application");
            Release(app);
            return app != null;
        }

        /// <summary>The running application registered under progId, or null when it is not
        /// installed or not running.</summary>
        internal static object? GetActive(string progId) {
            try {
                if (CLSIDFromProgID(progId, out Guid clsid) != 0) return null;
                GetActiveObject(ref clsid, IntPtr.Zero, out object app);
                return app;
            } catch { return null; }
        }

        /// <summary>Releases a COM object; null and anything else are left alone. Never throws.</summary>
        internal static void Release(object? o) {
            try { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); } catch { }
        }

#if WINDOWS
        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        static extern int CLSIDFromProgID(string progId, out Guid clsid);
        [DllImport("oleaut32.dll", PreserveSig = false)]
        static extern void GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object app);
#endif
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
