/*
 * Shared helpers for ExcelCom: a single static instance, conversion of cell values to strings,
 * recording the source file's last-write time and size on a capture result, and unique temporary
 * PNG paths under one temp subfolder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoFen.Helper;

public sealed partial class ExcelCom
{
    public static readonly ExcelCom Instance = new ExcelCom();

    // ---- 共通ユーティリティ ----

    // LLMが扱いやすいよう値を文字列化する。
    private static string Fmt(object v)
    {
        if (v == null) return "";
        if (v is double d)
        {
            // 日付は数値で返るとLLMが誤読するので文字列化したいが、
            // それには数式情報が要る。ここでは有限なら整数表記化だけ。
            if (!double.IsInfinity(d) && d == Math.Floor(d) && Math.Abs(d) < 1e15)
                return ((long)d).ToString(CultureInfo.CurrentCulture);
            return d.ToString(CultureInfo.CurrentCulture);
        }
        if (v is bool b) return b ? "TRUE" : "FALSE";
        return Convert.ToString(v, CultureInfo.CurrentCulture);
    }

    // 取得時点の源ファイル署名。書き戻しの取り違え検出に使う。
    private static void Stamp(CaptureResult res, string path)
    {
        try
        {
            string local = ResolveLocal(path);
            // When ResolveLocal returns null, SrcModUtc and SrcSize are left unchanged.
            if (local != null)
            {
                var fi = new FileInfo(local);
                res.SrcModUtc = fi.LastWriteTimeUtc.ToString("o");
                res.SrcSize = fi.Length;
            }
        }
        catch { } // 取得できなくても取得自体は止めない
    }

    // 画像の一時ファイル。
    private static string TempPng()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ElnoFen");
        // CreateDirectory does nothing if the folder already exists, so every call can run it.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");
    }
}
