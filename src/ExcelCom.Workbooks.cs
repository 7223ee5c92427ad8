/*
 * Starts a hidden Excel instance through COM late binding and searches an instance's open
 * workbooks for one whose full path or URL, or else whose file name, matches the given string,
 * ignoring case. The matching workbook is returned without being passed to Release, while each
 * non-matching workbook and the collection are.
 */
using System;

namespace ElnoFen.Helper
{
    public sealed partial class ExcelCom
    {
         private static object CreateExcel()
         {
             Type t = Type.GetTypeFromProgID("Excel.Application");
             dynamic app = Activator.CreateInstance(t);
             // Any failure setting these properties is ignored and the instance is still returned.
             try
             {
                 app.Visible = false;
                 app.DisplayAlerts = false;
             }
             catch { }
             return app;
         }
     
         private static object FindOpenWorkbook(object app, string idPathOrUrl)
         {
             string leaf = LeafName(idPathOrUrl);
             dynamic wbs = ((dynamic)app).Workbooks;
             try
             {
                 int n = wbs.Count;
                 // COM collections are 1-based, so the index runs from 1 through Count.
                 for (int i = 1; i <= n; i++)
                 {
                     dynamic wb = wbs[i];
                     string fullName = null, name = null;
                     // A property that throws leaves its value null, so that comparison simply
                     // fails.
                     try { fullName = wb.FullName; } catch { }
                     try { name = wb.Name; } catch { }
     
                     bool match =
                         (fullName != null && string.Equals(fullName, idPathOrUrl, StringComparison.OrdinalIgnoreCase)) ||
                         (name != null && leaf != null && string.Equals(name, leaf, StringComparison.OrdinalIgnoreCase));
     
                     if (match)
                     {
                         // if match, do NOT release (we might return it)
                         return wb;
                     }
                     else
                     {
                         // else release the non-match wb
                         Release(wb);
                     }
                 }
             }
             finally { Release(wbs); }
             // Reached when the collection is empty or nothing matched.
             return null;
         }
     
         private static string LeafName(string p) // "C:\\Book1.xlsx" or "https://host/Book1.xlsx" -> "Book1.xlsx"
         {
             if (string.IsNullOrEmpty(p)) return p;
             // Takes the later of either separator, so "C:\dir/a.xlsx" yields "a.xlsx"; with
             // neither separator the index is -1 and p returns unchanged.
             int idx = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
             return idx < 0 ? p : p.Substring(idx + 1);
         }
     }
}
