/*
 * Writes a one-page PDF that lists the given text lines in Helvetica. It builds five numbered
 * objects as strings and then writes them out followed by a cross-reference table. The catalog,
 * page tree, page, font and content stream refer to each other by object number, so their order in
 * the list must match the numbers 1 to 5 used inside them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace SheetMetalDxfExporter
{
    internal static class SimplePdfWriter
    {
        public static void Write(string path, IList<string> lines)
        {
            var objects = new List<string>();
            string content = BuildContent(lines);

            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
            // A MediaBox of 842 by 595 points is A4 in landscape.
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            // Length counts characters, which matches bytes because the writer below uses ASCII,
            // one byte per character.
            objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");

            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var writer = new StreamWriter(fs, Encoding.ASCII))
            {
                writer.NewLine = "\n";
                writer.WriteLine("%PDF-1.4");
                // Slot 0 belongs to the free object 0, so offsets[i] lines up with object number
                // i.
                var offsets = new List<long> { 0 };
                for (int i = 0; i < objects.Count; i++)
                {
                    // Flushing before reading Position is needed because StreamWriter buffers;
                    // without it the recorded offsets would lag behind the bytes actually written.
                    writer.Flush();
                    offsets.Add(fs.Position);
                    writer.WriteLine((i + 1) + " 0 obj");
                    writer.WriteLine(objects[i]);
                    writer.WriteLine("endobj");
                }
                writer.Flush();
                long xref = fs.Position;
                writer.WriteLine("xref");
                writer.WriteLine("0 " + (objects.Count + 1));
                // Xref entries must be exactly 20 bytes, so the trailing space is required with
                // the single-byte newline set on the writer above.
                writer.WriteLine("0000000000 65535 f ");
                for (int i = 1; i < offsets.Count; i++)
                    writer.WriteLine(offsets[i].ToString("0000000000") + " 00000 n ");
                writer.WriteLine("trailer << /Size " + (objects.Count + 1) + " /Root 1 0 R >>");
                writer.WriteLine("startxref");
                writer.WriteLine(xref);
                writer.WriteLine("%%EOF");
            }
        }

        private static string BuildContent(IList<string> lines)
        {
            var sb = new StringBuilder();
            // Text starts 40 points from the left and 555 up, and each line moves down 13 points,
            // so three lines sit at 555, 542 and 529.
            sb.AppendLine("BT /F1 10 Tf 40 555 Td");
            foreach (var line in lines)
            {
                // Backslashes are escaped first so that the backslashes added for parentheses are
                // not doubled again.
                string safe = (line ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                sb.Append("(" + safe + ") Tj 0 -13 Td\n");
            }
            sb.Append("ET");
            return sb.ToString();
        }
    }
}
