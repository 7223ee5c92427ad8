using System.Text.Json;
using ElnoFen.Stubs;
using Xunit;
using Excel = ElnoFen.Stubs.Excel;
using PowerPoint = ElnoFen.Stubs.PowerPoint;

namespace ElnoFen.Helper.Tests;

/// <summary>The Excel and PowerPoint jobs, each against freshly started stand-ins.</summary>
[Collection("helper")]
public class OfficeTests(HelperFixture helper)
{
    static Excel.Application StartExcel()
    {
        var excel = new Excel.Application();
        // Register stores the app by its class GUID, so this instance replaces whichever Excel an
        // earlier test left running.
        RunningObjects.Register(excel);
        return excel;
    }

    async Task<string> Demo()
    {
        StartExcel();
        // The helper builds the demo workbook in the Excel just registered and returns the path it
        // saved to.
        return (await helper.Post("/api/demo/excel")).GetProperty("path").GetString()!;
    }

    Task<JsonElement> GoTo(string workbook, string address) =>
        helper.Post("/api/excel/goto", new { workbook, sheet = "P&L", address });

    async Task<string> CaptureText() => (await helper.Get("/api/excel/capture?kind=text")).GetProperty("text").GetString()!;

    /// <summary>
    /// Checks that the decoded image starts with the first four bytes of the PNG signature.
    /// </summary>
    static void AssertPng(JsonElement capture) =>
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(capture.GetProperty("imageBase64").GetString()!)[..4]);

    [Fact]
    public async Task Demo_workbook_is_saved_under_documents()
    {
        var path = await Demo();
        Assert.Equal(Path.Combine(helper.Documents, "ElnoFen Demo", "ElnoFen Demo Model.xlsx"), path);
        Assert.True(File.Exists(path));
        var active = await helper.Get("/api/excel/active");
        Assert.Equal(path, active.GetProperty("fileName").GetString());
        Assert.Equal("ElnoFen Demo Model.xlsx", active.GetProperty("name").GetString());

        // A save that fails leaves the user's Excel with its alerts back on.
        File.Delete(path);
        Directory.CreateDirectory(path);
        var excel = StartExcel();
        try { Assert.False((await helper.Post("/api/demo/excel")).GetProperty("ok").GetBoolean()); }
        finally { Directory.Delete(path); }
        Assert.True(excel.DisplayAlerts);
    }

    [Fact]
    public async Task Selection_is_inspected_as_range_or_cell()
    {
        var path = await Demo();
        var range = await helper.Get("/api/excel/selection");
        // Right after the demo the selection is A1:E6 on P&L, 6 rows by 5 columns. After GoTo B2
        // it is a single cell, whose text "$1,240" is the value shown through its number format.
        Assert.Equal(("range", "$A$1:$E$6", 6, 5, "P&L", path), (range.GetProperty("type").GetString(), range.GetProperty("address").GetString(),
            range.GetProperty("rows").GetInt32(), range.GetProperty("cols").GetInt32(), range.GetProperty("sheet").GetString(), range.GetProperty("workbook").GetString()));
        Assert.True((await GoTo(path, "B2")).GetProperty("ok").GetBoolean());
        var cell = await helper.Get("/api/excel/selection");
        Assert.Equal(("cell", "$B$2", "$1,240"), (cell.GetProperty("type").GetString(), cell.GetProperty("address").GetString(), cell.GetProperty("text").GetString()));
    }

    [Fact]
    public async Task GoTo_selects_the_links_range_and_reports_a_workbook_not_on_this_pc()
    {
        var path = await Demo();
        await GoTo(path, "$C$4");
        // GoTo accepts an absolute address such as "$C$4" as well as "B2". For a workbook it can't
        // find, the error names only the file, not its folder.
        Assert.Equal("$943", await CaptureText());
        var missing = await GoTo(Path.Combine(helper.Documents, "Elsewhere.xlsx"), "B2");
        Assert.Equal("Couldn't find \"Elsewhere.xlsx\" on this PC. Open it in Excel manually.", missing.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Capture_gives_a_table_text_and_a_picture_of_the_selection()
    {
        var path = await Demo();
        var table = await helper.Get("/api/excel/capture?kind=table");
        // The table's name is the sheet and the address without "$" signs. Row 1 of the table is
        // the sheet's second row, the Revenue row. srcSize must equal the saved file's size on
        // disk.
        Assert.Equal("P&L!A1:E6 (table)", table.GetProperty("name").GetString());
        Assert.Equal(new[] { "Revenue", "$1,240", "$1,395", "$1,512", "$1,688" },
            table.GetProperty("table")[1].EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(new FileInfo(path).Length, table.GetProperty("srcSize").GetInt64());
        AssertPng(await helper.Get("/api/excel/capture?kind=range"));
        await GoTo(path, "A3");
        Assert.Equal("COGS", await CaptureText());
    }

    [Fact]
    public async Task Capture_fails_without_a_workbook_a_saved_one_or_an_active_chart()
    {
        var excel = StartExcel();
        // A fresh Excel has no workbook. Workbooks.Add gives an unsaved "Book1" whose full name
        // has no folder, so the helper asks for a save. After the demo a range is selected and no
        // chart is active, so a chart capture is refused.
        Assert.Equal("No workbook is open in Excel.", (await helper.Get("/api/excel/capture?kind=table")).GetProperty("error").GetString());
        excel.Workbooks.Add();
        Assert.StartsWith("Save the workbook first", (await helper.Get("/api/excel/capture?kind=table")).GetProperty("error").GetString());
        await Demo();
        Assert.Equal("Select a chart in Excel (click its border), then insert.",
            (await helper.Get("/api/excel/capture?kind=chart")).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Format_styles_change_the_shown_text_and_unknown_ones_are_refused()
    {
        var path = await Demo();
        await GoTo(path, "B2");
        // Worked example: B2 holds 1240. Percent shows 1240 × 100 with one decimal, "124000.0%".
        // Thousands shows 1240 / 1000 with one decimal and a k, "1.2k". An unknown style is
        // refused and leaves the last format in place.
        await helper.Post("/api/excel/format?style=percent");
        Assert.Equal("124000.0%", await CaptureText());
        await helper.Post("/api/excel/format?style=thousands");
        Assert.Equal("1.2k", await CaptureText());
        Assert.Equal("Unknown format.", (await helper.Post("/api/excel/format?style=bold")).GetProperty("error").GetString());
        Assert.Equal("1.2k", await CaptureText());
    }

    [Fact]
    public async Task Waterfall_becomes_the_selected_chart_and_captures_as_a_picture()
    {
        await Demo();
        // The waterfall is the sheet's first chart, so it is named "Chart 1", and it becomes the
        // active chart, so the selection reports a chart and a chart capture succeeds.
        Assert.True((await helper.Post("/api/excel/waterfall")).GetProperty("ok").GetBoolean());
        var selection = await helper.Get("/api/excel/selection");
        Assert.Equal(("chart", "Chart 1"), (selection.GetProperty("type").GetString(), selection.GetProperty("name").GetString()));
        var chart = await helper.Get("/api/excel/capture?kind=chart");
        Assert.Equal("Chart 1", chart.GetProperty("chart").GetString());
        AssertPng(chart);
    }

    [Fact]
    public async Task Recapture_reads_the_open_workbook_else_opens_it_from_disk_and_closes_it()
    {
        var path = await Demo();
        var link = new { kind = "table", workbook = path, sheet = "P&L", address = "$A$2:$B$3", name = "P&L!A2:B3 (table)" };
        // The percent format goes onto the demo's selection, A1:E6, but is not saved. While the
        // workbook is open, recapture reads the live cells: table[0][1] is B2, showing
        // "124000.0%". After StartExcel the new Excel has nothing open, so the file is read from
        // disk and shows the saved formats, such as "-$416" for COGS. Afterwards Excel must report
        // running false.
        await helper.Post("/api/excel/format?style=percent");
        var open = await helper.Post("/api/excel/recapture", link);
        Assert.Equal("124000.0%", open.GetProperty("table")[0][1].GetString());
        StartExcel();
        var fromDisk = await helper.Post("/api/excel/recapture", link);
        Assert.Equal(new[] { "COGS", "-$416" }, fromDisk.GetProperty("table")[1].EnumerateArray().Select(c => c.GetString()));
        Assert.False((await helper.Get("/api/excel/active")).GetProperty("running").GetBoolean());
        // A workbook given by URL is not opened from disk; the helper asks the user to open it in
        // Excel instead.
        var cloud = await helper.Post("/api/excel/recapture", link with { workbook = "https://contoso.sharepoint.com/Book.xlsx" });
        Assert.StartsWith("Open \"Book.xlsx\" in Excel", cloud.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Hand_off_is_taken_once_by_its_host_only()
    {
        var path = await Demo();
        await GoTo(path, "B2");
        // The target is sent as "Word" and comes back as "word". A take by PowerPoint finds
        // nothing. The first take by Word gets the B2 text, and a second one finds the slot empty.
        // "excel" is not an allowed target.
        var sent = await helper.Post("/api/pending/send?target=Word");
        Assert.Equal(("text", "word"), (sent.GetProperty("kind").GetString(), sent.GetProperty("target").GetString()));
        Assert.True((await helper.Get("/api/pending/take?host=powerpoint")).GetProperty("empty").GetBoolean());
        var taken = await helper.Get("/api/pending/take?host=word");
        Assert.Equal("$1,240", taken.GetProperty("capture").GetProperty("text").GetString());
        Assert.True((await helper.Get("/api/pending/take?host=word")).GetProperty("empty").GetBoolean());
        Assert.Equal("Bad target.", (await helper.Post("/api/pending/send?target=excel")).GetProperty("error").GetString());
    }

    [Fact]
    public async Task PowerPoint_tags_the_selected_picture_and_replaces_it_by_id()
    {
        // The new instance replaces the PowerPoint started with RunningObjects. Its single slide
        // holds one picture, already selected, and its frame is kept for comparison.
        var ppt = new PowerPoint.Application();
        RunningObjects.Register(ppt);
        var shapes = ppt.ActivePresentation.Slides[1].Shapes;
        var frame = (shapes[1].Left, shapes[1].Top, shapes[1].Width, shapes[1].Height);
        Assert.Equal("Missing id.", (await helper.Post("/api/ppt/tag")).GetProperty("error").GetString());
        Assert.True((await helper.Post("/api/ppt/tag?id=link-1")).GetProperty("ok").GetBoolean());
        // The replacement bytes are not a real PNG; the test only checks that the picture is
        // swapped by tag id.
        var png = Convert.ToBase64String("new picture"u8.ToArray());
        Assert.True((await helper.Post("/api/ppt/replace", new { id = "link-1", imageBase64 = png })).GetProperty("found").GetBoolean());
        // The shape count stays at 1, and the replacement keeps the old picture's frame and
        // carries its tag.
        Assert.Equal(1, shapes.Count);
        Assert.Equal((frame, "link-1"), ((shapes[1].Left, shapes[1].Top, shapes[1].Width, shapes[1].Height), shapes[1].Tags["ELNOFEN"]));
        Assert.False((await helper.Post("/api/ppt/replace", new { id = "link-2", imageBase64 = png })).GetProperty("found").GetBoolean());
        Assert.StartsWith("Couldn't tag the inserted shape", (await helper.Post("/api/ppt/tag?id=link-3")).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Office_jobs_report_applications_that_are_not_running()
    {
        StartExcel();
        Assert.True((await helper.Get("/api/health")).GetProperty("excel").GetBoolean());
        // Revoke leaves the ProgID's class known but removes the running instance, so the lookup
        // for a running object fails for both applications.
        RunningObjects.Revoke("Excel.Application");
        RunningObjects.Revoke("PowerPoint.Application");
        try
        {
            Assert.False((await helper.Get("/api/health")).GetProperty("excel").GetBoolean());
            Assert.StartsWith("Excel isn't running.", (await helper.Get("/api/excel/capture?kind=text")).GetProperty("error").GetString());
            Assert.Equal("Excel isn't running.", (await helper.Post("/api/excel/waterfall")).GetProperty("error").GetString());
            Assert.Equal("PowerPoint isn't running.", (await helper.Post("/api/ppt/tag?id=x")).GetProperty("error").GetString());
        }
        finally
        {
            // Both applications are registered again so that later tests in the collection find
            // them running.
            StartExcel();
            RunningObjects.Register(new PowerPoint.Application());
        }
    }
}
