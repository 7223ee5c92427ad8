using System;
using System.IO;

namespace ElnoFen.Helper
{

public sealed partial class ExcelCom
{
    // Re-capture an Excel link into a CaptureResult: a grid for tables, the
    // first cell's text for text links, an image for everything else.
    public CaptureResult Recapture(LinkDto link)
    {
        // Fail before any COM work when there is no workbook to look up.
        if (link == null || string.IsNullOrEmpty(link.Workbook)) return CaptureResult.Fail("Missing source.");

        dynamic app = GetActive("Excel.Application");
        bool createdApp = false, openedHere = false;
        dynamic wb = null, ws = null, target = null, chartObject = null, chart = null;
        try
        {
            // Find a live workbook first, matched on the source stored at link time.
            if (app != null) wb = FindOpenWorkbook(app, link.Workbook);

            if (wb == null)
            {
                // Never opened: a local drive path opens from disk directly; a
                // cloud link must already be open in Excel to refresh.
                string path = (link.Workbook.Contains(Path.DirectorySeparatorChar) && Path.IsPathRooted(link.Workbook) && File.Exists(link.Workbook))
                    ? link.Workbook : TryLocalFromOneDriveUrl(link.Workbook);
                if (path == null)
                    return CaptureResult.Fail("Open \"" + LeafName(link.Workbook) + "\" in Excel, then Refresh (this cloud source must be open to refresh).");
                if (app == null) { app = CreateExcel(); createdApp = true; }
                // The arguments are UpdateLinks false and ReadOnly true, so the disk copy is
                // neither refreshed from its own links nor locked for writing.
                wb = app.Workbooks.Open(path, false, true);
                openedHere = true;
            }

            ws = wb.Worksheets[link.Sheet];
            var cr = new CaptureResult { Ok = true, Kind = link.Kind, Workbook = link.Workbook, Sheet = link.Sheet,
                                         Address = link.Address, Chart = link.Chart, Name = link.Name };
            Stamp(cr, link.Workbook);

            if (link.Kind == "chart")
            {
                chartObject = ws.ChartObjects(link.Chart);
                chart = chartObject.Chart;
                cr.ImageBase64 = ChartToBase64(chart);
            }
            else
            {
                target = ws.Range[link.Address];
                if (link.Kind == "table") cr.Table = RangeToGrid(target);
                else if (link.Kind == "text")
                {
                    // Text links read only the top-left cell, even when the stored address spans
                    // several cells.
                    var c11 = target.Cells[1, 1];
                    try { cr.Text = CellText(c11); }
                    finally { Release(c11); }
                }
                else cr.ImageBase64 = RangeToBase64(target);
            }
            if (openedHere) { try { wb.Close(false); } catch { } }
            return cr;
        }
        finally
        {
            // Release COM references child-first, from chart and range up to sheet, so no
            // reference outlives the object it came from.
            Release(chart); Release(chartObject); Release(target); Release(ws);
            // Close without saving, and only a workbook this call opened; a workbook the user
            // already had open is left open, and only this call's reference to it is released.
            if (openedHere) { try { wb.Close(false); } catch { } }
            Release(wb);
            // Quit only an Excel instance this call started; a user's running Excel stays open
            // with their workbooks.
            if (createdApp) { try { app.Quit(); } catch { } }
            Release(app);
        }
    }
}
}
