using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using ElnoFen.Helper;
using Microsoft.Extensions.FileProviders;

// Local helper: HTTPS on localhost:3000, serves the web build and exposes the
// /api endpoints the pane + add-ins call.

// In-memory record of shortcut keypresses the add-ins post. The shortcut test
// harness polls /api/test/shortcuts to verify F2/Enter/Esc/Ctrl+Z/Ctrl+Y actually
// reach the add-in page.
var shortcutTestEvents = new ConcurrentQueue<object>();

// An unset variable, or one naming a missing directory, falls through to the "web" folder beside
// the executable and then to the fixed path.
string webRoot = Environment.GetEnvironmentVariable("ELNOFEN_WEB") ?? "";
if (string.IsNullOrEmpty(webRoot) || !Directory.Exists(webRoot))
{
    var relCandidate = Path.Combine(AppContext.BaseDirectory, "web");
    webRoot = Directory.Exists(relCandidate) ? relCandidate
        : @"C:\Users\devuser\Documents\Projects\ElnoFen\web"; // dev fallback
}

var builder = WebApplication.CreateBuilder(args);
// No console logging — message logging is opt-in via Settings, not on by default.
builder.Logging.ClearProviders();

// Loopback + TLS. Office only loads a task-pane/add-in URL over HTTPS that it trusts,
// so serve a cert the user trusts.
var httpsCert = CertLoader.GetOrCreate();
builder.WebHost.ConfigureKestrel(o => o.ListenLocalhost(3000, lo => lo.UseHttps(httpsCert)));
// Only the first 8 hex characters of the thumbprint are logged, which is enough to tell when the
// certificate changed between runs.
Log.Write("helper", "starting v" + AppConfig.Version + " enforce=" + AppConfig.EnforceLicense + " cert=" + httpsCert.Thumbprint[..8]);
// This is registered before Build so that failures during startup and host setup also reach the
// crash log.
AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Write("crash", e.ExceptionObject?.ToString() ?? "unknown");

var app = builder.Build();

// PhysicalFileProvider needs an existing absolute directory, so a web root that does not exist
// stops startup here.
var fileProvider = new PhysicalFileProvider(webRoot);
// ServeUnknownFileTypes so a missing/odd-extension file can never 404 — Office.js /
// Fluent icons MUST load or the pane stays on the loading screen.
var staticOpts = new StaticFileOptions
{
    FileProvider = fileProvider,
    ServeUnknownFileTypes = true,   // belt-and-braces: never 404 a known static file
    OnPrepareResponse = c =>
    {
        var p = c.Context.Request.Path.Value ?? "";
        // assets get a short cache; everything else (incl. sw.js, index.html, .js) is no-cache
        var isAsset = p.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                      p.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                      p.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                      p.EndsWith(".ico", StringComparison.OrdinalIgnoreCase);
        if (isAsset)
        {
            // Images may be cached for one hour.
            c.Context.Response.Headers["Cache-Control"] = "public, max-age=3600";
        }
        else
        {
            c.Context.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            c.Context.Response.Headers["Pragma"] = "no-cache";
            c.Context.Response.Headers["Expires"] = "0";
        }
    }
};
// This must stay before UseStaticFiles. It only rewrites "/" to the default document, and both
// need the same provider so that rewrite and lookup resolve against one root.
app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
app.UseStaticFiles(staticOpts);

// ---- API ----

// Health check; "excel" is true when Excel COM is reachable right now (no window is created).
app.MapGet("/api/health", () =>
{
    bool excel = false;
    // If COM throws, excel stays false, so health still answers while Excel is unavailable.
    try { excel = ExcelCom.Instance.Run(ExcelCom.IsExcelRunning); } catch { }
    var lic = License.Current;
    return Results.Json(new
    {
        ok = true,
        excel,
        licensed = !License.Enforced || lic.Licensed,
        email = lic.Email,
        plan = lic.Plan,
    });
});

