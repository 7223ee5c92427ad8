/*
 * Both methods act on the running Excel instance's current selection and return an anonymous
 * object with an ok flag, plus an error message on failure. One applies a number format chosen
 * from fixed style keys; the other adds a chart beside the selection.
 */
using System;

namespace ElnoFen.Helper;

public sealed partial class ExcelCom {
    public static object FormatSelection(string style) {
        // An unknown key maps to null, so the call fails before Excel is contacted. The trailing
        // commas scale the display: 12345 under "thousands" shows as 12.3k.
        string? f = style switch {
            "currency" => "$#,##0.00",
            "currency0" => "$#,##0",
            "percent" => "0.0%",
            "thousands" => "#,##0.0,\"k\"",
            "millions" => "#,##0.0,,\"m\"",
            "comma" => "#,##0.00",
            _ => null
        };
        if (f == null) return new {
            ok = false,
            error = "Unknown format."
        };
        dynamic? excel = GetActive("Excel.Application");
        if (excel == null) return new {
            ok = false,
            error = "Excel isn't running."
        };
        // Declared outside the try block so that finally can pass it to Release even when reading
        // Selection throws, in which case it is still null.
        dynamic? sel = null;
        try {
            sel = excel.Selection;
            sel.NumberFormat = f;
            return new {
                ok = true
            };
        } catch (Exception ex) {
            return new {
                ok = false,
                error = ex.Message
            };
        } finally {
            Release(sel);
            Release(excel);
        }
    }

    public static object MakeWaterfall() {
        dynamic? excel = GetActive("Excel.Application");
        if (excel == null) return new {
            ok = false,
            error = "Excel isn't running."
        };
        dynamic? source = null, sheet = null, shape = null;
        try {
            source = excel.Selection;
            sheet = excel.ActiveSheet;
            shape = sheet.Shapes.AddChart2(-1, 119);
            try {
                // This places the chart level with the selection and 16 points past its right
                // edge: Left 100 and Width 200 give 316. Failures here are swallowed, so the chart
                // that was already added still counts as success.
                shape.Top = (double)source.Top;
                shape.Left = (double)source.Left + (double)source.Width + 16;
            } catch { /* leave the chart where Excel put it */ }
            return new {
                ok = true
            };
        } catch (Exception ex) {
            return new {
                ok = false,
                error = "Couldn't build the waterfall: " + ex.Message
            };
        } finally {
            Release(shape);
            Release(sheet);
            Release(source);
            Release(excel);
        }
    }
}
