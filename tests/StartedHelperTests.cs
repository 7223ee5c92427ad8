/*
 * Runs the helper as a separate dotnet process from a copy of this test build, with an enforcing
 * config.json and with HOME, the XDG folders and the web folder all pointed into one temporary
 * folder, then talks to it over HTTPS. The constructor builds that copy and folder layout, and
 * Start launches the process and polls it until it answers. The certificate callback writes the
 * localhost thumbprint into the shared _thumbprint field, which the first test compares across two
 * starts. Dispose removes the whole temporary tree.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ElnoFen.Helper.Tests;

/// <summary>
/// The helper started as its own process (Kestrel, HTTPS on localhost:3000), from a copy of the
/// program whose config.json turns licence enforcement on, with its user folders in a temporary folder.
/// </summary>
public sealed class StartedHelperTests : IDisposable
{
    readonly string _home = Directory.CreateTempSubdirectory("elnofen-run-").FullName;
    readonly string _program;
    /// <summary>
    /// Set again on every TLS handshake; null when the presented certificate's subject isn't
    /// CN=localhost.
    /// </summary>
    string? _thumbprint;

    public StartedHelperTests()
    {
        _program = Path.Combine(_home, "program");
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the build output, so subfolders are reproduced
            // under program.
            var copy = Path.Combine(_program, Path.GetRelativePath(AppContext.BaseDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // Overwrites any config.json copied from the build output.
        File.WriteAllText(Path.Combine(_program, "config.json"), "{ \"enforceLicense\": true }");
        Directory.CreateDirectory(Path.Combine(_home, "Documents"));
        Directory.CreateDirectory(Path.Combine(_home, ".local", "share"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_home, "web")).FullName, "index.html"), "started pane");
    }

    /// <summary>Starts the helper and waits (20 s at most) until it answers over HTTPS.</summary>
    async Task<(Process, HttpClient)> Start()
    {
        var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(_program, "ElnoFen.Helper.dll") + "\"") { RedirectStandardOutput = true };
        start.Environment["HOME"] = _home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_home, ".local", "share");
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(_home, ".config");
        start.Environment["ELNOFEN_WEB"] = Path.Combine(_home, "web");
        var process = Process.Start(start)!;
        var client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                // Any certificate is accepted so the helper's own certificate passes validation; a
                // null here makes the later Assert.NotNull fail.
                _thumbprint = cert!.Subject == "CN=localhost" ? cert.Thumbprint : null;
                return true;
            },
        }) { BaseAddress = new Uri("https://localhost:3000") };
        // Retries every 200 ms. Any response counts as ready, even an error status. The exception
        // filter lets HttpRequestException escape once 20 s have passed or the process has exited.
        for (var waited = Stopwatch.StartNew(); ; await Task.Delay(200))
        {
            try { await client.GetAsync("/api/version"); return (process, client); }
            catch (HttpRequestException) when (waited.Elapsed < TimeSpan.FromSeconds(20) && !process.HasExited) { }
        }
    }

    static void Stop(Process process)
    {
        // The true argument kills the whole process tree; WaitForExit then lets the next Start
        // reuse port 3000.
        process.Kill(true);
        process.WaitForExit();
    }

    [Fact]
    public async Task Serves_https_on_port_3000_with_a_localhost_certificate_kept_across_starts()
    {
        var (first, client) = await Start();
        try { Assert.Equal("started pane", await client.GetStringAsync("/")); }
        finally { Stop(first); }
        var thumbprint = _thumbprint;
        Assert.NotNull(thumbprint);
        var (second, _) = await Start();
        Stop(second);
        // Equal thumbprints mean the second start reused the certificate kept under _home.
        Assert.Equal(thumbprint, _thumbprint);
    }

    [Fact]
    public async Task Enforced_licence_gates_capture_and_recapture()
    {
        var (helper, client) = await Start();
        try
        {
            var capture = await client.GetFromJsonAsync<JsonElement>("/api/excel/capture?kind=table");
            Assert.Equal("ElnoFen isn't activated. Open the pane to sign in.", capture.GetProperty("error").GetString());
            var recapture = await (await client.PostAsJsonAsync("/api/excel/recapture", new { workbook = "/a/Book.xlsx" })).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("ElnoFen isn't activated. Open the pane to sign in.", recapture.GetProperty("error").GetString());
            Assert.Equal("Not available.", (await client.GetFromJsonAsync<JsonElement>("/api/license/issue?email=a@b.c")).GetProperty("error").GetString());
            var status = await client.GetFromJsonAsync<JsonElement>("/api/license/status");
            Assert.Equal((false, true), (status.GetProperty("licensed").GetBoolean(), status.GetProperty("enforced").GetBoolean()));
        }
        finally { Stop(helper); }
    }

    public void Dispose()
    {
        // Failures are swallowed so cleanup never fails a test.
        try { Directory.Delete(_home, true); } catch { }
    }
}
