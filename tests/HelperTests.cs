/*
 * Drives the helper's HTTP API through the shared fixture and checks each JSON answer: the pane's
 * static files and their caching, health and version, licence keys, update status, pane logging,
 * the shortcut harness, the document library, source workbook state and the link registry. All
 * tests in the "helper" collection share one fixture and xUnit does not run them in parallel, so
 * state one test leaves (an activated licence, library files, reported links, recorded shortcuts)
 * is still there for the next. The shortcut test therefore resets the harness before it records
 * anything.
 */
using System.Text;
using Xunit;

namespace ElnoFen.Helper.Tests;

[Collection("helper")]
public class HelperTests(HelperFixture helper)
{
    [Fact]
    public async Task Web_root_is_served_with_cache_headers_by_type()
    {
        // The HTML root must never be reused from a cache (no-cache, no-store, must-revalidate,
        // not public), while a PNG may be cached publicly for one hour, so the helper picks the
        // Cache-Control header by file type.
        var page = await helper.Client.GetAsync("/");
        Assert.Equal("<html>pane</html>", await page.Content.ReadAsStringAsync());
        Assert.True(page.Headers.CacheControl is { NoCache: true, NoStore: true, MustRevalidate: true, Public: false });
        var icon = await helper.Client.GetAsync("/logo.png");
        Assert.True(icon.Headers.CacheControl is { Public: true, NoCache: false });
        Assert.Equal(TimeSpan.FromHours(1), icon.Headers.CacheControl.MaxAge);
    }

    [Fact]
    public async Task Health_and_version()
    {
        var health = await helper.Get("/api/health");
        Assert.True(health.GetProperty("ok").GetBoolean());
        Assert.True(health.GetProperty("licensed").GetBoolean());
        Assert.Equal("1.0.0", (await helper.Get("/api/version")).GetProperty("version").GetString());
    }

    [Fact]
    public async Task Licence_key_from_issue_activates_and_deactivate_clears_it()
    {
        var key = (await helper.Get("/api/license/issue?email=ann@example.com")).GetProperty("key").GetString();
        var activated = await helper.Post("/api/license/activate", new { email = " Ann@Example.com ", key = key!.ToLowerInvariant() });
        Assert.True(activated.GetProperty("ok").GetBoolean());
        var status = await helper.Get("/api/license/status");
        Assert.Equal("Ann@Example.com", status.GetProperty("email").GetString());
        Assert.False(status.GetProperty("enforced").GetBoolean());
        await helper.Post("/api/license/deactivate");
        Assert.Equal(System.Text.Json.JsonValueKind.Null, (await helper.Get("/api/license/status")).GetProperty("email").ValueKind);
        // Deactivation has to remove the issued key from license.json under the AppData folder,
        // not only clear the status.
        Assert.DoesNotContain(key, File.ReadAllText(Path.Combine(helper.AppData, "ElnoFen", "license.json")));
    }

