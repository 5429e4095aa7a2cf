using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SheetMetalDxfExporter.Services
{
    /// <summary>
    /// Writes a preview copy of a DXF in which the LINE and ARC segments that chain end to end into
    /// a closed loop on one layer are replaced by one closed LWPOLYLINE each (arcs as bulges). Bend
    /// lines are left as they are, and so is every other entity. The source file is only read.
    /// </summary>
    public static class DxfClosedContourJoiner
    {
        private const double Tolerance = 1e-3;

        public sealed class Result
        {
            public int SourceEntities { get; set; }
            public int ClosedContours { get; set; }
            public int JoinedEntities { get; set; }
        }

        public static bool TryWriteJoinedCopy(string sourceDxf, string targetDxf, out Result result, out string skipReason)
        {
            result = new Result();
            skipReason = null;
            if (string.IsNullOrWhiteSpace(sourceDxf) || !File.Exists(sourceDxf))
            {
                skipReason = "Source DXF was not found.";
                return false;
            }

            List<DxfPreviewEntity> entities = DxfPreviewEntity.Read(sourceDxf, out string[] lines, out int entitiesEnd);
            result.SourceEntities = entities.Count;
            List<DxfPreviewEntity> segments = entities.Where(e => (e.Type == "LINE" || e.Type == "ARC") && !e.IsBend).ToList();
            HashSet<DxfPreviewEntity> used = new HashSet<DxfPreviewEntity>();
            StringBuilder polylines = new StringBuilder();
            foreach (DxfPreviewEntity first in segments)
            {
                if (used.Contains(first)) continue;
                List<double[]> vertices = new List<double[]>();
                List<DxfPreviewEntity> chain = new List<DxfPreviewEntity>();
                double[] start = first.Ends()[0];
                double[] end = Append(first, false, vertices, chain);
                while (!Near(end, start))
                {
                    DxfPreviewEntity next = segments.FirstOrDefault(s => !used.Contains(s) && !chain.Contains(s) && s.Layer == first.Layer && (Near(s.Ends()[0], end) || Near(s.Ends()[1], end)));
                    if (next == null) break;
                    end = Append(next, !Near(next.Ends()[0], end), vertices, chain);
                }
                // A single arc cannot close on itself; a loop needs at least two segments.
                if (chain.Count < 2 || !Near(end, start)) continue;

                chain.ForEach(s => used.Add(s));
                result.ClosedContours++;
                result.JoinedEntities += chain.Count;
                AppendPolyline(polylines, first.Layer, vertices);
            }

            if (result.ClosedContours == 0 || entitiesEnd < 0)
            {
                skipReason = entitiesEnd < 0 ? "DXF has no ENTITIES section." : "No closed LINE/ARC contour was found.";
                return false;
            }

            // The copy keeps every line of the source except those of the joined segments, and
            // puts the polylines just before the end of the ENTITIES section.
            StringBuilder copy = new StringBuilder();
            HashSet<int> dropped = new HashSet<int>(used.SelectMany(e => Enumerable.Range(e.FirstLine, e.EndLine - e.FirstLine)));
            for (int i = 0; i < lines.Length; i++)
            {
                if (i == entitiesEnd) copy.Append(polylines);
                if (!dropped.Contains(i)) copy.Append(lines[i]).Append("\r\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetDxf)));
            // Bytes of the same code page the source was read in, with no byte order mark.
            File.WriteAllBytes(targetDxf, Encoding.Default.GetBytes(copy.ToString()));
            return true;
        }

        /// <summary>
        /// Adds the segment's start vertex with the bulge towards its end (an arc run backwards
        /// gets the negative bulge) and returns the end point.
        /// </summary>
        private static double[] Append(DxfPreviewEntity segment, bool reversed, List<double[]> vertices, List<DxfPreviewEntity> chain)
        {
            double[][] ends = segment.Ends();
            double bulge = 0d;
            if (segment.Type == "ARC")
            {
                double sweepDeg = (segment.EndDeg - segment.StartDeg + 360d) % 360d;
                bulge = Math.Tan(sweepDeg * Math.PI / 180d / 4d) * (reversed ? -1d : 1d);
            }
            double[] from = reversed ? ends[1] : ends[0];
            vertices.Add(new[] { from[0], from[1], bulge });
            chain.Add(segment);
            return reversed ? ends[0] : ends[1];
        }

        private static void AppendPolyline(StringBuilder sb, string layer, List<double[]> vertices)
        {
            sb.Append("0\r\nLWPOLYLINE\r\n100\r\nAcDbEntity\r\n8\r\n").Append(layer).Append("\r\n100\r\nAcDbPolyline\r\n90\r\n")
              .Append(vertices.Count.ToString(CultureInfo.InvariantCulture)).Append("\r\n70\r\n1\r\n");
            foreach (double[] v in vertices)
            {
                sb.Append("10\r\n").Append(Number(v[0])).Append("\r\n20\r\n").Append(Number(v[1])).Append("\r\n");
                if (Math.Abs(v[2]) > 1e-12) sb.Append("42\r\n").Append(Number(v[2])).Append("\r\n");
            }
        }

        // "0.0" style, so no value line reads "0" (taken for an entity start by line scanners).
        private static string Number(double value) => value.ToString("0.0#########", CultureInfo.InvariantCulture);

        private static bool Near(double[] a, double[] b) => Math.Abs(a[0] - b[0]) <= Tolerance && Math.Abs(a[1] - b[1]) <= Tolerance;
    }
}
