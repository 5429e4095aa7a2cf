using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SheetMetalDxfExporter.Services
{
    /// <summary>
    /// Draws the LINE, ARC, CIRCLE and LWPOLYLINE entities of a DXF into a PNG of a given size:
    /// white sheet, cut geometry black, bend lines dashed (up blue, down red), notches orange.
    /// </summary>
    public static class DxfPreviewRenderer
    {
        public static bool TryRender(string dxfPath, string pngPath, int widthPx, int heightPx)
        {
            try
            {
                List<List<PointF>> paths = new List<List<PointF>>();
                List<DxfPreviewEntity> entities = DxfPreviewEntity.Read(dxfPath, out _, out _);
                foreach (DxfPreviewEntity entity in entities)
                {
                    paths.Add(Flatten(entity));
                }
                List<PointF> all = paths.SelectMany(p => p).ToList();
                if (all.Count < 2 || widthPx <= 0 || heightPx <= 0)
                {
                    Logger.WriteLine("DXF preview skipped, no drawable geometry: " + dxfPath);
                    return false;
                }

                float minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
                float margin = Math.Max(10f, Math.Min(widthPx, heightPx) * 0.05f);
                float scale = Math.Min((widthPx - 2 * margin) / Math.Max(maxX - minX, 1e-6f), (heightPx - 2 * margin) / Math.Max(maxY - minY, 1e-6f));
                // Centred on the sheet; DXF Y points up, image Y down.
                float offsetX = (widthPx - (maxX - minX) * scale) / 2f, offsetY = (heightPx - (maxY - minY) * scale) / 2f;
                float penWidth = Math.Max(1f, Math.Min(widthPx, heightPx) / 600f);

                string folder = Path.GetDirectoryName(pngPath);
                if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
                using (Bitmap bitmap = new Bitmap(widthPx, heightPx))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.Clear(Color.White);
                    for (int i = 0; i < paths.Count; i++)
                    {
                        if (paths[i].Count < 2) continue;
                        PointF[] points = paths[i].Select(p => new PointF(offsetX + (p.X - minX) * scale, heightPx - offsetY - (p.Y - minY) * scale)).ToArray();
                        using (Pen pen = PenFor(entities[i], penWidth))
                        {
                            graphics.DrawLines(pen, points);
                        }
                    }
                    bitmap.Save(pngPath, ImageFormat.Png);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("DXF preview render warning: " + dxfPath + " -> " + ex.Message);
                return false;
            }
        }

        private static Pen PenFor(DxfPreviewEntity entity, float width)
        {
            string layer = entity.Layer.ToUpperInvariant();
            bool up = layer.Contains("UP"), down = layer.Contains("DOWN");
            if (entity.IsBend)
            {
                Color color = up ? Color.RoyalBlue : down ? Color.Firebrick : Color.SeaGreen;
                return new Pen(color, width) { DashStyle = DashStyle.Dash };
            }
            if (layer.Contains("NOTCH") || layer.Contains("KERTIK")) return new Pen(Color.DarkOrange, width);
            return new Pen(Color.Black, width);
        }

        /// <summary>Turns one entity into a point path, arcs and bulges sampled every few degrees.</summary>
        private static List<PointF> Flatten(DxfPreviewEntity e)
        {
            List<PointF> points = new List<PointF>();
            switch (e.Type)
            {
                case "LINE":
                    points.AddRange(e.Points.Select(p => new PointF((float)p[0], (float)p[1])));
                    break;
                case "CIRCLE":
                    AddArc(points, e.Points[0][0], e.Points[0][1], e.Radius, 0d, 2 * Math.PI);
                    break;
                case "ARC":
                    double sweep = (e.EndDeg - e.StartDeg + 360d) % 360d;
                    AddArc(points, e.Points[0][0], e.Points[0][1], e.Radius, e.StartDeg * Math.PI / 180d, (sweep <= 1e-9 ? 360d : sweep) * Math.PI / 180d);
                    break;
                case "LWPOLYLINE":
                    int count = e.Points.Count;
                    for (int i = 0; i < count; i++)
                    {
                        double[] a = e.Points[i];
                        points.Add(new PointF((float)a[0], (float)a[1]));
                        if (i == count - 1 && !e.Closed) break;
                        double[] b = e.Points[(i + 1) % count];
                        if (Math.Abs(a[2]) > 1e-9)
                        {
                            DxfPreviewEntity.BulgeArc(a, b, out double cx, out double cy, out double radius, out double start, out double bulgeSweep);
                            AddArc(points, cx, cy, radius, start, bulgeSweep);
                        }
                        if (i == count - 1) points.Add(new PointF((float)b[0], (float)b[1]));
                    }
                    break;
            }
            return points;
        }

        private static void AddArc(List<PointF> points, double cx, double cy, double radius, double startRad, double sweepRad)
        {
            int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweepRad) / (3d * Math.PI / 180d)));
            for (int k = 0; k <= steps; k++)
            {
                double angle = startRad + sweepRad * k / steps;
                points.Add(new PointF((float)(cx + radius * Math.Cos(angle)), (float)(cy + radius * Math.Sin(angle))));
            }
        }
    }

    /// <summary>
    /// One LINE, ARC, CIRCLE or LWPOLYLINE of a DXF's ENTITIES section, read by group code pairs,
    /// for the preview renderer and the contour joiner. Points hold {x, y, bulge}: the two ends of
    /// a LINE, the centre of an ARC or CIRCLE, the vertices of an LWPOLYLINE. FirstLine and EndLine
    /// bound the entity's lines in the file, so a copy can leave it out. Other entity types are
    /// not read.
    /// </summary>
    internal sealed class DxfPreviewEntity
    {
        private static readonly string[] Types = { "LINE", "ARC", "CIRCLE", "LWPOLYLINE" };

        public string Type;
        public string Layer = string.Empty;
        public List<double[]> Points = new List<double[]>();
        public double Radius;
        public double StartDeg;
        public double EndDeg;
        public bool Closed;
        public int FirstLine;
        public int EndLine;

        /// <summary>
        /// lines is the whole file; entitiesEnd is the line of the "0" code before the ENDSEC that
        /// closes the ENTITIES section (-1 if there is none).
        /// </summary>
        public static List<DxfPreviewEntity> Read(string dxfPath, out string[] lines, out int entitiesEnd)
        {
            lines = File.ReadAllLines(dxfPath, Encoding.Default);
            List<DxfPreviewEntity> entities = new List<DxfPreviewEntity>();
            entitiesEnd = -1;
            bool inEntities = false;
            string lastStart = string.Empty;
            DxfPreviewEntity current = null;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string code = lines[i].Trim();
                string value = lines[i + 1].Trim();
                if (code == "0")
                {
                    if (current != null) current.EndLine = i;
                    current = null;
                    lastStart = value;
                    if (inEntities && value == "ENDSEC")
                    {
                        entitiesEnd = i;
                        inEntities = false;
                    }
                    else if (inEntities && Types.Contains(value))
                    {
                        current = new DxfPreviewEntity { Type = value, FirstLine = i };
                        entities.Add(current);
                    }
                    continue;
                }
                if (code == "2" && lastStart == "SECTION")
                {
                    inEntities = value == "ENTITIES";
                    continue;
                }
                if (current == null) continue;
                if (code == "8")
                {
                    current.Layer = value;
                    continue;
                }
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) continue;
                double[] last = current.Points.Count > 0 ? current.Points[current.Points.Count - 1] : null;
                switch (code)
                {
                    case "10":
                    case "11":
                        current.Points.Add(new[] { number, 0d, 0d });
                        break;
                    case "20":
                    case "21":
                        if (last != null) last[1] = number;
                        break;
                    case "42":
                        if (last != null) last[2] = number;
                        break;
                    case "40": current.Radius = number; break;
                    case "50": current.StartDeg = number; break;
                    case "51": current.EndDeg = number; break;
                    case "70": current.Closed = ((int)number & 1) == 1; break;
                }
            }
            // Entities missing their coordinates are dropped.
            entities.RemoveAll(e => e.Points.Count == 0 || (e.Type == "LINE" && e.Points.Count < 2) || (e.Type != "LINE" && e.Type != "LWPOLYLINE" && e.Radius <= 0d));
            return entities;
        }

        /// <summary>
        /// The arc of an LWPOLYLINE segment from a to b with bulge a[2] (tan of a quarter of the
        /// included angle, positive counter-clockwise): centre, radius, start angle and signed sweep
        /// in radians.
        /// </summary>
        public static void BulgeArc(double[] a, double[] b, out double cx, out double cy, out double radius, out double startRad, out double sweepRad)
        {
            sweepRad = 4d * Math.Atan(a[2]);
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double chord = Math.Sqrt(dx * dx + dy * dy);
            double signedRadius = chord / (2d * Math.Sin(sweepRad / 2d));
            double toCentre = signedRadius * Math.Cos(sweepRad / 2d);
            cx = (a[0] + b[0]) / 2d - dy / chord * toCentre;
            cy = (a[1] + b[1]) / 2d + dx / chord * toCentre;
            radius = Math.Abs(signedRadius);
            startRad = Math.Atan2(a[1] - cy, a[0] - cx);
        }

        /// <summary>On a bend layer, named as the quality check and bend table name them.</summary>
        public bool IsBend
        {
            get
            {
                string upper = Layer.ToUpperInvariant();
                return upper.Contains("BEND") || upper.Contains("BUKUM") || upper.Contains("FOLD");
            }
        }

        /// <summary>The start and end points of a LINE or an ARC.</summary>
        public double[][] Ends()
        {
            if (Type == "LINE") return new[] { Points[0], Points[1] };
            double s = StartDeg * Math.PI / 180d, e = EndDeg * Math.PI / 180d, x = Points[0][0], y = Points[0][1];
            return new[] { new[] { x + Radius * Math.Cos(s), y + Radius * Math.Sin(s) }, new[] { x + Radius * Math.Cos(e), y + Radius * Math.Sin(e) } };
        }
    }
}