// License status, and activation with an email + key.
app.MapGet("/api/license/status", () =>
{
    var l = License.Current;
    // licensed reports true whenever enforcement is off, whatever the stored state.
    return Results.Json(new { ok = true, licensed = !License.Enforced || l.Licensed, enforced = License.Enforced, email = l.Email, plan = l.Plan, activatedUtc = l.ActivatedUtc });
});
app.MapPost("/api/license/activate", async (HttpContext ctx) =>
{
    ActivationDto? body;
    // Case-insensitive binding accepts "email" and "Email" alike. A body of JSON null yields a
    // null DTO, and both values then reach Activate as null.
    try { body = await JsonSerializer.DeserializeAsync<ActivationDto>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
    catch { return Results.Json(new { ok = false, error = "Bad request." }); }
    var (ok, error) = License.Activate(body?.Email, body?.Key);
    return Results.Json(new { ok, error });
});
app.MapPost("/api/license/deactivate", () => { License.Deactivate(); return Results.Json(new { ok = true }); });
// Issue a key for an email (manual-entry path; only when enforcement is off).
app.MapGet("/api/license/issue", (string? email) => License.Enforced
    ? Results.Json(new { ok = false, error = "Not available." })
    : Results.Json(new { ok = true, key = License.IssueKey(email ?? "") }));

app.MapGet("/api/version", () => Results.Json(new { ok = true, version = AppConfig.Version }));

app.MapGet("/api/update/status", async () => Results.Json(await UpdateCheck.Status()));

// Posted by the browserStub's console.warn/error/assert interceptor so
// real-Excel pane exceptions show up in the bug-report log alongside
// the host's own telemetry.
app.MapPost("/api/log", async (HttpContext ctx) =>
{
    try
    {
        using var reader = new StreamReader(ctx.Request.Body);
        var body = await reader.ReadToEndAsync();
        // This caps at 4000 characters rather than bytes, and the whole body is read before the
        // cap applies.
        if (body.Length > 4000) body = body.Substring(0, 4000);
        Log.Write("pane", body);
    }
    catch
    {
        // Logging is best-effort; never break the caller.
    }
    return Results.Json(new { ok = true });
});

// Posted by the Word/PowerPoint shortcut sinks when a keypress lands in the
// task-pane iframe. The shortcut test harness reads from /api/test/shortcuts to
// confirm F2/Enter/Esc/Ctrl+Z/Ctrl+Y all reach the pane page.
app.MapPost("/api/test/shortcut", async (HttpContext ctx) =>
{
    try
    {
        var body = await JsonSerializer.DeserializeAsync<ShortcutTestDto>(
            ctx.Request.Body,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Missing fields become "?" so the harness still sees one event per keypress, while map is
        // kept even when null.
        var ev = new
        {
            id = body?.Id ?? "?",
            host = body?.Host ?? "?",
            map = body?.Map,
            tsUtc = DateTime.UtcNow,
        };
        // ConcurrentQueue because posts can arrive on several request threads at once. Events
        // accumulate until the reset endpoint is called.
        shortcutTestEvents.Enqueue(ev);
        return Results.Json(new { ok = true });
    }
    catch
    {
        return Results.Json(new { ok = false });
    }
});
app.MapGet("/api/test/shortcuts", () =>
    Results.Json(new { ok = true, events = shortcutTestEvents.ToArray() }));
app.MapPost("/api/test/shortcuts/reset", () =>
{
    // This drains until empty, so events posted while the loop runs may be removed as well.
    while (shortcutTestEvents.TryDequeue(out _)) { }
    return Results.Json(new { ok = true });
});

// Stamp a "ElnoFen" marker on the selected PowerPoint shape so the next Refresh can
// find it among whatever else lives on the slide.
app.MapPost("/api/ppt/tag", (string? id) =>
{
    try { return Results.Json(ExcelCom.Instance.Run(() => PptCom.TagSelectedShape(id))); }
    catch (Exception e) { return Results.Json(new { ok = false, error = e.Message }); }
});
// Replace the tagged shape with a fresh PNG of its source, keeping its frame + z-order.
app.MapPost("/api/ppt/replace", async (HttpContext ctx) =>
{
    try
    {
        using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
        // GetProperty throws when a field is absent, and that surfaces as the error message below.
        // The ! only silences the compiler, so a JSON null still passes through as null.
        string? id = doc.RootElement.GetProperty("id").GetString();
        string? img = doc.RootElement.GetProperty("imageBase64").GetString();
        return Results.Json(ExcelCom.Instance.Run(() => PptCom.ReplaceTagged(id, img!)));
    }
    catch (Exception e)
    {
        return Results.Json(new { ok = false, error = e.Message });
    }
});
// Capture the live Excel selection as an image.
//   kind = "range" | "cell" | "chart" | "sheet"
app.MapGet("/api/excel/capture", (string? kind) =>
{
    // Failures use the CaptureResult shape so callers parse one format for both refusals and
    // capture errors.
    if (BridgeOff()) return Results.Json(CaptureResult.Fail("ElnoFen isn't activated. Open the pane to sign in."));
    try { return Results.Json(ExcelCom.Instance.Run(() => ExcelCom.Capture(kind ?? "range"))); }
    catch (Exception e) { return Results.Json(CaptureResult.Fail(e.Message)); }
});

// Re-capture the source for an existing linked object (Word content control or
// PowerPoint picture) given its link record.
app.MapPost("/api/excel/recapture", async (HttpContext ctx) =>
{
    if (BridgeOff()) return Results.Json(CaptureResult.Fail("ElnoFen isn't activated. Open the pane to sign in."));
    LinkDto? link;
    try
    {
        link = await JsonSerializer.DeserializeAsync<LinkDto>(ctx.Request.Body,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }
    catch (Exception e)
    {
        return Results.Json(CaptureResult.Fail("Bad request: " + e.Message));
    }
    try
    {
        return Results.Json(ExcelCom.Instance.Run(() => ExcelCom.Instance.Recapture(link!)));
    }
    catch (Exception e)
    {
        return Results.Json(CaptureResult.Fail(e.Message));
    }
});
// Excel add-in side: capture the current selection and queue it for another app,
// replacing whatever was queued. "host" = which add-in should consume it.
app.MapPost("/api/pending/send", (string? target) =>
{
    var host = (target ?? "").ToLowerInvariant();
    // Matching happens after lower-casing, and only these two targets are accepted.
    if (host != "word" && host != "powerpoint") return Results.Json(new { ok = false, error = "Bad target." });
    try
    {
        return Results.Json(ExcelCom.Instance.Run(() =>
        {
            var sel = ExcelCom.InspectSelection();
            var t = sel.GetType();
            // InspectSelection returns an anonymous object, so its fields are read by name. If the
            // "ok" property is missing or renamed, it reads as false and the raw selection is
            // returned.
            bool ok = (bool)(t.GetProperty("ok")?.GetValue(sel) ?? false);
            if (!ok) return sel; // bubble up the useful error (empty select, image-only, …)
            string type = (string?)t.GetProperty("type")?.GetValue(sel) ?? "";
            // The mapping is chart to "chart", a single cell to "text", and anything else to
            // "range".
            string kind = type == "chart" ? "chart" : (type == "cell" ? "text" : "range");
            var cap = ExcelCom.Capture(kind);
            if (!cap.Ok) return new { ok = false, error = cap.Error };
            // The queue is only touched after a successful capture, so a failed send leaves any
            // earlier pending capture in place.
            Pending.Set(host, cap);
            return new { ok = true, name = cap.Name, kind = cap.Kind, target = host };
        }));
    }
    catch (Exception e) { return Results.Json(new { ok = false, error = e.Message }); }
});

// Word add-in side: take the pending capture if it's queued for it.
app.MapGet("/api/pending/take", (string? host) =>
{
    // The host is lower-cased to match the keys stored by /api/pending/send, so "Word" and "word"
    // find the same entry.
    var r = Pending.Take((host ?? "").ToLowerInvariant());
    // Both branches cast to CaptureResult? so they produce the same anonymous type.
    return Results.Json(r == null ? new { ok = true, empty = true, capture = (CaptureResult?)null } : new { ok = true, empty = false, capture = (CaptureResult?)r });
});

// Build a demo workbook with a labelled + captioned range, open for the user to capture.
app.MapPost("/api/demo/excel", () =>
{
    try { return Results.Json(ExcelCom.Instance.Run(ExcelCom.CreateDemo)); }
    catch (Exception e) { return Results.Json(new { ok = false, error = e.Message }); }
});

// ---- Content library ----

app.MapGet("/api/library/list", () => Results.Json(ContentLibrary.List()));
// Returns the full record for one file.
app.MapGet("/api/library/item", (string file) => Results.Json(ContentLibrary.Get(file)));

// Apply a quick format style to the current Excel selection.
app.MapPost("/api/excel/format", (string? style) =>
{
    try { return Results.Json(ExcelCom.Instance.Run(() => ExcelCom.FormatSelection(style))); }
    catch (Exception e) { return Results.Json(new { ok = false, error = e.Message }); }
});

// Build a sample waterfall chart.
app.MapPost("/api/excel/waterfall", () =>
{
    try { return Results.Json(ExcelCom.Instance.Run(ExcelCom.MakeWaterfall)); }
    catch (Exception e) { return Results.Json(new { ok = false, error = e.Message }); }
});

// The live Excel selection inspected for linking.
app.MapGet("/api/excel/selection", () =>
{
    try { return Results.Json(ExcelCom.Instance.Run<object>(ExcelCom.InspectSelection)); }
    catch (Exception e) { return Results.Json(new { ok = false, error = e.Message }); }
});

// The active workbook's identity.
app.MapGet("/api/excel/active", () =>
{
    try { return Results.Json(ExcelCom.Instance.Run<object>(ExcelCom.ActiveWorkbookInfo)); }
    catch (Exception e) { return Results.Json(new { ok = false, error = e.Message }); }
});

// Navigate Excel to a link's remembered location.
app.MapPost("/api/excel/goto", async (HttpContext ctx) =>
{
    LinkDto? link;
    try { link = await JsonSerializer.DeserializeAsync<LinkDto>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
    catch { return Results.Json(new { ok = false, error = "Bad request." }); }
    try { return Results.Json(ExcelCom.Instance.Run(() => ExcelCom.GoTo(link))); }
    catch (Exception e) { return Results.Json(new { ok = false, error = e.Message }); }
});
// State of a link's source.
app.MapPost("/api/source/state", async (HttpContext ctx) =>
{
    LinkDto? link;
    try { link = await JsonSerializer.DeserializeAsync<LinkDto>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
    catch { return Results.Json(new { ok = false }); }
    return Results.Json(ExcelCom.SourceState(link));
});

// Collect link references reported from a Word/PowerPoint document.
app.MapPost("/api/links/report", async (HttpContext ctx) =>
{
    ReportDto? rep;
    try { rep = await JsonSerializer.DeserializeAsync<ReportDto>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
    catch { return Results.Json(new { ok = false }); }
    LinkStore.ReportDoc(rep);
    return Results.Json(new { ok = true });
});
app.MapGet("/api/links/forSource", (string? workbook) =>
    Results.Json(new { ok = true, links = LinkStore.ForSource(workbook ?? "") }));

Console.WriteLine($"ElnoFen Helper on https://localhost:3000  (web root: {webRoot})");
// This blocks until the host shuts down.
app.Run();

// True only when licensing is being enforced AND the user isn't activated — the
// functional endpoints require a license at that point. Status/activate always work.
static bool BridgeOff() => License.Enforced && !License.Current.Licensed;
