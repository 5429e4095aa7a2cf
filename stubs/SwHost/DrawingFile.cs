// Stand-in for SolidWorks (not part of the add-in): the files of a stand-in drawing. The .slddrw
// is a plain-text file of the stand-in's own ("key: value" lines, read with SampleFile), not a
// real SolidWorks drawing; the PDF is a stand-in for SolidWorks' renderer: one plain page per
// sheet with the sheet border, the frames of its views, its sketch lines and pictures' frames, and
// the texts of its notes and dimensions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SolidWorksStandIn
{
    /// <summary>
    /// Write turns the drawing into "key: value" lines with fields joined by " | ": the view count
    /// and the properties of each configuration come first, then each sheet followed by its
    /// sheet-level notes, segments, pictures and views, with each view followed by its own notes.
    /// Open reads those lines back in order, so a note belongs to the last sheet or view line above
    /// it; a file with no sheet line gives null. A note line is split into only five fields, so its
    /// text may hold '|'. WritePdf fills in the page-tree object last, once the page references are
    /// known. It takes the xref offsets from the string length, which works because every character
    /// becomes one Latin-1 byte. Lengths are in meters, so a 0.21 m sheet is 595.28 points wide.
    /// </summary>
    public static class DrawingFile
    {
        private const double PointsPerMeter = 72 / 0.0254;

        public static string Write(StandInDrawing drawing)
        {
            StringBuilder text = new StringBuilder("# Stand-in SolidWorks drawing (plain text of the stand-in in stubs/SwHost, not a real SLDDRW)\n");
            text.Append("viewcount: ").Append(drawing.ViewCount).Append('\n');
            foreach (KeyValuePair<string, Dictionary<string, string>> config in drawing.Properties)
            {
                foreach (KeyValuePair<string, string> property in config.Value)
                    text.Append("property").Append(config.Key.Length > 0 ? " " + config.Key : string.Empty).Append(": ").Append(property.Key).Append(" = ").Append(property.Value).Append('\n');
            }
            foreach (StandInSheet sheet in drawing.Sheets)
            {
                Line(text, "sheet", sheet.Name, N(sheet.Width), N(sheet.Height), N(sheet.Scale), sheet.FormatPath);
                Notes(text, sheet.SheetView);
                foreach (double[] segment in sheet.Segments) Line(text, "segment", string.Join(" ", segment.Select(N)));
                foreach (StandInSketchPicture p in sheet.Pictures) Line(text, "picture", N(p.X), N(p.Y), N(p.Width), N(p.Height), p.FileName);
                foreach (StandInView view in sheet.Views)
                {
                    Line(text, "view", view.Name, view.Orientation, view.ModelPath, view.ReferencedConfiguration, N(view.X), N(view.Y), N(view.ScaleDecimal), view.ShowSheetMetalBendNotes ? "bendnotes" : "-");
                    Notes(text, view);
                }
            }
            return text.ToString();
        }

        /// <summary>The drawing saved at <paramref name="path"/>; null when the file is not one.</summary>
        public static StandInDrawing Open(StandInApp app, string path)
        {
            SampleFile file = SampleFile.Read(path);
            if (!file.All("sheet").Any()) return null;
            StandInDrawing drawing = new StandInDrawing(app, path, file);
            StandInSheet sheet = null;
            StandInView owner = null;
            foreach (KeyValuePair<string, string> line in file.Lines)
            {
                string[] f = line.Value.Split(new[] { '|' }, line.Key == "note" ? 5 : 8).Select(s => s.Trim()).ToArray();
                switch (line.Key)
                {
                    case "viewcount":
                        drawing.ViewCount = int.Parse(f[0], CultureInfo.InvariantCulture);
                        break;
                    case "sheet":
                        sheet = drawing.AddSheet(f[0], D(f[1]), D(f[2]), D(f[3]), null);
                        sheet.FormatPath = f[4];
                        owner = sheet.SheetView;
                        break;
                    case "segment":
                        sheet.Segments.Add(SampleFile.Numbers(line.Value));
                        break;
                    case "picture":
                        sheet.Pictures.Add(new StandInSketchPicture { X = D(f[0]), Y = D(f[1]), Width = D(f[2]), Height = D(f[3]), FileName = f[4] });
                        break;
                    case "view":
                        owner = new StandInView(sheet, f[0], f[1], f[2], app.LoadDocument(f[2]) as StandInPart)
                        {
                            ReferencedConfiguration = f[3], X = D(f[4]), Y = D(f[5]), ScaleDecimal = D(f[6]), ShowSheetMetalBendNotes = f[7] == "bendnotes"
                        };
                        sheet.Views.Add(owner);
                        break;
                    case "note":
                        owner.AddNote(f[0], f[4].Replace("\\n", "\r\n"), D(f[1]), D(f[2]), D(f[3]));
                        break;
                }
            }
            drawing.ActivateSheet(drawing.Sheets[0].Name);
            return drawing;
        }

        private static void Notes(StringBuilder text, StandInView owner)
        {
            foreach (StandInNote note in owner.Notes)
                Line(text, "note", note.Kind, N(note.X), N(note.Y), N(note.CharHeight), note.Text.Replace("\r\n", "\n").Replace("\n", "\\n"));
        }

        private static void Line(StringBuilder text, string key, params string[] fields)
        {
            text.Append(key).Append(": ").Append(string.Join(" | ", fields.Select(f => f ?? string.Empty))).Append('\n');
        }

        private static string N(double value) => value.ToString("0.#######", CultureInfo.InvariantCulture);

        private static double D(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>A PDF 1.4 file of one page per sheet, sized as the sheet, with uncompressed content.</summary>
        public static void WritePdf(string path, IList<StandInSheet> sheets)
        {
            List<string> objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            List<string> pages = new List<string>();
            foreach (StandInSheet sheet in sheets)
            {
                StringBuilder content = new StringBuilder("0.5 w\n");
                Rectangle(content, 0.01, 0.01, sheet.Width - 0.02, sheet.Height - 0.02);
                foreach (StandInView view in sheet.Views)
                {
                    double[] o = view.GetOutline();
                    Rectangle(content, o[0], o[1], o[2] - o[0], o[3] - o[1]);
                }
                foreach (double[] s in sheet.Segments)
                {
                    content.Append(P(s[0])).Append(' ').Append(P(s[1])).Append(" m");
                    for (int i = 2; i + 1 < s.Length; i += 2) content.Append(' ').Append(P(s[i])).Append(' ').Append(P(s[i + 1])).Append(" l");
                    content.Append(" S\n");
                }
                foreach (StandInSketchPicture picture in sheet.Pictures) Rectangle(content, picture.X, picture.Y, picture.Width, picture.Height);
                foreach (StandInNote note in new[] { sheet.SheetView }.Concat(sheet.Views).SelectMany(v => v.Notes))
                {
                    double size = note.CharHeight * PointsPerMeter;
                    string[] lines = note.Text.Replace("\r\n", "\n").Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        content.Append("BT /F1 ").Append(P(note.CharHeight)).Append(" Tf ").Append(P(note.X)).Append(' ')
                            .Append(P(note.Y - (i + 1) * note.CharHeight * 1.2)).Append(" Td (").Append(Escape(lines[i])).Append(") Tj ET\n");
                    }
                }
                string stream = Latin1(content.ToString());
                objects.Add("<< /Length " + stream.Length + " >>\nstream\n" + stream + "endstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + P(sheet.Width) + " " + P(sheet.Height) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count) + " 0 R >>");
                pages.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pages) + "] /Count " + pages.Count + " >>";
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.GetEncoding("iso-8859-1").GetBytes(pdf.ToString()));
        }

        private static void Rectangle(StringBuilder content, double x, double y, double width, double height)
        {
            content.Append(P(x)).Append(' ').Append(P(y)).Append(' ').Append(P(width)).Append(' ').Append(P(height)).Append(" re S\n");
        }

        /// <summary>Sheet meters in PDF points.</summary>
        private static string P(double meters) => (meters * PointsPerMeter).ToString("0.##", CultureInfo.InvariantCulture);

        private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        /// <summary>Characters outside Latin-1 (the PDF's WinAnsi font covers that range) become '?', one byte each.</summary>
        private static string Latin1(string text) => new string(text.Select(c => c > 'ÿ' ? '?' : c).ToArray());
    }
}
