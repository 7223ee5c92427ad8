/*
 * Converts Excel COM objects into data: charts and ranges become base64 PNG strings, and ranges
 * become jagged string grids. Charts are exported through a temporary file, and range pictures are
 * captured through the clipboard. For grids, the number of cells decides between reading cell by
 * cell and a single Value2 fetch.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ElnoFen.Helper {
    public sealed partial class ExcelCom {
        static string ChartToBase64(dynamic chart) {
            var path = TempPng(); chart.Export(path, "PNG");
            // Failures when deleting the temporary file are ignored, so the exported bytes are
            // still returned.
            var b = File.ReadAllBytes(path); try { File.Delete(path); } catch { }
            return Convert.ToBase64String(b);
        }
        static string RangeToBase64(dynamic range) {
            // Waits for the image to appear on the clipboard (up to ~1 second).
            range.CopyPicture(1, 2); Image img = null;
            for (int i = 0; i < 25 && img == null; i++) {
                try { if (Clipboard.ContainsImage()) img = Clipboard.GetImage(); }
                catch { }                                               // clipboard busy — try again
                if (img == null) Thread.Sleep(40);
            }
            if (img == null) throw new InvalidOperationException("Couldn't capture the range image from Excel.");
            using (img)
            using (var ms = new MemoryStream()) { img.Save(ms, ImageFormat.Png); return Convert.ToBase64String(ms.ToArray()); }
        }
        static string[][] RangeToGrid(dynamic range) {
            // The product is cast to long so it can't overflow; for example, 30×50 = 1500 reads
            // cell by cell, while 30×51 = 1530 takes the bulk path.
            int rows = (int)range.Rows.Count, cols = (int)range.Columns.Count;
            // Small range → read cell-by-cell
            if ((long)rows * cols <= 1500) {
                var g = new string[rows][];
                for (int r = 0; r < rows; r++) {
                    g[r] = new string[cols];
                    for (int c = 0; c < cols; c++) {
                        // COM indices start at 1, and each cell is released even if CellText
                        // throws.
                        dynamic cell = range.Cells[r + 1, c + 1];
                        try { g[r][c] = CellText(cell); } finally { Release(cell); }
                    }
                }
                return g;
            }
            // Large range → one COM round-trip: read the whole matrix as a 2-D array
            object v = range.Value2; var arr = v as object[,];
            if (arr != null) {
                // Offsetting by the array's own lower bounds keeps indexing correct whatever base
                // the returned array uses.
                int r0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
                var g = new string[rows][];
                for (int r = 0; r < rows; r++) { g[r] = new string[cols]; for (int c = 0; c < cols; c++) g[r][c] = Fmt(arr[r0 + r, c0 + c]); }
                return g;
            }
            return new[] { new[] { Fmt(v) } };   // single cell → scalar
        }
    }
}
