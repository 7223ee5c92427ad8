/*
 * Reads optional settings once from a JSON file beside the executable, writes a daily log under
 * local app data, and checks for updates. AppConfig's values feed UpdateCheck, which compares the
 * remote version with the built-in one, and the licence code. Failures from the update check,
 * among others, are reported through Log, which swallows its own errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElnoFen.Helper {

    /// <summary>
    /// Helper settings, read once from config.json next to the executable.
    /// Missing file or keys leave the defaults: licence not enforced, no licence API, no update URL.
    /// </summary>
    public static class AppConfig {
        public const string Version = "1.0.0";
        public static string LicenseApi { get; private set; } = "";
        public static string UpdateUrl { get; private set; } = "";
        public static bool EnforceLicense { get; private set; }
        /// <summary>
        /// Keys are read in order, so a key of the wrong JSON type throws, is swallowed, and leaves
        /// that key and every later one at its default.
        /// </summary>
        static AppConfig() {
            try {
                string f = Path.Combine(AppContext.BaseDirectory, "config.json");
                if (!File.Exists(f)) return;
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(f))) {
                    if (doc.RootElement.TryGetProperty("enforceLicense", out JsonElement e)) EnforceLicense = e.GetBoolean();
                    if (doc.RootElement.TryGetProperty("licenseApi", out JsonElement a)) LicenseApi = a.GetString() ?? "";
                    if (doc.RootElement.TryGetProperty("updateUrl", out JsonElement u)) UpdateUrl = u.GetString() ?? "";
                }
            } catch { }
        }
    }

    /// <summary>
    /// One log for the helper: %LOCALAPPDATA%\ElnoFen\logs\helper-YYYYMMDD.log. Writes never
    /// throw — a failed diagnostic must not take the build down with it.
    /// </summary>
    public static class Log {
        static readonly object _lock = new object();
        public static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElnoFen", "logs");
        /// <summary>
        /// Recomputed on each call from local time, so writes after midnight go to a new file.
        /// </summary>
        static string FilePath => Path.Combine(Dir, "helper-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

        public static void Write(string source, string message) {
            try {
                lock (_lock) {
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss") + " [" + source + "] "
                        + message + Environment.NewLine);
                    // Runs on every write, inside the lock, so each write also scans the log
                    // folder.
                    Prune();
                }
            } catch { }
        }
        /// <summary>
        /// Deletes helper logs whose last write is more than 14 days old; a file that can't be
        /// deleted is skipped.
        /// </summary>
        static void Prune() {
            foreach (string f in Directory.GetFiles(Dir, "helper-*.log"))
                try { if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-14)) File.Delete(f); } catch { }
        }
    }

    /// <summary>Update check — at most once a day, against the configured update URL.</summary>
    public static class UpdateCheck {
        static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        static DateTime _last = DateTime.MinValue;
        static object _cached = new { updateAvailable = false, version = AppConfig.Version, url = "" };
        public static async Task<object> Status() {
            if (string.IsNullOrEmpty(AppConfig.UpdateUrl)) return _cached;
            if ((DateTime.UtcNow - _last).TotalHours < 24) return _cached;
            // Stamped before the request, so a failed check also waits 24 hours before the next
            // attempt.
            _last = DateTime.UtcNow;
            try {
                string body = await _http.GetStringAsync(AppConfig.UpdateUrl);
                using (JsonDocument doc = JsonDocument.Parse(body)) {
                    string v = doc.RootElement.GetProperty("version").GetString() ?? "";
                    string url = doc.RootElement.GetProperty("url").GetString() ?? "";
                    // Compared numerically by component, so remote 1.0.10 beats 1.0.9 where a
                    // string comparison would not; a non-numeric version throws, is logged below,
                    // and the previous cache is kept.
                    bool avail = new Version(v) > new Version(AppConfig.Version);
                    _cached = new { updateAvailable = avail, version = v, url = url };
                }
            } catch (Exception ex) { Log.Write("update", "check failed: " + ex.Message); }
            return _cached;
        }
    }
}
