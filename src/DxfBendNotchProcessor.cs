using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SheetMetalDxfExporter.Models;
using SheetMetalDxfExporter.Services;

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

        public static Result ApplyNotchesFromBendReference(string cleanDxfPath, string bendReferenceDxfPath, double widthMm, double depthMm, NotchShape shape)
        {
            List<DxfPreviewEntity> outline = DxfPreviewEntity.Read(cleanDxfPath, out string[] lines, out int entitiesEnd);
            if (entitiesEnd < 0)
            {
                throw new InvalidDataException("The clean DXF has no ENTITIES section: " + cleanDxfPath);
            }

            var bendLines = DxfPreviewEntity.Read(bendReferenceDxfPath, out lines, out int ignored).FindAll(e => e.Type == "LINE" && e.IsBend);
            var result = new Result { BendLinesFound = bendLines.Count };
            if (shape == NotchShape.None || bendLines.Count == 0)
            {
                return result;
            }

            var edges = new List<DxfPreviewEntity>();
            foreach (DxfPreviewEntity entity in outline)
            {
                if (entity.IsBend) continue;
                if (entity.Type == "LINE" || entity.Type == "ARC") edges.Add(entity);
                else if (entity.Type == "LWPOLYLINE") AddPolylineSegments(entity, edges);
            }

            string layer = SheetMetalStandardProfile.LoadOrDefault().NotchLayer;
            if (string.IsNullOrWhiteSpace(layer)) layer = "NOTCH";
            string text = ByteText.GetString(File.ReadAllBytes(cleanDxfPath));
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            var notches = new StringBuilder();
            foreach (DxfPreviewEntity bend in bendLines)
            {
                double[] a = bend.Points[0], b = bend.Points[1];
                if (AddNotch(notches, edges, a[0], a[1], b[0], b[1], widthMm, depthMm, shape, layer, newline)) result.NotchesWritten++;
                if (AddNotch(notches, edges, b[0], b[1], a[0], a[1], widthMm, depthMm, shape, layer, newline)) result.NotchesWritten++;
            }

            if (result.NotchesWritten > 0)
            {
                // The notches go in at the start of the line entitiesEnd, the "0" before the ENTITIES section's ENDSEC.
                int offset = 0;
                for (int line = 0; line < entitiesEnd; line++) offset = text.IndexOf('\n', offset) + 1;
                File.WriteAllBytes(cleanDxfPath, ByteText.GetBytes(text.Insert(offset, notches.ToString())));
            }
            return result;
        }

        /// <summary>Each segment of a polyline as a LINE, or an ARC running counter-clockwise where it bulges.</summary>
        private static void AddPolylineSegments(DxfPreviewEntity polyline, List<DxfPreviewEntity> edges)
        {
            List<double[]> points = polyline.Points;
            int segments = polyline.Closed ? points.Count : points.Count - 1;
            for (int i = 0; i < segments; i++)
            {
                double[] a = points[i], b = points[(i + 1) % points.Count];
                if (a[2] == 0.0)
                {
                    edges.Add(new DxfPreviewEntity { Type = "LINE", Points = { a, b } });
                    continue;
                }
                DxfPreviewEntity.BulgeArc(a, b, out double cx, out double cy, out double radius, out double startRad, out double sweepRad);
                double from = (sweepRad > 0 ? startRad : startRad + sweepRad) * 180.0 / Math.PI;
                edges.Add(new DxfPreviewEntity { Type = "ARC", Points = { new[] { cx, cy, 0.0 } }, Radius = radius, StartDeg = from, EndDeg = from + Math.Abs(sweepRad) * 180.0 / Math.PI });
            }
        }

        /// <summary>
        /// Writes one notch where the bend line end (x, y) meets an edge, opening along the edge's
        /// tangent there and pointing into the sheet, toward the bend line's other end (ox, oy).
        /// Returns false when no edge lies within the tolerance.
        /// </summary>
        private static bool AddNotch(StringBuilder dxf, List<DxfPreviewEntity> edges, double x, double y, double ox, double oy,
            double widthMm, double depthMm, NotchShape shape, string layer, string newline)
        {
            double best = EdgeToleranceMm;
            double px = 0, py = 0, tx = 0, ty = 0;
            bool found = false;
            foreach (DxfPreviewEntity edge in edges)
            {
                double cx, cy, cdx, cdy;
                ClosestPoint(edge, x, y, out cx, out cy, out cdx, out cdy);
                double distance = Math.Sqrt((cx - x) * (cx - x) + (cy - y) * (cy - y));
                double length = Math.Sqrt(cdx * cdx + cdy * cdy);
                if (distance < best && length > 1e-9)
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

        /// <summary>The point of a LINE or ARC nearest (x, y), and the edge's direction there.</summary>
        private static void ClosestPoint(DxfPreviewEntity edge, double x, double y, out double cx, out double cy, out double dx, out double dy)
        {
            double ax = edge.Points[0][0], ay = edge.Points[0][1];
            if (edge.Type == "LINE")
            {
                dx = edge.Points[1][0] - ax;
                dy = edge.Points[1][1] - ay;
                double squared = dx * dx + dy * dy;
                double t = squared > 0 ? Math.Max(0.0, Math.Min(1.0, ((x - ax) * dx + (y - ay) * dy) / squared)) : 0.0;
                cx = ax + dx * t;
                cy = ay + dy * t;
                return;
            }

            double angle = Math.Atan2(y - ay, x - ax) * 180.0 / Math.PI;
            if (Positive(angle - edge.StartDeg) > Positive(edge.EndDeg - edge.StartDeg))
            {
                // Outside the arc's sweep the nearest point is one of its ends.
                double[][] ends = edge.Ends();
                double toStart = Math.Pow(ends[0][0] - x, 2) + Math.Pow(ends[0][1] - y, 2);
                double toEnd = Math.Pow(ends[1][0] - x, 2) + Math.Pow(ends[1][1] - y, 2);
                angle = toEnd < toStart ? edge.EndDeg : edge.StartDeg;
            }
            double radians = angle * Math.PI / 180.0;
            cx = ax + edge.Radius * Math.Cos(radians);
            cy = ay + edge.Radius * Math.Sin(radians);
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
