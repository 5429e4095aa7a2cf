// A stand-in for Excel, which these machines lack; it is not part of the add-in. Under Mono,
// Microsoft.VisualBasic.Interaction.CreateObject("Excel.Application") makes the class below
// (found by its ProgId in an assembly beside the calling one or in the host's folder). It holds
// only the members the add-in's cutting-list route calls late-bound: a workbook with one sheet of
// cells, column widths, row heights, hyperlinks and pictures, and an export that writes a plain
// PDF of those cells (texts, fills and picture frames) in the sheet's layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ExcelStandIn
{
    [ProgId("Excel.Application")]
    public sealed class Application
    {
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
            Workbooks.Open.Clear();
        }
    }

    public sealed class Workbooks
    {
        internal readonly List<Workbook> Open = new List<Workbook>();

        public Workbook Add()
        {
            var workbook = new Workbook(this);
            Open.Add(workbook);
            return workbook;
        }
    }

    public sealed class Workbook
    {
        private readonly Workbooks _owner;

        internal Workbook(Workbooks owner)
        {
            _owner = owner;
        }

        public Worksheet ActiveSheet { get; } = new Worksheet();

        /// <summary>Only type 0 (PDF) is known.</summary>
        public void ExportAsFixedFormat(int type, string filename)
        {
            // Excel also accepts type 1 (XPS), but this stub throws ArgumentException for any
            // value other than 0.
            if (type != 0) throw new ArgumentException("Unsupported fixed format type: " + type);
            PdfExport.Write(ActiveSheet, filename);
        }

        /// <summary>
        /// saveChanges is ignored and nothing is ever saved; in Excel, true saves the workbook and
        /// false discards the changes.
        /// </summary>
        public void Close(object saveChanges)
        {
            _owner.Open.Remove(this);
        }
    }

    internal sealed class Cell
    {
        public object Value;
        public bool Bold;
        public int? Fill;
    }

    internal sealed class Picture
    {
        public string Path;
        public double Left, Top, Width, Height;
    }

    public sealed class Worksheet
    {
        internal const int MaxRows = 1048576;
        internal readonly Dictionary<(int Row, int Column), Cell> CellMap = new Dictionary<(int, int), Cell>();
        internal readonly Dictionary<int, double> ColumnWidths = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> RowHeights = new Dictionary<int, double>();
        internal readonly List<Picture> Pictures = new List<Picture>();
        internal readonly Dictionary<(int Row, int Column), string> Links = new Dictionary<(int, int), string>();
        private readonly Items _items;

        public Worksheet()
        {
            _items = new Items(this);
            Hyperlinks = new Hyperlinks(this);
            Shapes = new Shapes(this);
        }

        public string Name { get; set; } = "Sheet1";
        public Items Range => _items;
        public Items Cells => _items;
        public Items Columns => _items;
        public Items Rows => _items;
        public Hyperlinks Hyperlinks { get; }
        public Shapes Shapes { get; }
        public PageSetup PageSetup { get; } = new PageSetup();

        internal Cell Get(int row, int column)
        {
            // Reading a cell, for example through the Value2 or Font.Bold getter, adds an empty
            // entry here, and PdfExport takes its last row and column from these keys. A read can
            // therefore widen the exported area, which Excel's used range does not do.
            if (!CellMap.TryGetValue((row, column), out Cell cell)) CellMap[(row, column)] = cell = new Cell();
            return cell;
        }

        /// <summary>A column width in characters takes 7 pixels a character plus 5, at 0.75 points a pixel.</summary>
        internal double ColumnPoints(int column)
        {
            // The 7 pixels per character are fixed here, while Excel derives them from the
            // workbook's default font; for example, width 26 gives (26 × 7 + 5) × 0.75 = 140.25
            // points.
            return ((ColumnWidths.TryGetValue(column, out double w) ? w : 8.43) * 7 + 5) * 0.75;
        }

        internal double RowPoints(int row)
        {
            return RowHeights.TryGetValue(row, out double h) ? h : 15;
        }

        internal double Left(int column)
        {
            double left = 0;
            for (int c = 1; c < column; c++) left += ColumnPoints(c);
            return left;
        }

        internal double Top(int row)
        {
            double top = 0;
            for (int r = 1; r < row; r++) top += RowPoints(r);
            return top;
        }
    }

    /// <summary>Range["A1"], Range["A1:H1"], Columns["A"], Cells[row, column] and Rows[row].</summary>
    public sealed class Items
    {
        private readonly Worksheet _sheet;

        internal Items(Worksheet sheet)
        {
            _sheet = sheet;
        }

        public Range this[int row, int column] => new Range(_sheet, row, column, row, column);
        public Range this[int row] => new Range(_sheet, row, 1, row, 16384);

        public Range this[string address]
        {
            get
            {
                string[] ends = address.Split(':');
                (int r1, int c1) = Parse(ends[0]);
                (int r2, int c2) = Parse(ends[ends.Length - 1]);
                // A column alone ("A" or "A:C") spans every row.
                return r1 == 0 ? new Range(_sheet, 1, c1, Worksheet.MaxRows, c2) : new Range(_sheet, r1, c1, r2, c2);
            }
        }

        private static (int Row, int Column) Parse(string reference)
        {
            int column = 0, i = 0;
            string s = reference.Trim().Replace("$", "").ToUpperInvariant();
            for (; i < s.Length && char.IsLetter(s[i]); i++) column = column * 26 + (s[i] - 'A' + 1);
            // A row-only reference such as "1:1" has no letters, so it throws here; Excel accepts
            // it.
            if (column == 0) throw new ArgumentException("Bad cell reference: " + reference);
            return (i < s.Length ? int.Parse(s.Substring(i), CultureInfo.InvariantCulture) : 0, column);
        }
    }

    public sealed class Range
    {
        internal readonly Worksheet Sheet;
        internal readonly int Row1, Column1, Row2, Column2;

        internal Range(Worksheet sheet, int row1, int column1, int row2, int column2)
        {
            Sheet = sheet;
            Row1 = row1; Column1 = column1; Row2 = row2; Column2 = column2;
        }

        public object Value2
        {
            get { return Sheet.Get(Row1, Column1).Value; }
            // An array is stored whole in each cell, whereas Excel spreads a two-dimensional array
            // cell by cell. Setting a whole column this way creates 1,048,576 cell entries.
            set { foreach (Cell cell in Each()) cell.Value = value; }
        }

        public double Left => Sheet.Left(Column1);
        public double Top => Sheet.Top(Row1);
        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);

        public double ColumnWidth
        {
            get { return Sheet.ColumnWidths.TryGetValue(Column1, out double w) ? w : 8.43; }
            set { for (int c = Column1; c <= Column2; c++) Sheet.ColumnWidths[c] = value; }
        }

        public double RowHeight
        {
            get { return Sheet.RowPoints(Row1); }
            set { for (int r = Row1; r <= Row2; r++) Sheet.RowHeights[r] = value; }
        }

        internal IEnumerable<Cell> Each()
        {
            for (int r = Row1; r <= Row2; r++)
                for (int c = Column1; c <= Column2; c++)
                    yield return Sheet.Get(r, c);
        }
    }

    public sealed class Font
    {
        private readonly Range _range;
        internal Font(Range range) { _range = range; }

        public bool Bold
        {
            // Only the first cell's flag is returned, where Excel gives null for a range of mixed
            // boldness.
            get { return _range.Each().First().Bold; }
            set { foreach (Cell cell in _range.Each()) cell.Bold = value; }
        }
    }

    public sealed class Interior
    {
        private readonly Range _range;
        internal Interior(Range range) { _range = range; }

        /// <summary>An OLE colour: red in the low byte, then green, then blue.</summary>
        public object Color
        {
            get { return _range.Each().First().Fill ?? 0xFFFFFF; }
            set { foreach (Cell cell in _range.Each()) cell.Fill = Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        }
    }

    public sealed class Hyperlinks
    {
        private readonly Worksheet _sheet;
        internal Hyperlinks(Worksheet sheet) { _sheet = sheet; }

        /// <summary>
        /// subAddress and screenTip are ignored and nothing is returned, unlike Excel, which
        /// returns the new Hyperlink.
        /// </summary>
        public void Add(object anchor, string address, object subAddress, object screenTip, object textToDisplay)
        {
            Range range = (Range)anchor;
            _sheet.Links[(range.Row1, range.Column1)] = address;
            if (textToDisplay is string text) range.Value2 = text;
        }
    }

    public sealed class Shapes
    {
        private readonly Worksheet _sheet;
        internal Shapes(Worksheet sheet) { _sheet = sheet; }

        /// <summary>
        /// linkToFile and saveWithDocument are ignored and no Shape is returned, unlike Excel's
        /// AddPicture, which returns the new Shape.
        /// </summary>
        public void AddPicture(string filename, object linkToFile, object saveWithDocument, double left, double top, double width, double height)
        {
            if (!File.Exists(filename)) throw new FileNotFoundException("Picture not found", filename);
            _sheet.Pictures.Add(new Picture { Path = filename, Left = left, Top = top, Width = width, Height = height });
        }
    }

    public sealed class PageSetup
    {
        /// <summary>1 portrait, 2 landscape.</summary>
        public int Orientation { get; set; } = 1;
    }

    /// <summary>
    /// Writes the sheet as A4 pages in Helvetica: each cell's text at its place, fills as filled
    /// boxes and pictures as framed boxes with the file name. The sheet is scaled down to the page
    /// width, and rows that do not fit go on to the next page. Text outside Latin-1 prints as '?'.
    /// </summary>
    internal static class PdfExport
    {
        private const double Margin = 36;

        public static void Write(Worksheet sheet, string path)
        {
            bool landscape = sheet.PageSetup.Orientation == 2;
            double pageWidth = landscape ? 842 : 595, pageHeight = landscape ? 595 : 842;
            int lastRow = sheet.CellMap.Keys.Select(k => k.Row).DefaultIfEmpty(1).Max();
            int lastColumn = sheet.CellMap.Keys.Select(k => k.Column).DefaultIfEmpty(1).Max();
            double usedWidth = Math.Max(sheet.Left(lastColumn + 1), sheet.Pictures.Select(p => p.Left + p.Width).DefaultIfEmpty(0).Max());
            double scale = Math.Min(1, (pageWidth - 2 * Margin) / usedWidth);

            // Page starts, in sheet points: a row that would cross the bottom margin starts a page.
            var starts = new List<double> { 0 };
            for (int r = 1; r <= lastRow; r++)
                if ((sheet.Top(r + 1) - starts[starts.Count - 1]) * scale > pageHeight - 2 * Margin && sheet.Top(r) > starts[starts.Count - 1])
                    starts.Add(sheet.Top(r));
            var pages = starts.Select(_ => new StringBuilder()).ToList();
            Func<double, int> pageOf = y => starts.FindLastIndex(s => s <= y);
            Func<double, double, string> box = (x, y) => Num(Margin + x * scale) + " " + Num(pageHeight - Margin - (y - starts[pageOf(y)]) * scale);

            foreach (var entry in sheet.CellMap.OrderBy(e => e.Key.Row).ThenBy(e => e.Key.Column))
            {
                int row = entry.Key.Row, column = entry.Key.Column;
                double x = sheet.Left(column), bottom = sheet.Top(row) + sheet.RowPoints(row), w = sheet.ColumnPoints(column);
                StringBuilder page = pages[pageOf(sheet.Top(row))];
                if (entry.Value.Fill.HasValue)
                {
                    int fill = entry.Value.Fill.Value;
                    page.Append(Num((fill & 0xFF) / 255.0)).Append(' ').Append(Num((fill >> 8 & 0xFF) / 255.0)).Append(' ').Append(Num((fill >> 16 & 0xFF) / 255.0))
                        .Append(" rg ").Append(box(x, bottom)).Append(' ').Append(Num(w * scale)).Append(' ').Append(Num(sheet.RowPoints(row) * scale)).Append(" re f\n");
                }
                string text = Text(entry.Value.Value);
                if (text.Length == 0) continue;
                // Text runs on over empty cells to its right, as in Excel, and is cut at the next
                // filled one.
                bool nextFilled = sheet.CellMap.TryGetValue((row, column + 1), out Cell next) && Text(next.Value).Length > 0;
                double size = 10 * scale;
                if (nextFilled) text = text.Substring(0, Math.Min(text.Length, Math.Max(1, (int)(w * scale / (size * 0.55)))));
                page.Append("0 g BT /").Append(entry.Value.Bold ? "F2 " : "F1 ").Append(Num(size)).Append(" Tf ")
                    .Append(Num(Margin + (x + 2) * scale)).Append(' ').Append(Num(pageHeight - Margin - (bottom - 3 - starts[pageOf(sheet.Top(row))]) * scale))
                    .Append(" Td (").Append(Escape(text)).Append(") Tj ET\n");
            }
            foreach (Picture picture in sheet.Pictures)
            {
                StringBuilder page = pages[pageOf(picture.Top)];
                page.Append("0.5 G ").Append(box(picture.Left, picture.Top + picture.Height)).Append(' ').Append(Num(picture.Width * scale)).Append(' ').Append(Num(picture.Height * scale)).Append(" re S\n");
                page.Append("0.4 g BT /F1 ").Append(Num(6 * scale)).Append(" Tf ").Append(box(picture.Left + 2, picture.Top + 8)).Append(" Td (")
                    .Append(Escape(Path.GetFileName(picture.Path))).Append(") Tj ET\n");
            }

            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => (5 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
            };
            foreach (StringBuilder page in pages)
            {
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(pageWidth) + " " + Num(pageHeight) + "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
                objects.Add("<< /Length " + page.Length + " >>\nstream\n" + page + "endstream");
            }

            Encoding latin1 = Encoding.GetEncoding(28591);
            using (var stream = new MemoryStream())
            {
                var offsets = new List<long>();
                Action<string> put = s => { byte[] b = latin1.GetBytes(s); stream.Write(b, 0, b.Length); };
                put("%PDF-1.4\n");
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(stream.Position);
                    put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                long xref = stream.Position;
                put("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets) put(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                put("trailer << /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        private static string Text(object value)
        {
            return value == null || value is Missing ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char ch in text)
                sb.Append(ch > 255 ? "?" : ch == '\\' || ch == '(' || ch == ')' ? "\\" + ch : ch.ToString());
            return sb.ToString();
        }

        private static string Num(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
