using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter
{
    /// <summary>
    /// Adds bend notches to a flat-pattern DXF. The bend lines come from a second export of the
    /// same flat pattern (the bend reference); where a bend line ends on an edge of the clean
    /// pattern, a notch of width W along that edge and depth D into the sheet is added on the
    /// profile's notch layer. The clean file is changed in place: the notch entities are inserted
    /// before the end of its ENTITIES section and every other byte stays as it was.
    /// </summary>
    public static class DxfBendNotchProcessor
    {
        public enum NotchShape { None, Triangle, Line, Round, Rectangle }

        public sealed class Result
        {
            public int BendLinesFound { get; set; }
            public int NotchesWritten { get; set; }
        }

        /// <summary>How far, in drawing units (mm), a bend line end may lie from an edge and still meet it.</summary>
        private const double EdgeToleranceMm = 0.05;

        // Latin-1 maps every byte to one char and back, so the file is rewritten byte for byte.
        private static readonly Encoding ByteText = Encoding.GetEncoding(28591);

        private sealed class Entity
        {
            public string Type;
            public readonly List<KeyValuePair<int, string>> Codes = new List<KeyValuePair<int, string>>();

            public string Text(int code)
            {
                foreach (var pair in Codes) if (pair.Key == code) return pair.Value;
                return string.Empty;
            }

            public double Number(int code)
            {
                double value;
                return double.TryParse(Text(code), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
            }
        }

        /// <summary>A straight edge from A to B, or (IsArc) a counter-clockwise arc about A of radius R from angle Start to End (degrees).</summary>
        private struct Edge
        {
            public bool IsArc;
            public double Ax, Ay, Bx, By, R, Start, End;
        }

        public static Result ApplyNotchesFromBendReference(string cleanDxfPath, string bendReferenceDxfPath, double widthMm, double depthMm, NotchShape shape)
        {
            int entitiesEnd;
            string cleanText = ByteText.GetString(File.ReadAllBytes(cleanDxfPath));
            List<Entity> outline = ReadEntities(cleanText, out entitiesEnd);
            if (entitiesEnd < 0)
            {
                throw new InvalidDataException("The clean DXF has no ENTITIES section: " + cleanDxfPath);
            }

            int ignored;
            var bendLines = ReadEntities(ByteText.GetString(File.ReadAllBytes(bendReferenceDxfPath)), out ignored)
                .FindAll(e => e.Type == "LINE" && IsBendLayer(e.Text(8)));
            var result = new Result { BendLinesFound = bendLines.Count };
            if (shape == NotchShape.None || bendLines.Count == 0)
            {
                return result;
            }

            var edges = new List<Edge>();
            foreach (Entity entity in outline)
            {
                if (!IsBendLayer(entity.Text(8))) AddEdges(entity, edges);
            }

            string layer = SheetMetalStandardProfile.LoadOrDefault().NotchLayer;
            if (string.IsNullOrWhiteSpace(layer)) layer = "NOTCH";
            string newline = cleanText.Contains("\r\n") ? "\r\n" : "\n";
            var notches = new StringBuilder();
            foreach (Entity bend in bendLines)
            {
                double x1 = bend.Number(10), y1 = bend.Number(20), x2 = bend.Number(11), y2 = bend.Number(21);
                if (AddNotch(notches, edges, x1, y1, x2, y2, widthMm, depthMm, shape, layer, newline)) result.NotchesWritten++;
                if (AddNotch(notches, edges, x2, y2, x1, y1, widthMm, depthMm, shape, layer, newline)) result.NotchesWritten++;
            }

            if (result.NotchesWritten > 0)
            {
                File.WriteAllBytes(cleanDxfPath, ByteText.GetBytes(cleanText.Insert(entitiesEnd, notches.ToString())));
            }
            return result;
        }

        /// <summary>Bend layers are told apart as DxfQualityInspector and BendTableService do: by BEND, BUKUM or FOLD anywhere in the name.</summary>
        private static bool IsBendLayer(string layer)
        {
            string upper = layer.ToUpperInvariant();
            return upper.Contains("BEND") || upper.Contains("BUKUM") || upper.Contains("FOLD");
        }

        /// <summary>
        /// Reads the entities of the ENTITIES section as code/value pairs. entitiesEnd is the
        /// offset of the line holding the "0" code before the section's ENDSEC, or -1.
        /// </summary>
        private static List<Entity> ReadEntities(string text, out int entitiesEnd)
        {
            var lines = new List<string>();
            var starts = new List<int>();
            for (int start = 0; start < text.Length;)
            {
                int end = text.IndexOf('\n', start);
                if (end < 0) end = text.Length;
                starts.Add(start);
                lines.Add(text.Substring(start, end - start).Trim());
                start = end + 1;
            }

            var entities = new List<Entity>();
            entitiesEnd = -1;
            bool inEntities = false;
            Entity current = null;
            for (int i = 0; i + 1 < lines.Count; i += 2)
            {
                string code = lines[i];
                string value = lines[i + 1];
                int number;
                if (!inEntities)
                {
                    inEntities = code == "2" && string.Equals(value, "ENTITIES", StringComparison.OrdinalIgnoreCase);
                }
                else if (code == "0")
                {
                    if (string.Equals(value, "ENDSEC", StringComparison.OrdinalIgnoreCase))
                    {
                        entitiesEnd = starts[i];
                        break;
                    }
                    current = new Entity { Type = value.ToUpperInvariant() };
                    entities.Add(current);
                }
                else if (current != null && int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    current.Codes.Add(new KeyValuePair<int, string>(number, value));
                }
            }
            return entities;
        }

        private static void AddEdges(Entity entity, List<Edge> edges)
        {
            if (entity.Type == "LINE")
            {
                edges.Add(new Edge { Ax = entity.Number(10), Ay = entity.Number(20), Bx = entity.Number(11), By = entity.Number(21) });
            }
            else if (entity.Type == "ARC")
            {
                edges.Add(new Edge { IsArc = true, Ax = entity.Number(10), Ay = entity.Number(20), R = entity.Number(40), Start = entity.Number(50), End = entity.Number(51) });
            }
            else if (entity.Type == "LWPOLYLINE")
            {
                // Each vertex is a 10/20 pair; a 42 after it is the bulge of the segment it starts.
                var points = new List<double[]>();
                foreach (var pair in entity.Codes)
                {
                    double value;
                    double.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                    if (pair.Key == 10) points.Add(new[] { value, 0.0, 0.0 });
                    else if (pair.Key == 20 && points.Count > 0) points[points.Count - 1][1] = value;
                    else if (pair.Key == 42 && points.Count > 0) points[points.Count - 1][2] = value;
                }
                int flags;
                int.TryParse(entity.Text(70), out flags);
                int segments = (flags & 1) != 0 ? points.Count : points.Count - 1;
                for (int i = 0; i < segments; i++)
                {
                    double[] a = points[i];
                    double[] b = points[(i + 1) % points.Count];
                    edges.Add(a[2] == 0.0 ? new Edge { Ax = a[0], Ay = a[1], Bx = b[0], By = b[1] } : BulgeArc(a, b));
                }
            }
        }

        /// <summary>A bulge b is tan(sweep/4); positive runs counter-clockwise from a to b.</summary>
        private static Edge BulgeArc(double[] a, double[] b)
        {
            double[] from = a[2] > 0 ? a : b;
            double[] to = a[2] > 0 ? b : a;
            double sweep = 4.0 * Math.Atan(Math.Abs(a[2]));
            double chordX = to[0] - from[0], chordY = to[1] - from[1];
            double chord = Math.Sqrt(chordX * chordX + chordY * chordY);
            double radius = chord / (2.0 * Math.Sin(sweep / 2.0));
            // The centre lies on the chord's left normal, at a signed distance that turns negative past a half circle.
            double offset = radius * Math.Cos(sweep / 2.0) / chord;
            double cx = (from[0] + to[0]) / 2.0 - chordY * offset;
            double cy = (from[1] + to[1]) / 2.0 + chordX * offset;
            return new Edge
            {
                IsArc = true, Ax = cx, Ay = cy, R = radius,
                Start = Math.Atan2(from[1] - cy, from[0] - cx) * 180.0 / Math.PI,
                End = Math.Atan2(to[1] - cy, to[0] - cx) * 180.0 / Math.PI
            };
        }

        /// <summary>
        /// Writes one notch where the bend line end (x, y) meets an edge, opening along the edge's
        /// tangent there and pointing into the sheet, toward the bend line's other end (ox, oy).
        /// Returns false when no edge lies within the tolerance.
        /// </summary>
        private static bool AddNotch(StringBuilder dxf, List<Edge> edges, double x, double y, double ox, double oy,
            double widthMm, double depthMm, NotchShape shape, string layer, string newline)
        {
            double best = EdgeToleranceMm;
            double px = 0, py = 0, tx = 0, ty = 0;
            bool found = false;
            foreach (Edge edge in edges)
            {
                double cx, cy, cdx, cdy;
                ClosestPoint(edge, x, y, out cx, out cy, out cdx, out cdy);
                double distance = Math.Sqrt((cx - x) * (cx - x) + (cy - y) * (cy - y));
                double length = Math.Sqrt(cdx * cdx + cdy * cdy);
                if (distance <= best && length > 1e-9)
                {
                    best = distance;
                    px = cx; py = cy; tx = cdx / length; ty = cdy / length;
                    found = true;
                }
            }
            if (!found) return false;

            // The inward normal is the tangent turned a quarter, on the side of the bend line.
            double nx = -ty, ny = tx;
            if (nx * (ox - px) + ny * (oy - py) < 0)
            {
                nx = -nx;
                ny = -ny;
            }

            double half = widthMm / 2.0;
            double lx = px - tx * half, ly = py - ty * half, rx = px + tx * half, ry = py + ty * half;
            switch (shape)
            {
                case NotchShape.Triangle:
                    Line(dxf, layer, newline, lx, ly, px + nx * depthMm, py + ny * depthMm);
                    Line(dxf, layer, newline, px + nx * depthMm, py + ny * depthMm, rx, ry);
                    break;
                case NotchShape.Line:
                    Line(dxf, layer, newline, px, py, px + nx * depthMm, py + ny * depthMm);
                    break;
                case NotchShape.Round:
                    // A half circle of radius W/2 about the edge point, so the depth is W/2 whatever D is.
                    // ARC runs counter-clockwise, so it starts at the side of the opening from which the inward normal turns left.
                    double side = tx * ny - ty * nx > 0 ? 1.0 : -1.0;
                    double start = Math.Atan2(side * ty, side * tx) * 180.0 / Math.PI;
                    Append(dxf, newline, "0", "ARC", "100", "AcDbEntity", "8", layer, "100", "AcDbCircle",
                        "10", Format(px), "20", Format(py), "30", "0.0", "40", Format(half),
                        "100", "AcDbArc", "50", Format(start), "51", Format(start + 180.0));
                    break;
                case NotchShape.Rectangle:
                    Line(dxf, layer, newline, lx, ly, lx + nx * depthMm, ly + ny * depthMm);
                    Line(dxf, layer, newline, lx + nx * depthMm, ly + ny * depthMm, rx + nx * depthMm, ry + ny * depthMm);
                    Line(dxf, layer, newline, rx + nx * depthMm, ry + ny * depthMm, rx, ry);
                    break;
            }
            return true;
        }

        /// <summary>The point of the edge nearest (x, y), and the edge's direction there.</summary>
        private static void ClosestPoint(Edge edge, double x, double y, out double cx, out double cy, out double dx, out double dy)
        {
            if (!edge.IsArc)
            {
                dx = edge.Bx - edge.Ax;
                dy = edge.By - edge.Ay;
                double squared = dx * dx + dy * dy;
                double t = squared > 0 ? Math.Max(0.0, Math.Min(1.0, ((x - edge.Ax) * dx + (y - edge.Ay) * dy) / squared)) : 0.0;
                cx = edge.Ax + dx * t;
                cy = edge.Ay + dy * t;
                return;
            }

            double angle = Math.Atan2(y - edge.Ay, x - edge.Ax) * 180.0 / Math.PI;
            double sweep = Positive(edge.End - edge.Start);
            if (Positive(angle - edge.Start) > sweep)
            {
                // Outside the arc's sweep the nearest point is one of its ends.
                double ex = edge.Ax + edge.R * Math.Cos(edge.End * Math.PI / 180.0), ey = edge.Ay + edge.R * Math.Sin(edge.End * Math.PI / 180.0);
                double sx = edge.Ax + edge.R * Math.Cos(edge.Start * Math.PI / 180.0), sy = edge.Ay + edge.R * Math.Sin(edge.Start * Math.PI / 180.0);
                angle = (ex - x) * (ex - x) + (ey - y) * (ey - y) < (sx - x) * (sx - x) + (sy - y) * (sy - y) ? edge.End : edge.Start;
            }
            double radians = angle * Math.PI / 180.0;
            cx = edge.Ax + edge.R * Math.Cos(radians);
            cy = edge.Ay + edge.R * Math.Sin(radians);
            dx = -Math.Sin(radians);
            dy = Math.Cos(radians);
        }

        private static double Positive(double degrees)
        {
            double value = degrees % 360.0;
            return value < 0 ? value + 360.0 : value;
        }

        private static void Line(StringBuilder dxf, string layer, string newline, double x1, double y1, double x2, double y2)
        {
            Append(dxf, newline, "0", "LINE", "100", "AcDbEntity", "8", layer, "100", "AcDbLine",
                "10", Format(x1), "20", Format(y1), "30", "0.0", "11", Format(x2), "21", Format(y2), "31", "0.0");
        }

        private static void Append(StringBuilder dxf, string newline, params string[] codesAndValues)
        {
            for (int i = 0; i < codesAndValues.Length; i += 2)
            {
                dxf.Append(codesAndValues[i].PadLeft(3)).Append(newline).Append(codesAndValues[i + 1]).Append(newline);
            }
        }

        /// <summary>Never "0": the project's DXF readers would take a lone 0 for the start of an entity.</summary>
        private static string Format(double value)
        {
            return value.ToString("0.0###", CultureInfo.InvariantCulture);
        }
    }
}
