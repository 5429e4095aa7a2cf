// Stand-in for SolidWorks' renderer (not part of the add-in): the "picture" that
// Extension.SaveAs writes for a .png path is the flat outline, holes and bend lines of each part
// the document shows, side by side.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace SolidWorksStandIn
{
    public static class StandInPicture
    {
        private const int Width = 640, Height = 480, Margin = 20, Gap = 10;

        public static void Save(StandInModel model, string path)
        {
            // The picture is always 640 by 480 and shows only parts with at least three outline
            // points, so a document without any gives a blank white image; SolidWorks renders the
            // model's shaded view instead.
            List<StandInPart> parts = model.PictureParts().Where(p => p.Outline.Count > 2).Distinct().ToList();
            using (Bitmap bitmap = new Bitmap(Width, Height))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Pen outline = new Pen(Color.FromArgb(40, 60, 90), 2f))
            using (Pen bend = new Pen(Color.FromArgb(200, 80, 40), 1f) { DashStyle = DashStyle.Dash })
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                double totalWidth = parts.Sum(p => Extent(p, 0)) + Gap * Math.Max(0, parts.Count - 1);
                double height = parts.Count == 0 ? 1 : parts.Max(p => Extent(p, 1));
                double scale = Math.Min((Width - 2 * Margin) / Math.Max(totalWidth, 1), (Height - 2 * Margin) / Math.Max(height, 1));
                double left = Margin;
                foreach (StandInPart part in parts)
                {
                    double minX = part.Outline.Min(p => p[0]), minY = part.Outline.Min(p => p[1]), x0 = left;
                    // Picture y runs down, so the part's y is mirrored.
                    PointF At(double x, double y) => new PointF((float)(x0 + (x - minX) * scale), (float)(Height - Margin - (y - minY) * scale));
                    g.DrawPolygon(outline, part.Outline.Select(p => At(p[0], p[1])).ToArray());
                    foreach (double[] hole in part.Holes)
                    {
                        PointF c = At(hole[0], hole[1]);
                        float r = (float)(hole[2] / 2 * scale);
                        g.DrawEllipse(outline, c.X - r, c.Y - r, 2 * r, 2 * r);
                    }
                    foreach (StandInPart.Bend b in part.Bends)
                        g.DrawLine(bend, At(b.Line[0], b.Line[1]), At(b.Line[2], b.Line[3]));
                    left += (Extent(part, 0) + Gap) * scale;
                }
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        private static double Extent(StandInPart part, int axis) => part.Outline.Max(p => p[axis]) - part.Outline.Min(p => p[axis]);
    }
}
