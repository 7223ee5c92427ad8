/*
 * Starts the helper's web app once for every test, inside a temporary home folder, and gives tests
 * helpers that return parsed JSON. The constructor builds Documents, app data and a small web
 * root. It then points HOME, the XDG variables and ELNOFEN_WEB at them and clears the OneDrive
 * variables, all before the factory is created. Dispose tears down the client, the factory and the
 * folder.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace ElnoFen.Helper.Tests;

/// <summary>
/// The real Program, started once for all tests, with the user's folders (Documents, local
/// application data) and the web root in a temporary folder. The helper's state is process-wide,
/// so every test runs in one collection, one after another.
/// </summary>
public sealed class HelperFixture : IDisposable
{
    public string Home { get; } = Directory.CreateTempSubdirectory("elnofen-").FullName;
    public string Documents => Path.Combine(Home, "Documents");
    public string AppData => Path.Combine(Home, ".local", "share");
    readonly WebApplicationFactory<Program> _factory;
    public HttpClient Client { get; }

    public HelperFixture()
    {
        Directory.CreateDirectory(Documents);
        Directory.CreateDirectory(AppData);
        var web = Directory.CreateDirectory(Path.Combine(Home, "web")).FullName;
        File.WriteAllText(Path.Combine(web, "index.html"), "<html>pane</html>");
        File.WriteAllBytes(Path.Combine(web, "logo.png"), new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        // With no OneDrive sync root set, an http workbook link resolves to no local file.
        foreach (var v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }) Environment.SetEnvironmentVariable(v, null);
        Environment.SetEnvironmentVariable("ELNOFEN_WEB", web);
        _factory = new WebApplicationFactory<Program>();
        Client = _factory.CreateClient();
    }

    public async Task<JsonElement> Get(string path) =>
        await (await Client.GetAsync(path)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// A null body is sent as an empty JSON object.
    /// </summary>
    public async Task<JsonElement> Post(string path, object? body = null) =>
        await (await Client.PostAsJsonAsync(path, body ?? new { })).Content.ReadFromJsonAsync<JsonElement>();

    public void Dispose()
    {
        Client.Dispose();
        _factory.Dispose();
        // A failed delete is ignored so teardown still finishes.
        try { Directory.Delete(Home, true); } catch { }
    }
}

/// <summary>
/// Test classes in this collection share one fixture and run one after another.
/// </summary>
[CollectionDefinition("helper")]
public sealed class HelperCollection : ICollectionFixture<HelperFixture> { }
