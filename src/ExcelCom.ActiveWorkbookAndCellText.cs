/*
 * Reads Excel's running instance over COM to report the active workbook's full path and name, and
 * reads a cell's shown text, using its raw value when the display is only '#' characters.
 */
using System;

namespace ElnoFen.Helper
{
    public sealed partial class ExcelCom
    {
        public static object ActiveWorkbookInfo()
        {
            dynamic? app = GetActive("Excel.Application");
            if (app == null) return new { available = true, running = false };
            dynamic? activeWorkbook = null;
            // Any COM failure counts as not running, and the finally block releases both
            // references on every path.
            try { activeWorkbook = app.ActiveWorkbook; if (activeWorkbook == null) return new { available = true, running = false }; return new { available = true, running = true, fileName = (string)activeWorkbook.FullName, name = (string)activeWorkbook.Name }; }
            catch { return new { available = true, running = false }; }
            finally { Release(activeWorkbook); Release(app); }
        }

        private static string CellText(dynamic? cell)
        {
            string text = Convert.ToString(cell.Text) ?? "";
            // A display such as "####" trims to empty.
            if (text.Length > 0 && text.Trim('#').Length == 0)
            {
                // If formatting Value2 fails, the hash text is returned unchanged.
                try { return Fmt(cell.Value2); }
                catch { }
            }
            return text;
        }
    }
}
