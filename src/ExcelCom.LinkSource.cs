using System;
using System.IO;
using System.Linq;

namespace ElnoFen.Helper;

/// <summary>
/// Late-bound automation of a running Microsoft Excel instance.
/// </summary>
public sealed partial class ExcelCom
{
    public static object GoTo(LinkDto link)
    {
        if (link is null || string.IsNullOrEmpty(link.Workbook))
            return new { ok = false, error = "Missing source." };

        dynamic excel = GetActive("Excel.Application");
        dynamic wb = null, sheet = null, range = null;

        try
        {
            // No running Excel instance — create a fresh one below, but only if the file
            // can be found on this machine.
            if (excel == null)
            {
                string local = ResolveLocal(link.Workbook);
                if (local == null)
                    return new { ok = false, error = $"Couldn't find \"{LeafName(link.Workbook)}\" on this PC. Open it in Excel manually." };
                excel = CreateExcel();
            }
            try { excel.Visible = true; } catch { }

            wb = FindOpenWorkbook(excel, link.Workbook);
            if (wb == null)
            {
                // Not already open — open the resolved local file.
                string local = ResolveLocal(link.Workbook);
                if (local == null)
                    return new { ok = false, error = $"Couldn't find \"{LeafName(link.Workbook)}\" on this PC. Open it in Excel manually." };
                wb = excel.Workbooks.Open(local);
            }
            wb.Activate();

            if (!string.IsNullOrEmpty(link.Sheet))
            {
                sheet = wb.Worksheets[link.Sheet];
                sheet.Activate();

                if (!string.IsNullOrEmpty(link.Address))
                {
                    range = sheet.Range[link.Address];
                    range.Select();
                }
            }

            // Bring Excel's window itself to the foreground afterwards — activating a sheet
            // inside a workbook doesn't raise the Excel window above the browser on its own.
            try
            {
                IntPtr hwnd = new IntPtr((long)excel.Hwnd);
                ShowWindow(hwnd, 9);          // SW_RESTORE — in case it's minimized
                SetForegroundWindow(hwnd);
            }
            catch { }

            return new { ok = true };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = ex.Message };
        }
        finally
        {
            Release(range);
            Release(sheet);
            Release(wb);
            Release(excel);
        }
    }

    public static object SourceState(LinkDto link)
    {
        string local = ResolveLocal(link?.Workbook);
        if (local != null && File.Exists(local))
        {
            var info = new FileInfo(local);
            // Round-trip format ("o") so the timestamp parses the same regardless of culture.
            return new { available = true, exists = true, modified = info.LastWriteTimeUtc.ToString("o"), size = info.Length };
        }
        return new { available = true, exists = false, modified = (string)null, size = 0L };
    }

    // ---- path resolution (shared by navigate & source-state) ------------------

    /// <summary>
    /// Resolves a workbook reference to a local file path. A plain filesystem path that exists
    /// is used as-is; an http(s) OneDrive/SharePoint link is mapped onto the local OneDrive sync
    /// folder. Returns null when it can't be resolved locally.
    /// </summary>
    private static string ResolveLocal(string wb)
    {
        if (string.IsNullOrEmpty(wb)) return null;
        if (wb.Contains(Path.DirectorySeparatorChar) && Path.IsPathRooted(wb) && File.Exists(wb)) return wb;
        return TryLocalFromOneDriveUrl(wb);
    }

    /// <summary>
    /// Maps a OneDrive/SharePoint URL to a local OneDrive-synced file path by trying every tail
    /// of the URL path under each sync root, so the varying top-level folder names don't matter.
    /// Returns null when it isn't an http(s) URL or the file isn't synced on this machine.
    /// </summary>
    private static string TryLocalFromOneDriveUrl(string url)
    {
        if (string.IsNullOrEmpty(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return null;

        // The per-account sync folders are exposed via these environment variables.
        string[] roots = new[]
        {
            Environment.GetEnvironmentVariable("OneDrive"),
            Environment.GetEnvironmentVariable("OneDriveConsumer"),
            Environment.GetEnvironmentVariable("OneDriveCommercial"),
        }.Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r)).Distinct().ToArray();
        if (roots.Length == 0) return null;

        try
        {
            var uri = new Uri(url);
            var parts = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (parts.Length < 1) return null;

            foreach (var root in roots)
                for (int skip = 0; skip < parts.Length; skip++)
                {
                    string rel = string.Join(Path.DirectorySeparatorChar, parts.Skip(skip));
                    if (rel.Length == 0) continue;
                    var candidate = Path.Combine(root, rel);
                    if (File.Exists(candidate)) return candidate;
                }
            return null;
        }
        catch { return null; }
    }
}
