// Stand-in for COM's running-object lookup on systems without COM: CLSIDFromProgID (ole32) and
// GetActiveObject (oleaut32), which src/ExcelCom.ComThread.cs declares only for Windows. The stand-in
// Excel and PowerPoint are running from the helper's start.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ElnoFen.Stubs;

namespace ElnoFen.Stubs
{
    /// <summary>The stand-in applications that are running, by the class registered under each ProgID.</summary>
    public static class RunningObjects
    {
        static readonly Dictionary<string, Type> Classes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Excel.Application"] = typeof(Excel.Application),
            ["PowerPoint.Application"] = typeof(PowerPoint.Application),
        };
        static readonly ConcurrentDictionary<Guid, object> Running = new();

        static RunningObjects()
        {
            Register(new Excel.Application());
            Register(new PowerPoint.Application());
        }

        /// <summary>Starts app: it is found under its class's ProgID from now on.</summary>
        public static void Register(object app) => Running[app.GetType().GUID] = app;

        /// <summary>Stops the application registered under progId.</summary>
        public static void Revoke(string progId)
        {
            if (Classes.TryGetValue(progId, out var type)) Running.TryRemove(type.GUID, out _);
        }

        internal static bool TryGetClass(string progId, out Guid clsid)
        {
            clsid = Classes.TryGetValue(progId, out var type) ? type.GUID : Guid.Empty;
            return type != null;
        }

        internal static object? Find(Guid clsid) => Running.TryGetValue(clsid, out var app) ? app : null;
    }
}

namespace ElnoFen.Helper
{
    public sealed partial class ExcelCom
    {
        const int CO_E_CLASSSTRING = unchecked((int)0x800401F3), MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        static int CLSIDFromProgID(string progId, out Guid clsid) =>
            RunningObjects.TryGetClass(progId, out clsid) ? 0 : CO_E_CLASSSTRING;

        static void GetActiveObject(ref Guid clsid, IntPtr reserved, out object app) =>
            app = RunningObjects.Find(clsid) ?? throw new COMException("Operation unavailable", MK_E_UNAVAILABLE);
    }
}
