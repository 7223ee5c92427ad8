namespace ElnoFen.Helper;

/// <summary>Talks to the *running* Microsoft Excel via COM — no Excel.Interop assembly
/// needed, because everything is dynamic. Falls back gracefully if Excel isn't open.</summary>
public sealed partial class ExcelCom
{
    /// <param name="kind">"text" = first cell of the Selection; "table" = the Selection as a grid;
    /// "chart" = the selected chart; anything else = the Selection as an image.</param>
    public static CaptureResult Capture(string kind)
    {
        dynamic? app = GetActive("Excel.Application");
        if (app == null) return CaptureResult.Fail("Excel isn't running. Open your workbook and select a range or chart.");

        // Declared outside the try so the finally block can release every COM reference on all
        // early returns.
        dynamic? wb = null, ws = null, sel = null;
        try
        {
            wb = app.ActiveWorkbook;
            if (wb == null) return CaptureResult.Fail("No workbook is open in Excel.");

            // FullName of a never-saved workbook has no directory separator, so a name without '\'
            // or '/' is treated as unsaved and rejected; both separators are checked because a
            // cloud-synced workbook can report a URL.
            string path = wb.FullName;
            if (string.IsNullOrEmpty(path) || (!path.Contains('\\') && !path.Contains('/')))
                return CaptureResult.Fail("Save the workbook first — ElnoFen needs a saved source (local or OneDrive) to link to.");

            ws = app.ActiveSheet;
            var r = new CaptureResult { Ok = true, Kind = kind, Workbook = path, Sheet = (string)ws.Name };
            Stamp(r, path);

            if (kind == "chart")
            {
                dynamic? chart = null;
                // ActiveChart can throw instead of returning null when no chart is active, so
                // either outcome ends in the "select a chart" failure below.
                try { chart = app.ActiveChart; } catch { /* not a chart sheet */ }
                if (chart == null) return CaptureResult.Fail("Select a chart in Excel (click its border), then insert.");

                // Name/readme key: prefer the chart object's Name (e.g. "Chart 1") — Chart.Name on
                // an embedded chart is a localized container label, not the real identifier.
                dynamic? chartObject = null;
                try
                {
                    chartObject = chart.Parent; // the chart object holding the stable Name
                    r.Chart = (string)chartObject.Name;
                    r.Name = r.Chart;
                    r.ImageBase64 = ChartToBase64(chart);
                }
                finally { Release(chartObject); Release(chart); }
            }
            else if (kind == "text")
            {
                sel = app.Selection;
                // Cells[1, 1] is the top-left cell of the selection, so a multi-cell selection
                // yields only that cell's text and address.
                var cell = sel.Cells[1, 1];
                try { r.Address = (string)cell.Address; r.Text = CellText(cell); r.Name = r.Sheet + "!" + r.Address.Replace("$", ""); }
                finally { Release(cell); }
            }
            else
            {
                sel = app.Selection;
                r.Address = (string)sel.Address;
                // Address can be null here, so it falls back to empty and the name becomes just
                // "Sheet!".
                r.Name = r.Sheet + "!" + (r.Address ?? "").Replace("$", "") + (kind == "table" ? " (table)" : "");
                if (kind == "table") r.Table = RangeToGrid(sel);            // editable A1-keyed grid
                else                 r.ImageBase64 = RangeToBase64(sel);    // image placeholder
            }
            return r;
        }
        finally
        {
            // Released in reverse order of acquisition, application last.
            Release(sel);
            Release(ws);
            Release(wb);
            Release(app);
        }
    }
}