    [Fact]
    public async Task Licence_rejects_an_email_without_at_and_a_wrong_key()
    {
        var key = (await helper.Get("/api/license/issue?email=ann@example.com")).GetProperty("key").GetString();
        // Three refusals, in order: an email with no "@" is caught before the key is checked, a
        // key issued to a different email is refused with the email-mismatch message, and a key
        // whose first three characters are replaced by "XX-" only has to fail.
        var noAt = await helper.Post("/api/license/activate", new { email = "ann.example.com", key });
        Assert.Equal("Enter the email the license was issued to.", noAt.GetProperty("error").GetString());
        var otherEmail = await helper.Post("/api/license/activate", new { email = "bob@example.com", key });
        Assert.Equal("That license key isn't valid for this email.", otherEmail.GetProperty("error").GetString());
        var badShape = await helper.Post("/api/license/activate", new { email = "ann@example.com", key = "XX-" + key![3..] });
        Assert.False(badShape.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Update_check_without_an_update_url_offers_none()
    {
        // No update URL is configured here, so the status offers no update and reports the
        // helper's own version, "1.0.0".
        var update = await helper.Get("/api/update/status");
        Assert.False(update.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal("1.0.0", update.GetProperty("version").GetString());
    }

    [Fact]
    public async Task Pane_log_lands_in_the_helper_log_cut_at_4000_chars()
    {
        // The body is 11 + 4100 = 4111 characters. The log must hold "[pane] " followed by the
        // first 4000 of them and a newline. All helper-*.log files are read together, so the test
        // does not depend on the log file's exact name.
        var body = "pane-error-" + new string('x', 4100);
        await helper.Client.PostAsync("/api/log", new StringContent(body, Encoding.UTF8, "text/plain"));
        var log = string.Concat(Directory.GetFiles(Path.Combine(helper.AppData, "ElnoFen", "logs"), "helper-*.log").Select(File.ReadAllText));
        Assert.Contains("[pane] " + body[..4000] + Environment.NewLine, log);
    }

    [Fact]
    public async Task Shortcut_harness_records_lists_and_resets()
    {
        // The harness keeps events in the order they arrive and returns only the ids checked here;
        // a reset leaves the list empty.
        await helper.Post("/api/test/shortcuts/reset");
        await helper.Post("/api/test/shortcut", new { id = "F2", host = "word" });
        await helper.Post("/api/test/shortcut", new { id = "Esc", host = "powerpoint" });
        var events = (await helper.Get("/api/test/shortcuts")).GetProperty("events");
        Assert.Equal(new[] { "F2", "Esc" }, events.EnumerateArray().Select(e => e.GetProperty("id").GetString()));
        await helper.Post("/api/test/shortcuts/reset");
        Assert.Equal(0, (await helper.Get("/api/test/shortcuts")).GetProperty("events").GetArrayLength());
    }

    [Fact]
    public async Task Library_is_seeded_and_serves_text_and_images()
    {
        var list = await helper.Get("/api/library/list");
        var root = list.GetProperty("root").GetString()!;
        Assert.Equal(Path.Combine(helper.Documents, "ElnoFen Library"), root);
        Assert.Contains(list.GetProperty("items").EnumerateArray(), i => i.GetProperty("file").GetString() == "Standard Disclaimer.txt");
        var text = await helper.Get("/api/library/item?file=Standard%20Disclaimer.txt");
        Assert.StartsWith("This document is for informational purposes only", text.GetProperty("content").GetString());
        // The three bytes 1, 2, 3 are not a real PNG, yet the item comes back as an image with the
        // Base64 "AQID", so the type is decided by the file name.
        File.WriteAllBytes(Path.Combine(root, "Logo.png"), new byte[] { 1, 2, 3 });
        var image = await helper.Get("/api/library/item?file=Logo.png");
        Assert.Equal("image", image.GetProperty("type").GetString());
        Assert.Equal("AQID", image.GetProperty("content").GetString());
    }

    [Theory]
    [InlineData("../secret.txt", "Bad name.")]
    [InlineData("Missing.txt", "Item not found.")]
    [InlineData("Deck.pptx", "Unsupported type.")]
    public async Task Library_item_refuses_paths_missing_and_unsupported_files(string file, string error)
    {
        var root = (await helper.Get("/api/library/list")).GetProperty("root").GetString()!;
        // Deck.pptx is written empty so that the third case reaches the type check rather than the
        // not-found one; "../secret.txt" has to be refused by name before any file is looked up.
        File.WriteAllText(Path.Combine(root, "Deck.pptx"), "");
        var item = await helper.Get("/api/library/item?file=" + Uri.EscapeDataString(file));
        Assert.Equal(error, item.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Source_state_of_an_existing_and_a_missing_workbook()
    {
        var path = Path.Combine(helper.Documents, "Budget.xlsx");
        File.WriteAllBytes(path, new byte[42]);
        var state = await helper.Post("/api/source/state", new { workbook = path });
        Assert.True(state.GetProperty("exists").GetBoolean());
        Assert.Equal(42, state.GetProperty("size").GetInt64());
        var missing = await helper.Post("/api/source/state", new { workbook = Path.Combine(helper.Documents, "Gone.xlsx") });
        Assert.False(missing.GetProperty("exists").GetBoolean());
    }

    [Fact]
    public async Task Link_registry_replaces_a_documents_links_and_matches_sources_by_file_name()
    {
        // Worked example: Memo.docx reports a and b; memo.DOCX is the same document in another
        // case and replaces them with c; Deck.pptx reports d for /archive/Sales.xlsx and e for
        // Costs.xlsx. Asking for /finance/Sales.xlsx gives c and d, because d matches on file name
        // alone. Order() makes the check independent of the order the links come back in.
        await helper.Post("/api/links/report", new { destDoc = "/docs/Memo.docx", host = "pc1",
            links = new[] { new { id = "a", workbook = "/finance/Sales.xlsx" }, new { id = "b", workbook = "/finance/Sales.xlsx" } } });
        await helper.Post("/api/links/report", new { destDoc = "/docs/memo.DOCX", host = "pc1",
            links = new[] { new { id = "c", workbook = "/finance/Sales.xlsx" } } });
        await helper.Post("/api/links/report", new { destDoc = "/docs/Deck.pptx", host = "pc2",
            links = new[] { new { id = "d", workbook = "/archive/Sales.xlsx" }, new { id = "e", workbook = "/finance/Costs.xlsx" } } });
        var links = (await helper.Get("/api/links/forSource?workbook=" + Uri.EscapeDataString("/finance/Sales.xlsx"))).GetProperty("links");
        Assert.Equal(new[] { "c", "d" }, links.EnumerateArray().Select(l => l.GetProperty("id").GetString()).Order());
    }
}
