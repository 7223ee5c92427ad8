// Stand-in for Microsoft Excel ("Excel.Application"), which src/ExcelCom*.cs drives late-bound:
// only the members that the helper calls (see ../shared/office-standins.md). Collections and Cells
// are 1-based. Cells hold values and number formats; range pictures and chart exports are drawn
// with System.Drawing; SaveAs writes the cells to a JSON file that Open reads back.
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElnoFen.Stubs.Excel
{
    public class Application
    {
        public Application() { Workbooks = new Workbooks(this); }
        public Workbooks Workbooks { get; }
        public Workbook? ActiveWorkbook { get; internal set; }
        public Worksheet? ActiveSheet => ActiveWorkbook?.ActiveSheet;
        /// <summary>The chart that AddChart2 made active, until a range is selected.</summary>
        public Chart? ActiveChart { get; internal set; }
        public Range? Selection => ActiveSheet?.Selected;
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; } = true;
        /// <summary>No window stands behind the stand-in.</summary>
        public int Hwnd => 0;

        public void Quit()
        {
            while (Workbooks.Count > 0) Workbooks[1].Close(false);
            RunningObjects.Revoke("Excel.Application");
        }

        internal static COMException Fail(string message) => new(message, unchecked((int)0x800A03EC));
    }

    public class Workbooks
    {
        readonly Application _app;
        readonly List<Workbook> _books = new();
        int _added;

        internal Workbooks(Application app) { _app = app; }

        public int Count => _books.Count;
        public Workbook this[int index] => _books[index - 1];

        /// <summary>A new unsaved "BookN" with one sheet, made active.</summary>
        public Workbook Add()
        {
            var wb = new Workbook(_app, "Book" + ++_added);
            wb.Sheets.Add(new Worksheet(wb, "Sheet1"));
            return Opened(wb);
        }

        public Workbook Open(string path) => Open(path, true, false);

        /// <summary>Opens a file that SaveAs wrote.</summary>
        public Workbook Open(string path, bool updateLinks, bool readOnly)
        {
            // Excel opens real workbook files and honours updateLinks and readOnly; this stub
            // ignores both arguments and reads only the JSON that SaveAs here writes.
            var wb = new Workbook(_app, path);
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var s in doc.RootElement.EnumerateArray())
            {
                var sheet = new Worksheet(wb, s.GetProperty("name").GetString()!);
                foreach (var c in s.GetProperty("cells").EnumerateArray())
                {
                    var v = c.GetProperty("value");
                    sheet.Cell(c.GetProperty("row").GetInt32(), c.GetProperty("col").GetInt32(), true)!.Set(
                        v.ValueKind == JsonValueKind.Number ? v.GetDouble() : v.GetString(),
                        c.GetProperty("format").GetString());
                }
                wb.Sheets.Add(sheet);
            }
            return Opened(wb);
        }

        Workbook Opened(Workbook wb)
        {
            _books.Add(wb);
            wb.Activate();
            return wb;
        }

        internal void Remove(Workbook wb)
        {
            _books.Remove(wb);
            if (_app.ActiveWorkbook == wb) { _app.ActiveWorkbook = _books.LastOrDefault(); _app.ActiveChart = null; }
        }
    }

    public class Workbook
    {
        internal readonly Application App;
        internal readonly List<Worksheet> Sheets = new();
        Worksheet? _active;

        internal Workbook(Application app, string fullName) { App = app; FullName = fullName; Worksheets = new Worksheets(this); }

        public string Name => Path.GetFileName(FullName);
        /// <summary>The file's path once saved; a new workbook's has no folder.</summary>
        public string FullName { get; private set; }
        public Worksheets Worksheets { get; }
        internal Worksheet ActiveSheet { get => _active ?? Sheets[0]; set => _active = value; }

        public void Activate() { App.ActiveWorkbook = this; App.ActiveChart = null; }

        /// <summary>Writes the cells and their number formats to path.</summary>
        public void SaveAs(string path, int fileFormat)
        {
            // Excel writes the workbook in the format that fileFormat names; this stub ignores
            // fileFormat and writes JSON listing each sheet's stored cells with their values and
            // number formats.
            File.WriteAllText(path, JsonSerializer.Serialize(Sheets.Select(s => new
            {
                name = s.Name,
                cells = s.CellMap.Select(c => new { row = c.Key.Row, col = c.Key.Col, value = c.Value.Value, format = c.Value.Format }),
            })));
            FullName = path;
        }

        public void Close(bool saveChanges)
        {
            if (saveChanges && Path.IsPathRooted(FullName)) SaveAs(FullName, 51);
            App.Workbooks.Remove(this);
        }
    }

    public class Worksheets
    {
        readonly Workbook _book;
        internal Worksheets(Workbook book) { _book = book; }

        public Worksheet this[int index] => index >= 1 && index <= _book.Sheets.Count ? _book.Sheets[index - 1] : throw Missing();
        public Worksheet this[string name] => _book.Sheets.Find(s => s.Name == name) ?? throw Missing();

        static COMException Missing() => new("Subscript out of range", unchecked((int)0x8002000B));
    }

    /// <summary>Indexes by a string: Worksheet.Range["A1:E6"], Worksheet.Columns["A:E"].</summary>
    public class ByName<T>
    {
        readonly Func<string, T> _get;
        internal ByName(Func<string, T> get) { _get = get; }
        public T this[string key] => _get(key);
    }

    public class Worksheet
    {
        internal const int MaxRows = 1048576, MaxCols = 16384;
        internal const double DefaultWidth = 48, RowHeight = 15;
        internal readonly Workbook Book;
        internal readonly SortedDictionary<(int Row, int Col), Cell> CellMap = new();
        internal readonly Dictionary<int, double> Widths = new();
        internal readonly List<ChartObject> Charts = new();
        Range? _selected;

        internal Worksheet(Workbook book, string name) { Book = book; Name = name; Shapes = new Shapes(this); }

        public string Name { get; set; }
        public Range Cells => new(this, 1, 1, MaxRows, MaxCols);
        public ByName<Range> Range => new(Parse);
        public ByName<Range> Columns => new(cols =>
        {
            var parts = cols.Replace("$", "").Split(':');
            int first = ColumnNumber(parts[0]), last = ColumnNumber(parts[^1]);
            return new Range(this, 1, first, MaxRows, last - first + 1);
        });
        public Shapes Shapes { get; }
        internal Range Selected { get => _selected ?? new Range(this, 1, 1, 1, 1); set => _selected = value; }

        public void Activate() { Book.ActiveSheet = this; Book.Activate(); }

        public ChartObject ChartObjects(string name) =>
            Charts.Find(c => c.Name == name) ?? throw Application.Fail("Unable to get the ChartObjects property");

        internal Cell? Cell(int row, int col, bool create = false)
        {
            if (CellMap.TryGetValue((row, col), out var cell) || !create) return cell;
            return CellMap[(row, col)] = new Cell();
        }

        internal double Width(int col) => Widths.TryGetValue(col, out var w) ? w : DefaultWidth;

        /// <summary>"A1:E6", "$B$2" or "B2".</summary>
        Range Parse(string address)
        {
            // Only A1-style cell or two-corner addresses are accepted. Excel's Range also takes
            // defined names, whole columns or rows such as "A:A", and unions, which fail here.
            var m = Regex.Match(address.Replace("$", ""), @"^([A-Z]+)(\d+)(?::([A-Z]+)(\d+))?$", RegexOptions.IgnoreCase);
            if (!m.Success) throw Application.Fail("Method 'Range' of object '_Worksheet' failed");
            int r1 = int.Parse(m.Groups[2].Value), c1 = ColumnNumber(m.Groups[1].Value);
            int r2 = m.Groups[3].Success ? int.Parse(m.Groups[4].Value) : r1;
            int c2 = m.Groups[3].Success ? ColumnNumber(m.Groups[3].Value) : c1;
            return new Range(this, Math.Min(r1, r2), Math.Min(c1, c2), Math.Abs(r2 - r1) + 1, Math.Abs(c2 - c1) + 1);
        }

        static int ColumnNumber(string letters) => letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

        internal static string ColumnLetters(int col)
        {
            string s = "";
            for (; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }
    }

    internal class Cell
    {
        public object? Value;
        public string? Format;
        public bool Bold;

        public void Set(object? value, string? format) { Value = value; Format = format; }

        /// <summary>The value shown through its number format, as a .NET custom numeric format
        /// would; Excel's commas right after the last digit placeholder divide by 1000 each.</summary>
        public string Text
        {
            get
            {
                if (Value is not double d || string.IsNullOrEmpty(Format) || Format == "General")
                    return Convert.ToString(Value, CultureInfo.CurrentCulture) ?? "";
                var scale = Regex.Match(Format, "(?<=[0#]),+(?=[^0#]*$)");
                string format = Format;
                if (scale.Success)
                {
                    d /= Math.Pow(1000, scale.Length);
                    format = format.Remove(scale.Index, scale.Length);
                }
                return d.ToString(format, CultureInfo.CurrentCulture);
            }
        }
    }

    /// <summary>A Count, as Range.Rows and Range.Columns give it.</summary>
    public class Extent
    {
        internal Extent(int count) { Count = count; }
        public int Count { get; }
    }

    public class Range
    {
        readonly Worksheet _sheet;
        readonly int _row, _col, _rows, _cols;

        internal Range(Worksheet sheet, int row, int col, int rows, int cols)
        {
            _sheet = sheet; _row = row; _col = col; _rows = rows; _cols = cols;
        }

        /// <summary>Absolute: "$B$2", "$A$1:$E$6".</summary>
        public string Address => _rows == 1 && _cols == 1 ? Abs(_row, _col) : Abs(_row, _col) + ":" + Abs(_row + _rows - 1, _col + _cols - 1);
        public Extent Rows => new(_rows);
        public Extent Columns => new(_cols);
        public Range Cells => this;
        /// <summary>A cell relative to this range.</summary>
        public Range this[int row, int col] => new(_sheet, _row + row - 1, _col + col - 1, 1, 1);

        /// <summary>One cell: its value; several: a 1-based object[,]. Set on one cell.</summary>
        public object? Value2
        {
            get
            {
                if (_rows == 1 && _cols == 1) return _sheet.Cell(_row, _col)?.Value;
                var values = (object?[,])Array.CreateInstance(typeof(object), new[] { _rows, _cols }, new[] { 1, 1 });
                foreach (var (r, c, cell) in Used()) values[r - _row + 1, c - _col + 1] = cell.Value;
                return values;
            }
            // Excel assigns a value to every cell of a multi-cell range; this stub sets only the
            // range's top-left cell.
            set => _sheet.Cell(_row, _col, true)!.Value = value;
        }

        /// <summary>The first cell's value shown through its number format.</summary>
        public string Text => _sheet.Cell(_row, _col)?.Text ?? "";

        public string? NumberFormat
        {
            // For a multi-cell range with mixed formats Excel returns null; this stub always
            // returns the top-left cell's format.
            get => _sheet.Cell(_row, _col)?.Format;
            set { foreach (var (r, c) in All()) _sheet.Cell(r, c, true)!.Format = value; }
        }

        public Font Font => new(this);

        public void Select()
        {
            _sheet.Selected = this;
            _sheet.Book.App.ActiveChart = null;
        }

        /// <summary>A picture of the range onto the clipboard.</summary>
        public void CopyPicture(int appearance, int format)
        {
            // Excel's appearance and format arguments choose screen or printer look and a picture
            // or a bitmap; this stub ignores both and always puts a bitmap on the clipboard.
            var widths = Enumerable.Range(_col, _cols).Select(_sheet.Width).ToArray();
            using var bmp = new Bitmap((int)Math.Ceiling(widths.Sum()) + 1, (int)(_rows * Worksheet.RowHeight) + 1);
            using var g = Graphics.FromImage(bmp);
            using var regular = new System.Drawing.Font(FontFamily.GenericSansSerif, 8);
            using var bold = new System.Drawing.Font(regular, FontStyle.Bold);
            g.Clear(Color.White);
            float y = 0;
            for (int r = 0; r < _rows; r++, y += (float)Worksheet.RowHeight)
            {
                float x = 0;
                for (int c = 0; c < _cols; x += (float)widths[c], c++)
                {
                    var box = new RectangleF(x, y, (float)widths[c], (float)Worksheet.RowHeight);
                    g.DrawRectangle(Pens.LightGray, box.X, box.Y, box.Width, box.Height);
                    var cell = _sheet.Cell(_row + r, _col + c);
                    if (cell == null) continue;
                    var align = new StringFormat { Alignment = cell.Value is double ? StringAlignment.Far : StringAlignment.Near, LineAlignment = StringAlignment.Center };
                    g.DrawString(cell.Text, cell.Bold ? bold : regular, Brushes.Black, box, align);
                }
            }
            System.Windows.Forms.Clipboard.SetImage(bmp);
        }

        /// <summary>Points, from the cell grid.</summary>
        public double Top => (_row - 1) * Worksheet.RowHeight;
        public double Left => Enumerable.Range(1, _col - 1).Sum(_sheet.Width);
        public double Width => Enumerable.Range(_col, _cols).Sum(_sheet.Width);

        /// <summary>Fits each column's width to the longest text in it.</summary>
        public void AutoFit()
        {
            foreach (var group in Used().GroupBy(u => u.Col))
                _sheet.Widths[group.Key] = group.Max(u => u.Cell.Text.Length) * 6.0 + 8;
        }

        internal Worksheet Sheet => _sheet;

        internal IEnumerable<(int Row, int Col, Cell Cell)> Used() =>
            _sheet.CellMap.Where(c => c.Key.Row >= _row && c.Key.Row < _row + _rows && c.Key.Col >= _col && c.Key.Col < _col + _cols)
                .Select(c => (c.Key.Row, c.Key.Col, c.Value));

        internal IEnumerable<(int Row, int Col)> All()
        {
            for (int r = _row; r < _row + _rows; r++)
                for (int c = _col; c < _col + _cols; c++) yield return (r, c);
        }

        static string Abs(int row, int col) => "$" + Worksheet.ColumnLetters(col) + "$" + row;
    }

    public class Font
    {
        readonly Range _range;
        internal Font(Range range) { _range = range; }

        public bool Bold
        {
            // Excel returns null when only some cells are bold; this stub returns true if any
            // stored cell in the range is bold.
            get => _range.Used().Any(u => u.Cell.Bold);
            set { foreach (var (r, c) in _range.All()) _range.Sheet.Cell(r, c, true)!.Bold = value; }
        }
    }

    public class Shapes
    {
        readonly Worksheet _sheet;
        internal Shapes(Worksheet sheet) { _sheet = sheet; }

        /// <summary>A chart of the current selection, made the active chart.</summary>
        public ChartObject AddChart2(int style, int type)
        {
            // style and type are ignored: Export here always draws plain columns, where Excel
            // builds the chart type asked for.
            var shape = new ChartObject("Chart " + (_sheet.Charts.Count + 1));
            shape.Chart = new Chart(shape, _sheet.Selected);
            _sheet.Charts.Add(shape);
            _sheet.Book.App.ActiveChart = shape.Chart;
            return shape;
        }
    }

    public class ChartObject
    {
        internal ChartObject(string name) { Name = name; }
        public string Name { get; }
        public Chart Chart { get; internal set; } = null!;
        public double Top { get; set; }
        public double Left { get; set; }
    }

    public class Chart
    {
        readonly Range _source;
        internal Chart(ChartObject parent, Range source) { Parent = parent; _source = source; }

        public ChartObject Parent { get; }

        /// <summary>Writes a PNG: one column for each number of the source range.</summary>
        public void Export(string path, string filterName)
        {
            // filterName is ignored and a PNG is always written, where Excel picks the graphic
            // format from filterName.
            var numbers = _source.Used().Select(u => u.Cell.Value).OfType<double>().ToArray();
            const int width = 480, height = 288, pad = 16;
            double max = numbers.Select(n => Math.Abs(n)).DefaultIfEmpty(1).Max();
            float zero = numbers.Any(n => n < 0) ? height / 2f : height - pad;
            float unit = (float)((zero - pad) / max), bar = (width - 2f * pad) / Math.Max(1, numbers.Length);
            using var bmp = new Bitmap(width, height);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            for (int i = 0; i < numbers.Length; i++)
            {
                float h = (float)Math.Abs(numbers[i]) * unit;
                g.FillRectangle(numbers[i] < 0 ? Brushes.IndianRed : Brushes.SteelBlue,
                    pad + i * bar + 1, numbers[i] < 0 ? zero : zero - h, bar - 2, h);
            }
            g.DrawLine(Pens.Black, pad, zero, width - pad, zero);
            bmp.Save(path, ImageFormat.Png);
        }
    }
}
