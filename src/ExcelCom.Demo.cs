/*
 * Builds a demo profit-and-loss workbook in Excel through late-bound COM calls and saves it under
 * the user's Documents folder. CreateDemo reuses the instance GetActive finds, or falls back to
 * CreateExcel when that yields null. It writes a header row and a five-line table of quarterly
 * figures, formats it, saves it as .xlsx, then brings the Excel window forward. The result is an
 * anonymous object whose ok flag says whether a path or an error message follows. Every COM
 * reference taken is handed to Release at the end.
 */
using System;

namespace ElnoFen.Helper
{
    /// <summary>
    /// Late-bound COM access to Excel. Avoids PIA versioning problems, no Primary Interop Assembly
    /// required.
    /// </summary>
    public sealed partial class ExcelCom
    {
        public static object CreateDemo()
        {
            dynamic? excel = GetActive("Excel.Application");
            if (excel == null)
            {
                excel = CreateExcel();
                try { excel.Visible = true; } catch { }
            }

            // Declared outside the try so the finally block can reach them; they are still null if
            // the failure comes before they are assigned.
            dynamic wb = null!, sheet = null!;
            try
            {
                try { excel.Visible = true; } catch { }
                wb = excel.Workbooks.Add();
                sheet = wb.Worksheets[1];
                sheet.Name = "P&L";
                string[] labels = { "P&L ($k)", "Q1", "Q2", "Q3", "Q4" };
                object[,] values =
                {
                    { "Revenue",      1240d, 1395d, 1512d, 1688d },
                    { "COGS",         -416d,  -452d,  -489d,  -540d },
                    { "Gross profit", 824d,   943d,   1023d, 1148d },
                    { "Opex",        -510d,  -518d,  -544d,  -561d },
                    { "EBITDA",       314d,   425d,   479d,  587d }
                };
                // Excel cells are 1-based, so column c goes to sheet column c + 1.
                for (int c = 0; c < 5; c++) sheet.Cells[1, c + 1].Value2 = labels[c];
                for (int r = 0; r < 5; r++)
                {
                    // Row 1 holds the labels, so table row r lands on sheet row r + 2: Revenue (r
                    // = 0) fills A2:E2 and EBITDA fills A6:E6, which is the B2:E6 block formatted
                    // below.
                    sheet.Cells[r + 2, 1].Value2 = (string)values[r, 0];
                    for (int c = 1; c < 5; c++) sheet.Cells[r + 2, c + 1].Value2 = (double)values[r, c];
                }
                sheet.Range["A1:E1"].Font.Bold = true;
                sheet.Range["B2:E6"].NumberFormat = "$#,##0";
                sheet.Columns["A:E"].AutoFit();

                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElnoFen Demo");
                System.IO.Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, "ElnoFen Demo Model.xlsx");
                // If the old file cannot be deleted, for example because it is open, a
                // time-stamped name is used instead: at 14:05:09 it becomes "ElnoFen Demo Model
                // 140509.xlsx".
                try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
                catch { path = System.IO.Path.Combine(dir, $"ElnoFen Demo Model {DateTime.Now:HHmmss}.xlsx"); }

                // Suppresses Excel's overwrite and compatibility prompts, which would otherwise
                // block the COM call; they are back on whether or not the save succeeds.
                excel.DisplayAlerts = false;
                try { wb.SaveAs(path, 51 /* xlOpenXMLWorkbook */); }
                finally { try { excel.DisplayAlerts = true; } catch { } }
                sheet.Range["A1:E6"].Select();
                // Failures here are swallowed, so a window that cannot be raised does not turn a
                // saved workbook into an error result.
                try { ShowWindow(new IntPtr((long)excel.Hwnd), 9); SetForegroundWindow(new IntPtr((long)excel.Hwnd)); } catch { }
                return new { ok = true, path = path };
            }
            catch (Exception e)
            {
                // Errors are returned rather than thrown, so callers must check ok.
                return new { ok = false, error = e.Message };
            }
            finally
            {
                // Released in the reverse order they were obtained.
                Release(sheet); Release(wb); Release(excel);
            }
        }
    }
}
