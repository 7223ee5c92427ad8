/*
 * Manages the helper's licence state and a per-machine registry of document links, both kept as
 * JSON under local app data. A key has the form DB-xxxx-xxxx-cccc, where the last group is a
 * four-character checksum of the body, the lower-cased email and a built-in secret. Activate
 * checks a key with the configured licensing service or, failing that, with this checksum, then
 * saves it; Current loads the saved key lazily and checks it again. LinkStore keeps one in-memory
 * list of link records, replaces a document's records on each report, and finds the documents that
 * use a given source workbook.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElnoFen.Helper {
    public class ActivationDto { public string Email { get; set; } public string Key { get; set; } }
    public class LicenseState {
        public bool Licensed { get; set; }
        public string Email { get; set; }
        public string Key { get; set; }
        public string Plan { get; set; } = "pro";
        public string ActivatedUtc { get; set; }
    }

    public static class License {
        /// <summary>
        /// Mixed into every checksum, so keys issued with one value fail validation under another.
        /// </summary>
        const string Secret = "LICENSE_SECRET_PLACEHOLDER";

        static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        static readonly object _lock = new object();
        static LicenseState _state;

        public static bool Enforced => AppConfig.EnforceLicense;
        static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElnoFen", "license.json");

        public static LicenseState Current {
            get {
                lock (_lock) {
                    // Loaded on first read and then cached; a missing, unreadable or unparsable
                    // file yields the unlicensed default.
                    if (_state == null) {
                        try {
                            if (File.Exists(FilePath)) _state = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(FilePath));
                        } catch { }
                        if (_state == null) _state = new LicenseState();
                        // A tampered file must not stay licensed.
                        if (_state.Licensed && !IsValidKey(_state.Email, _state.Key)) _state = new LicenseState();
                    }
                    return _state;
                }
            }
        }

        public static (bool ok, string error) Activate(string email, string key) {
            email = (email ?? "").Trim();
            // Keys are compared upper-cased, and the email is trimmed here and lower-cased inside
            // Checksum, so case and stray spaces in either don't change the offline result.
            key = (key ?? "").Trim().ToUpperInvariant();
            // Only a non-empty email containing '@' passes; the key's format is not checked here.
            if (string.IsNullOrEmpty(email) || !email.Contains('@')) return (false, "Enter the email the license was issued to.");
            // Validate against the licensing service when one is configured; the offline checksum
            // applies when it is unreachable or not configured.
            if (!string.IsNullOrEmpty(AppConfig.LicenseApi)) {
                try {
                    var body = new System.Net.Http.StringContent(
                        JsonSerializer.Serialize(new { email, key }), Encoding.UTF8, "application/json");
                    // Blocks the caller for up to the 10-second timeout. The HTTP status isn't
                    // checked; the JSON body decides, and a timeout, network error or body without
                    // a boolean ok goes to the catch and the offline check.
                    var resp = _http.PostAsync(AppConfig.LicenseApi.TrimEnd('/') + "/validate", body).GetAwaiter().GetResult();
                    var txt = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    using (var doc = JsonDocument.Parse(txt)) {
                        // A service rejection is final: it returns without trying the offline
                        // checksum, using the service's error text when present.
                        if (!doc.RootElement.GetProperty("ok").GetBoolean())
                            return (false, (doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null) ?? "That license key isn't valid for this email.");
                    }
                } catch (Exception ex) {
                    Log.Write("license", "remote validate unreachable, offline fallback: " + ex.Message);
                    if (!IsValidKey(email, key)) return (false, "That license key isn't valid for this email.");
                }
            } else if (!IsValidKey(email, key)) return (false, "That license key isn't valid for this email.");
            lock (_lock) {
                // Current rechecks a loaded key with IsValidKey, so a key accepted only by the
                // service must also pass the offline checksum to stay licensed once the file is
                // read again.
                _state = new LicenseState { Licensed = true, Email = email, Key = key, ActivatedUtc = DateTime.UtcNow.ToString("o") };
                Save();
            }
            return (true, null);
        }

        public static void Deactivate() {
            lock (_lock) { _state = new LicenseState(); Save(); }
        }

        /// <summary>
        /// Callers hold _lock; write failures are ignored, so memory and disk can differ until the
        /// next successful save.
        /// </summary>
        static void Save() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_state));
            } catch { }
        }

        public static bool IsValidKey(string email, string key) {
            if (string.IsNullOrEmpty(key)) return false;
            var parts = key.Split('-');
            // Needs exactly four dash-separated groups starting with DB; group lengths aren't
            // checked. For example, DB-1A2B-3C4D-ABCD has body 1A2B3C4D and check ABCD.
            if (parts.Length != 4 || parts[0] != "DB") return false;
            string body = parts[1] + parts[2];
            string check = parts[3];
            return string.Equals(Checksum(body, email), check, StringComparison.OrdinalIgnoreCase);
        }

        public static string IssueKey(string email) {
            // 8 hex body chars in two groups of 4, then the checksum.
            string hex = RandomNumberGenerator.GetInt32(0, int.MaxValue).ToString("X8");
            string body = hex.Substring(0, 8);
            return $"DB-{body.Substring(0, 4)}-{body.Substring(4, 4)}-{Checksum(body, email)}";
        }

        static string Checksum(string body, string email) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(body + "|" + (email ?? "").Trim().ToLowerInvariant() + "|" + Secret));
                // 31 characters with no I, L, O, 0 or 1; below, each of the first four hash bytes
                // picks one by remainder, e.g. byte 200 gives 200 % 31 = 14, which is R.
                const string alpha = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
                var sb = new StringBuilder();
                // Only 4 checksum chars ship in the key.
                for (int i = 0; i < 4; i++) sb.Append(alpha[h[i] % alpha.Length]);
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Link registry: which document imported which source, kept in registry.json.
    /// Reporting a document replaces all of its prior records.
    /// </summary>
    public class ReportDto {
        public string DestDoc { get; set; }
        public string DestDocName { get; set; }
        public string Host { get; set; }
        public System.Collections.Generic.List<LinkDto> Links { get; set; }
    }
    public class LinkRecord {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Workbook { get; set; }      // source workbook path/name
        public string Sheet { get; set; }         // source sheet (cell)
        public string Address { get; set; }       // source range address
        public string Chart { get; set; }         // source chart name (chart)
        public string Name { get; set; }          // source named range (name)
        public string DestDoc { get; set; }       // the importing document
        public string DestDocName { get; set; }
        public string Host { get; set; }          // PC that imported it
        public string UpdatedUtc { get; set; }
    }
    public static class LinkStore {
        static readonly object _lock = new object();
        /// <summary>
        /// Loaded on first use and kept for the process; every access goes through _lock.
        /// </summary>
        static System.Collections.Generic.List<LinkRecord> _records;
        static string FilePath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElnoFen", "registry.json");

        static void EnsureLoaded() {
            if (_records != null) return;
            // An unreadable or malformed registry starts empty, and the next save overwrites it.
            try { if (System.IO.File.Exists(FilePath)) _records = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<LinkRecord>>(System.IO.File.ReadAllText(FilePath)); } catch { }
            if (_records == null) _records = new System.Collections.Generic.List<LinkRecord>();
        }
        static void Save() {
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)); System.IO.File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(_records)); } catch { }
        }

        /// <summary>Replace all records for this document: drop its prior links, add the fresh set.</summary>
        public static void ReportDoc(ReportDto r) {
            if (r == null || string.IsNullOrEmpty(r.DestDoc)) return;
            lock (_lock) {
                EnsureLoaded();
                // DestDoc is matched case-insensitively, and a report with null or empty Links
                // just clears that document's records.
                _records.RemoveAll(x => string.Equals(x.DestDoc, r.DestDoc, StringComparison.OrdinalIgnoreCase));
                if (r.Links != null) foreach (var l in r.Links) _records.Add(new LinkRecord {
                    Id = l.Id, Kind = l.Kind, Workbook = l.Workbook, Sheet = l.Sheet, Address = l.Address, Chart = l.Chart, Name = l.Name,
                    DestDoc = r.DestDoc, DestDocName = r.DestDocName, Host = r.Host, UpdatedUtc = DateTime.UtcNow.ToString("o")
                });
                Save();
            }
        }

        public static System.Collections.Generic.List<LinkRecord> ForSource(string workbook) {
            lock (_lock) {
                EnsureLoaded();
                var leaf = LeafName(workbook);
                // Matches the exact path or just the file name, case-insensitively, so
                // C:\a\Book.xlsx also finds records stored as Book.xlsx or D:/b/Book.xlsx.
                return _records.Where(x => string.Equals(x.Workbook, workbook, StringComparison.OrdinalIgnoreCase)
                    || (leaf != null && string.Equals(LeafName(x.Workbook), leaf, StringComparison.OrdinalIgnoreCase))).ToList();
            }
        }
        /// <summary>
        /// Takes the text after the last backslash or slash; null or empty input comes back
        /// unchanged.
        /// </summary>
        static string LeafName(string p) {
            if (string.IsNullOrEmpty(p)) return p;
            int i = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
            return i < 0 ? p : p.Substring(i + 1);
        }
    }
}
