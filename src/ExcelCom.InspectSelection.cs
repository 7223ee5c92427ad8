using System;

namespace ElnoFen.Helper;

/// <summary>
/// Reads the current selection of the active Excel session over OLE Automation.
/// </summary>
public sealed partial class ExcelCom
{
    /// <summary>
    /// Returns one of:
    ///   { ok = false, error }                                          — nothing usable to inspect
    ///   { ok = true, type = "chart", workbook, sheet, name }           — active chart
    ///   { ok = true, type = "cell",  workbook, sheet, address, text }  — single-cell selection
    ///   { ok = true, type = "range", workbook, sheet, address, rows, cols } — multi-cell selection
    /// where text is the cell's displayed text or the empty string.
    /// </summary>
    public static object InspectSelection()
    {
        dynamic? xl = GetActive("Excel.Application");
        if (xl == null) return new { ok = false, error = "Excel isn't running. Open your workbook and select something to link." };

        // Every COM reference taken below is declared here so the finally block can release it on
        // every exit path, including early returns and exceptions.
        dynamic? book = null, sheet = null, sel = null, chart = null, chartObject = null;
        try
        {
            book = xl.ActiveWorkbook;
            if (book == null) return new { ok = false, error = "No workbook is open in Excel." };

            string workbook  = (string)book.FullName;
            sheet            = xl.ActiveSheet;
            string sheetName = (string)sheet.Name;
            // ActiveChart throws when no chart is active; that's an expected path
            // (regular cell selection), not an error.
            try { chart = xl.ActiveChart; } catch { chart = null; }

            if (chart != null)
            {
                // The sheet-level name comes from the chart's Parent, not from the chart itself.
                chartObject = chart.Parent;
                return new { ok = true, type = "chart", workbook, sheet = sheetName, name = (string)chartObject.Name };
            }

            sel = xl.Selection;
            string address;
            int rows, cols;
            try
            {
                address = (string)sel.Address;
                // A multi-area selection reports only its first area's Rows and Columns counts.
                // The Address string still lists every area.
                rows    = (int)sel.Rows.Count;
                cols    = (int)sel.Columns.Count;
            }
            catch { return new { ok = false, error = "Select a cell, range or chart in Excel first." }; }  // active object isn't a range/chart

            // Returning the cell text only for a 1x1 selection avoids reading Text on a large
            // range.
            if (rows == 1 && cols == 1)
            {
                string text = "";
                try
                {
                    // Text is the displayed, formatted value. A null result becomes the empty
                    // string, as the summary promises.
                    text = Convert.ToString(sel.Text) ?? "";
                }
                catch { /* leave empty */ }
                return new { ok = true, type = "cell", workbook, sheet = sheetName, address, text };
            }
            return new { ok = true, type = "range", workbook, sheet = sheetName, address, rows, cols };
        }
        finally
        {
            Release(chartObject);
            Release(chart);
            Release(sel);
            Release(sheet);
            Release(book);
            Release(xl);
        }
    }
}
