/*
 * Supports a local helper with a one-slot handoff of capture results, a localhost HTTPS
 * certificate and a folder of text and image snippets. Pending keeps at most one CaptureResult for
 * one target behind a lock: Set replaces it and Take hands it out once. CertLoader reuses a
 * suitable certificate from the current user's personal store, or else creates and installs a new
 * one. ContentLibrary works out its folder on every access and creates a seeded folder only when
 * none exists. Its List and Get methods return anonymous objects that carry an ok flag.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Http;
using System.Security.Principal;
using System.Media;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using ElnoFen.Helper;


/// <summary>
/// There is only one slot, so a second Set before Take discards the first result. Take returns null
/// without clearing the slot when the host differs, and it checks age only after a match. For
/// example, with Set at 0 s and the same host, a Take at 60 s returns the result and a repeat Take
/// returns null, while a first Take at 121 s clears the slot and returns null.
/// </summary>
static class Pending { // one-shot handoff, expires after 120 seconds
    static string _target; static CaptureResult _cap; static DateTime _ts;
    static readonly object _lock = new object();
    public static void Set(string target, CaptureResult cap){ lock(_lock){ _target=target; _cap=cap; _ts=DateTime.UtcNow; } }
    public static CaptureResult Take(string host){ lock(_lock){
        if (_cap==null || _target!=host) return null;
        if ((DateTime.UtcNow-_ts).TotalSeconds > 120) { _cap=null; return null; }
        var c=_cap; _cap=null; return c; } }
}

class ShortcutTestDto { public string Id { get; set; } public string Host { get; set; } public string Map { get; set; } }

namespace ElnoFen.Helper
{
    public static class CertLoader {
        // Localhost cert in CurrentUser\My. Reuse if valid for 30+ more days; else
        // create one and add it to CurrentUser\My + Root.
        const string FriendlyName = "ElnoFen Localhost";
        public static X509Certificate2 GetOrCreate() {
            using (var s = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
                s.Open(OpenFlags.ReadOnly);
                // A candidate needs a private key and more than 30 days left. Ordering descending
                // on a bool puts certificates with our friendly name first, then the one that
                // expires last.
                var found = s.Certificates.Find(X509FindType.FindBySubjectName, "localhost", false)
                            .Cast<X509Certificate2>()
                            .Where(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(30))
                            .OrderByDescending(c => c.FriendlyName == FriendlyName)  // prefer ours
                            .ThenByDescending(c => c.NotAfter)
                            .ToList();
                if (found.Count > 0) return found[0];
            }
            // This is reached when no candidate exists, for example when the only localhost
            // certificate expires in 20 days.
            return Create();
        }
        static X509Certificate2 Create() {
            using (var rsa = System.Security.Cryptography.RSA.Create(2048)) {
                // Uses a 2048-bit RSA key signed with SHA-256 and PKCS#1 padding. The subject
                // alternative names cover both localhost and 127.0.0.1.
                var req = new CertificateRequest("CN=localhost", rsa,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("localhost");
                san.AddIpAddress(System.Net.IPAddress.Loopback);
                req.CertificateExtensions.Add(san.Build(critical:false));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new System.Security.Cryptography.OidCollection { new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1") }, false));
                // Because validity starts a day back, the certificate is already valid when it is
                // created. It lasts five years, so the 30-day reuse margin keeps it in use for
                // nearly all of that time.
                var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
                byte[] pfx = cert.Export(X509ContentType.Pfx);
                // Round-tripping through PFX with PersistKeySet stores the private key in the user
                // key set. The copy added to CurrentUser\My therefore keeps a usable key for later
                // GetOrCreate calls.
                var keyed = new X509Certificate2(pfx, (string)null,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                try { keyed.FriendlyName = FriendlyName; } catch { }
                using (var s = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
                    s.Open(OpenFlags.ReadWrite); s.Add(keyed);
                }
                try {
                    using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) {
                        root.Open(OpenFlags.ReadWrite);
                        // Only the public certificate goes into Root. Any failure here is
                        // swallowed, so the new certificate is still returned.
                        using (var pub = new X509Certificate2(keyed.Export(X509ContentType.Cert))) root.Add(pub);
                    }
                } catch { }
                return keyed;
            }
        }
    }

    public static class ContentLibrary {
        // Library root = %OneDrive%\ElnoFen Library, else %UserProfile%\Documents\ElnoFen Library.
        public static string Root {
            get {
                // The first variable that is set wins. If its folder does not exist, the code
                // falls back to Documents without trying the remaining variables.
                string od = Environment.GetEnvironmentVariable("OneDrive")
                         ?? Environment.GetEnvironmentVariable("OneDriveConsumer")
                         ?? Environment.GetEnvironmentVariable("OneDriveCommercial");
                string basePath = (od != null && Directory.Exists(od)) ? od : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                return Path.Combine(basePath, "ElnoFen Library");
            }
        }
        /// <summary>
        /// Errors from creating the folder or writing the seed file are ignored, and callers carry
        /// on with whatever exists.
        /// </summary>
        public static void EnsureSeed() {
            try {
                if (Directory.Exists(Root)) return;          // never overwrite user content
                Directory.CreateDirectory(Root);
                File.WriteAllText(Path.Combine(Root, "Standard Disclaimer.txt"),
                    "This document is for informational purposes only and does not constitute investment advice. Figures are unaudited and subject to change.");
            } catch { }
        }
        public static object List() {
            EnsureSeed();
            var items = new System.Collections.Generic.List<object>();
            try {
                // Lists only top-level files, sorted by name, and matches extensions
                // case-insensitively, so Photo.PNG counts as an image while notes.docx is skipped.
                // An error during listing leaves a partial or empty list that still reports ok.
                foreach (var f in Directory.GetFiles(Root).OrderBy(Path.GetFileName)) {
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    string type = TextExt.Contains(ext) ? "text" : (ImageExt.Contains(ext) ? "image" : null);
                    if (type == null) continue;
                    items.Add(new { file = Path.GetFileName(f),
                                    name = Path.GetFileNameWithoutExtension(f), type });
                }
            } catch { }
            return new { ok = true, root = Root, items };
        }
        public static object Get(string file) {
            try {
                // Accepts only a bare file name. For sub\a.txt, Path.GetFileName yields a.txt,
                // which differs from the input, so the name is rejected.
                if (string.IsNullOrEmpty(file) || file != Path.GetFileName(file))
                    return new { ok = false, error = "Bad name." };           // no traversal
                string p = Path.Combine(Root, file);
                if (!File.Exists(p)) return new { ok = false, error = "Item not found." };
                var ext = Path.GetExtension(p).ToLowerInvariant();
                // Text files come back as a string and images as base64 of their raw bytes. Any
                // exception message becomes the error.
                if (TextExt.Contains(ext)) return new { ok = true, type = "text", content = File.ReadAllText(p) };
                if (ImageExt.Contains(ext)) return new { ok = true, type = "image",
                                                        content = Convert.ToBase64String(File.ReadAllBytes(p)) };
                return new { ok = false, error = "Unsupported type." };
            } catch (Exception ex) { return new { ok = false, error = ex.Message }; }
        }
        static readonly string[] TextExt = { ".txt", ".md" };
        static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg" };
    }

    public class LinkDto {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Workbook { get; set; }
        public string Sheet { get; set; }
        public string Address { get; set; }
        public string Chart { get; set; }
    }

    public class CaptureResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Kind { get; set; }
        public string Workbook { get; set; }
        public string Sheet { get; set; }
        public string Address { get; set; }
        public string Chart { get; set; }
        public string Name { get; set; }
        public string ImageBase64 { get; set; }
        public string[][] Table { get; set; }
        public string Text { get; set; }
        public string SrcModUtc { get; set; }
        public long SrcSize { get; set; }
        /// <summary>
        /// Sets only Ok and Error; every other property keeps its default.
        /// </summary>
        public static CaptureResult Fail(string msg) => new CaptureResult { Ok = false, Error = msg };
    }
}
