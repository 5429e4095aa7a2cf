/*
 * Reads a flat-pattern DXF as code/value line pairs into line, circle and arc records, and uses
 * their bounds to draw overall-size dimension lines, size notes and hole, radius and bend notes on
 * a SolidWorks drawing. It can also render the DXF to a PNG and insert it as a sketch picture
 * fitted into a drawing-view slot, or estimate a standard import scale from a quicker line-by-line
 * scan of coordinates. Sheet graphics and notes use drawing coordinates in meters, while DXF
 * values stay in the file's own units until mapX/mapY or a view outline place them. Each
 * InsertSketch2(true) that opens a sketch here is paired with a second call that leaves sketch
 * mode. Most steps log or swallow exceptions, so a failed annotation does not stop the rest of the
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        /// <summary>
        /// Returns LINE, CIRCLE and ARC records, with LWPOLYLINE outlines split into LINE segments.
        /// A blank or missing path gives an empty list rather than an exception, and
        /// TryGetDxfEntityBounds then reports no bounds.
        /// </summary>
        private static List<DxfEntity> ReadDxfEntities(string dxfPath)
        {
            List<DxfEntity> entities = new List<DxfEntity>();
            if (string.IsNullOrWhiteSpace(dxfPath) || !File.Exists(dxfPath))
            {
                return entities;
            }

            string[] lines = File.ReadAllLines(dxfPath, Encoding.Default);
            // The file is read as strict pairs: an even line holds the group code and the next
            // line its value. Only a code 0 pair with a recognized entity name starts a record;
            // all other pairs are stepped over two lines at a time.
            for (int i = 0; i < lines.Length - 1; i += 2)
            {
                string code = lines[i].Trim();
                string value = lines[i + 1].Trim();
                if (code != "0")
                {
                    continue;
                }

                if (string.Equals(value, "LINE", StringComparison.OrdinalIgnoreCase))
                {
                    DxfEntity entity = new DxfEntity();
                    entity.Type = "LINE";
                    // The reader returns the index two lines before the next code 0 pair, so this
                    // loop's i += 2 lands on that pair and the following entity is not skipped.
                    i = ReadDxfEntityValues(lines, i + 2, entity);
                    // Zero-length lines are dropped here, per IsFiniteLine.
                    if (IsFiniteLine(entity))
                    {
                        entities.Add(entity);
                    }
                }
                else if (string.Equals(value, "CIRCLE", StringComparison.OrdinalIgnoreCase))
                {
                    DxfEntity entity = new DxfEntity();
                    entity.Type = "CIRCLE";
                    i = ReadDxfEntityValues(lines, i + 2, entity);
                    // Circles whose radius was not read as a positive value are dropped.
                    if (entity.Radius > 0.0)
                    {
                        entities.Add(entity);
                    }
                }
                else if (string.Equals(value, "ARC", StringComparison.OrdinalIgnoreCase))
                {
                    DxfEntity entity = new DxfEntity();
                    entity.Type = "ARC";
                    i = ReadDxfEntityValues(lines, i + 2, entity);
                    if (entity.Radius > 0.0)
                    {
                        entities.Add(entity);
                    }
                }
                else if (string.Equals(value, "LWPOLYLINE", StringComparison.OrdinalIgnoreCase))
                {
                    // Segments are appended straight into entities; the returned index follows the
                    // same convention as ReadDxfEntityValues.
                    i = ReadLightweightPolyline(lines, i + 2, entities);
                }
            }

            return entities;
        }

        /// <summary>
        /// Draws, as plain sketch lines in sheet meters, two extension lines, a dimension line and
        /// end ticks below or above the box, and the same set to its right or left. It must run
        /// while a sketch is open on the drawing, as AddFlatPatternOverallDimensionsForNativeView
        /// arranges.
        /// </summary>
        private static void AddFlatPatternOverallDimensionGraphics(SketchManager sketchManager, double minX, double minY, double maxX, double maxY)
        {
            if (sketchManager == null)
            {
                return;
            }

            try
            {
                double width = Math.Abs(maxX - minX);
                double height = Math.Abs(maxY - minY);
                if (width <= 0.0 || height <= 0.0)
                {
                    return;
                }

                // The dimension lines sit 12 mm from the box, and each tick reaches 4 mm to either
                // side of its line.
                const double offsetMeters = 0.012;
                const double tickMeters = 0.004;
                double bottomY = minY - offsetMeters;
                // A bottom line that would fall below 0.105 m moves above the box instead; with
                // minY 0.11 and maxY 0.20 it would be at 0.098, so it is drawn at 0.212.
                if (bottomY < 0.105)
                {
                    bottomY = maxY + offsetMeters;
                }

                double rightX = maxX + offsetMeters;
                // A right-side line past 0.385 m moves to the left of the box. These limits and
                // the offset are repeated in AddFlatPatternOverallDimensionNotes and must stay
                // equal there so the text sits on these lines.
                if (rightX > 0.385)
                {
                    rightX = minX - offsetMeters;
                }

                // Extension lines run from the box's bottom corners to the dimension line,
                // followed by the dimension line and its two ticks.
                sketchManager.CreateLine(minX, minY, 0, minX, bottomY, 0);
                sketchManager.CreateLine(maxX, minY, 0, maxX, bottomY, 0);
                sketchManager.CreateLine(minX, bottomY, 0, maxX, bottomY, 0);
                sketchManager.CreateLine(minX, bottomY - tickMeters, 0, minX, bottomY + tickMeters, 0);
                sketchManager.CreateLine(maxX, bottomY - tickMeters, 0, maxX, bottomY + tickMeters, 0);

                // The right-hand set starts at the box's right corners and mirrors the bottom set.
                sketchManager.CreateLine(maxX, minY, 0, rightX, minY, 0);
                sketchManager.CreateLine(maxX, maxY, 0, rightX, maxY, 0);
                sketchManager.CreateLine(rightX, minY, 0, rightX, maxY, 0);
                sketchManager.CreateLine(rightX - tickMeters, minY, 0, rightX + tickMeters, minY, 0);
                sketchManager.CreateLine(rightX - tickMeters, maxY, 0, rightX + tickMeters, maxY, 0);
            }
            catch (Exception exception)
            {
                Logger.WriteLine("Technical drawing flat pattern overall dimension graphics warning: " + exception.Message);
            }
        }

        /// <summary>
        /// Places three notes: the width centered on the bottom dimension line, the height beside
        /// the right one, and a combined size line at a fixed sheet spot. widthMm and heightMm
        /// supply only the text; the box coordinates only position it. slot is checked for null and
        /// not otherwise read.
        /// </summary>
        private static void AddFlatPatternOverallDimensionNotes(ModelDoc2 drawingModel, DrawingViewInfo slot, double minX, double minY, double maxX, double maxY, double widthMm, double heightMm)
        {
            if (drawingModel == null || slot == null)
            {
                return;
            }

            try
            {
                const double offsetMeters = 0.012;
                double bottomY = minY - offsetMeters;
                if (bottomY < 0.105)
                {
                    bottomY = maxY + offsetMeters;
                }

                double rightX = maxX + offsetMeters;
                if (rightX > 0.385)
                {
                    rightX = minX - offsetMeters;
                }

                // Text sits 4 mm above the bottom line and 4 mm right of the right line at 3 mm
                // font height; widthMm 250 prints as "250.00".
                InsertFlatPatternAutoNote(drawingModel, FormatMm(widthMm), (minX + maxX) / 2.0, bottomY + 0.004, 0.003);
                InsertFlatPatternAutoNote(drawingModel, FormatMm(heightMm), rightX + 0.004, (minY + maxY) / 2.0, 0.003);
                // The summary goes to fixed sheet point (0.024, 0.103) at 2.6 mm height, e.g.
                // "FLAT PATTERN SIZE: 250.00 x 120.50 mm".
                InsertFlatPatternAutoNote(drawingModel, "FLAT PATTERN SIZE: " + FormatMm(widthMm) + " x " + FormatMm(heightMm) + " mm", 0.024, 0.103, 0.0026);
            }
            catch (Exception exception)
            {
                Logger.WriteLine("Technical drawing flat pattern overall dimension note warning: " + exception.Message);
            }
        }

        /// <summary>
        /// Adds a Ø note per distinct circle diameter, an R note per distinct arc radius and up to
        /// six bend notes on long vertical inner lines. Entity coordinates and the min/max box are
        /// in DXF units; mapX and mapY turn a DXF coordinate into a sheet position, and each note
        /// is offset from that mapped point.
        /// </summary>
        private static void AddFlatPatternFeatureNotes(ModelDoc2 drawingModel, List<DxfEntity> entities, Func<double, double> mapX, Func<double, double> mapY, double minX, double minY, double maxX, double maxY)
        {
            if (drawingModel == null || entities == null || mapX == null || mapY == null)
            {
                return;
            }

            try
            {
                double width = Math.Abs(maxX - minX);
                double height = Math.Abs(maxY - minY);
                if (width <= 0.0 || height <= 0.0)
                {
                    return;
                }

                // Notes are deduplicated by their formatted text, so all holes of one diameter
                // share a single note at the first such circle, and sizes that round to the same
                // two decimals count as equal.
                HashSet<string> holeNotes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> radiusNotes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int bendNotes = 0;

                foreach (DxfEntity entity in entities)
                {
                    if (string.Equals(entity.Type, "CIRCLE", StringComparison.OrdinalIgnoreCase) && entity.Radius > 0.0)
                    {
                        // The diameter is twice the radius; radius 2.75 gives "Ø5.50".
                        string text = FormatMm(entity.Radius * 2.0);
                        if (holeNotes.Add(text))
                        {
                            InsertFlatPatternAutoNote(drawingModel, "Ø" + text, mapX(entity.Cx) + 0.010, mapY(entity.Cy) + 0.010, 0.0028);
                        }
                        continue;
                    }

                    if (string.Equals(entity.Type, "ARC", StringComparison.OrdinalIgnoreCase) && entity.Radius > 0.0)
                    {
                        string text = FormatMm(entity.Radius);
                        if (radiusNotes.Add(text))
                        {
                            InsertFlatPatternAutoNote(drawingModel, "R" + text, mapX(entity.Cx) + 0.010, mapY(entity.Cy) + 0.010, 0.0028);
                        }
                        continue;
                    }

                    if (string.Equals(entity.Type, "LINE", StringComparison.OrdinalIgnoreCase))
                    {
                        double dx = Math.Abs(entity.X2 - entity.X1);
                        double dy = Math.Abs(entity.Y2 - entity.Y1);
                        double midX = (entity.X1 + entity.X2) / 2.0;
                        // A bend candidate is nearly vertical and spans most of the height. With
                        // width 200 and height 100, dx may be up to max(0.2, 0.6) = 0.6 and dy
                        // must be at least 75; the midpoint must lie between minX + 16 and maxX -
                        // 16, which keeps the outer edges out. Horizontal lines never qualify.
                        bool verticalLine = dx <= Math.Max(0.2, width * 0.003) && dy >= height * 0.75;
                        bool innerLine = midX > minX + width * 0.08 && midX < maxX - width * 0.08;
                        if (verticalLine && innerLine && bendNotes < 6)
                        {
                            // The note text is the same for every qualifying line and is placed 4
                            // mm right of the mapped midpoint.
                            InsertFlatPatternAutoNote(drawingModel, "DOWN 90° R3", mapX(midX) + 0.004, mapY((entity.Y1 + entity.Y2) / 2.0), 0.0025);
                            bendNotes++;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.WriteLine("Technical drawing flat pattern feature note warning: " + exception.Message);
            }
        }

        /// <summary>
        /// Takes the size numbers from the DXF bounds but draws around the view's outline on the
        /// sheet, so the dimension graphics frame the whole view box while the text states the part
        /// size.
        /// </summary>
        private static void AddFlatPatternOverallDimensionsForNativeView(ModelDoc2 drawingModel, object view, string dxfPath)
        {
            if (drawingModel == null || view == null || string.IsNullOrWhiteSpace(dxfPath) || !File.Exists(dxfPath))
            {
                return;
            }

            try
            {
                double minX;
                double minY;
                double maxX;
                double maxY;
                if (!TryGetDxfEntityBounds(ReadDxfEntities(dxfPath), out minX, out minY, out maxX, out maxY))
                {
                    return;
                }

                // These are the raw DXF coordinate spans, used as millimetre values with no
                // conversion.
                double widthMm = Math.Abs(maxX - minX);
                double heightMm = Math.Abs(maxY - minY);
                if (widthMm <= 0.0 || heightMm <= 0.0)
                {
                    return;
                }

                dynamic dynamicView = view;
                // The outline is read through dynamic, and its first four values are taken as
                // xmin, ymin, xmax, ymax; a short array or an empty or inverted box ends the
                // method.
                double[] outline = ToDoubleArray(dynamicView.GetOutline());
                if (outline == null || outline.Length < 4)
                {
                    return;
                }

                double originX = outline[0];
                double originY = outline[1];
                double originMaxX = outline[2];
                double originMaxY = outline[3];
                if (originMaxX <= originX || originMaxY <= originY)
                {
                    return;
                }

                // The first InsertSketch2(true) opens a sketch for the lines; the call in finally
                // closes it even if drawing throws, so the notes that follow are inserted after
                // the sketch is closed.
                drawingModel.InsertSketch2(true);
                bool sketchInserted = true;
                try
                {
                    AddFlatPatternOverallDimensionGraphics(drawingModel.SketchManager, originX, originY, originMaxX, originMaxY);
                }
                finally
                {
                    if (sketchInserted)
                    {
                        drawingModel.InsertSketch2(true);
                    }
                }

                // This slot is built from the outline only to satisfy the notes method's null
                // check.
                DrawingViewInfo slot = new DrawingViewInfo
                {
                    CenterX = (originX + originMaxX) / 2.0,
                    CenterY = (originY + originMaxY) / 2.0,
                    BoxWidth = Math.Abs(originMaxX - originX),
                    BoxHeight = Math.Abs(originMaxY - originY)
                };
                AddFlatPatternOverallDimensionNotes(drawingModel, slot, originX, originY, originMaxX, originMaxY, widthMm, heightMm);
            }
            catch (Exception exception)
            {
                Logger.WriteLine("Technical drawing native flat pattern overall dimension warning: " + exception.Message);
            }
        }

        /// <summary>
        /// Creates a note, sets its font height and then moves it. Any failure, including a null
        /// note, skips only that note and writes no log.
        /// </summary>
        private static void InsertFlatPatternAutoNote(ModelDoc2 drawingModel, string text, double x, double y, double fontHeightMeters)
        {
            try
            {
                Note note = drawingModel.InsertNote(text) as Note;
                if (note == null)
                {
                    return;
                }

                Annotation annotation = note.GetAnnotation() as Annotation;
                if (annotation != null)
                {
                    TrySetAnnotationFontHeight(annotation, fontHeightMeters);
                    annotation.SetPosition2(x, y, 0.0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Two decimals with a point in every culture: 3.14159 gives "3.14" and 12 gives "12.00".
        /// The same text serves as the deduplication key for feature notes.
        /// </summary>
        private static string FormatMm(double value)
        {
            return value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies one entity's group values into entity until the next code 0 pair and returns that
        /// pair's index minus 2, so the caller's +2 step returns to it. At end of file it returns
        /// an index at or past lines.Length - 1, which ends the caller's loop. Codes 10/20 fill
        /// both the endpoint and center fields, so one reader serves lines, circles and arcs.
        /// Values that don't parse as numbers are skipped, unlisted codes are ignored, and a
        /// repeated code keeps its last value.
        /// </summary>
        private static int ReadDxfEntityValues(string[] lines, int startIndex, DxfEntity entity)
        {
            int i = startIndex;
            for (; i < lines.Length - 1; i += 2)
            {
                string code = lines[i].Trim();
                string value = lines[i + 1].Trim();
                if (code == "0")
                {
                    return i - 2;
                }

                double parsed;
                if (!TryParseDxfDouble(value, out parsed))
                {
                    continue;
                }

                if (code == "10")
                {
                    entity.X1 = parsed;
                    entity.Cx = parsed;
                }
                else if (code == "20")
                {
                    entity.Y1 = parsed;
                    entity.Cy = parsed;
                }
                else if (code == "11")
                {
                    entity.X2 = parsed;
                }
                else if (code == "21")
                {
                    entity.Y2 = parsed;
                }
                else if (code == "40")
                {
                    entity.Radius = parsed;
                }
                else if (code == "50")
                {
                    entity.StartAngleDeg = parsed;
                }
                else if (code == "51")
                {
                    entity.EndAngleDeg = parsed;
                }
            }

            return i;
        }

        /// <summary>
        /// Collects vertices by holding each 10 value until its 20 arrives, then turns each
        /// consecutive pair into a LINE. Bit 1 of flag 70 marks the outline closed, adding a
        /// last-to-first segment when there are more than two vertices; four vertices give four
        /// lines closed and three open. Segments are not passed through IsFiniteLine.
        /// </summary>
        private static int ReadLightweightPolyline(string[] lines, int startIndex, List<DxfEntity> entities)
        {
            List<Tuple<double, double>> vertices = new List<Tuple<double, double>>();
            bool closed = false;
            double? currentX = null;
            int i = startIndex;
            for (; i < lines.Length - 1; i += 2)
            {
                string code = lines[i].Trim();
                string value = lines[i + 1].Trim();
                if (code == "0")
                {
                    break;
                }

                int flags;
                if (code == "70" && int.TryParse(value, out flags))
                {
                    closed = (flags & 1) == 1;
                    continue;
                }

                double parsed;
                if (code == "10" && TryParseDxfDouble(value, out parsed))
                {
                    currentX = parsed;
                    continue;
                }

                if (code == "20" && currentX.HasValue && TryParseDxfDouble(value, out parsed))
                {
                    vertices.Add(Tuple.Create(currentX.Value, parsed));
                    // Clearing the held X means a 20 with no new 10 before it does not reuse the
                    // previous X.
                    currentX = null;
                }
            }

            for (int j = 1; j < vertices.Count; j++)
            {
                AddPolylineLine(entities, vertices[j - 1], vertices[j]);
            }

            if (closed && vertices.Count > 2)
            {
                AddPolylineLine(entities, vertices[vertices.Count - 1], vertices[0]);
            }

            // Same return convention as ReadDxfEntityValues: at end of file the caller's +2 step
            // still moves past the last pair and stops.
            return i - 2;
        }

        private static void AddPolylineLine(List<DxfEntity> entities, Tuple<double, double> a, Tuple<double, double> b)
        {
            DxfEntity entity = new DxfEntity();
            entity.Type = "LINE";
            entity.X1 = a.Item1;
            entity.Y1 = a.Item2;
            entity.X2 = b.Item1;
            entity.Y2 = b.Item2;
            entities.Add(entity);
        }

        /// <summary>
        /// True when either axis differs by more than 1e-6 units, so a line from (5, 5) to (5,
        /// 5.0000005) counts as zero length.
        /// </summary>
        private static bool IsFiniteLine(DxfEntity entity)
        {
            return Math.Abs(entity.X2 - entity.X1) > 1e-6 || Math.Abs(entity.Y2 - entity.Y1) > 1e-6;
        }

        /// <summary>
        /// Builds a box over line endpoints and the full circle extents of circles and arcs, so an
        /// arc's box covers its whole circle, not just its sweep. Returns false for a list with no
        /// such entity, leaving the outputs at the MaxValue/MinValue starting values, which callers
        /// must not use.
        /// </summary>
        private static bool TryGetDxfEntityBounds(List<DxfEntity> entities, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = double.MaxValue;
            minY = double.MaxValue;
            maxX = double.MinValue;
            maxY = double.MinValue;
            bool has = false;
            foreach (DxfEntity entity in entities)
            {
                if (string.Equals(entity.Type, "LINE", StringComparison.OrdinalIgnoreCase))
                {
                    IncludePoint(entity.X1, entity.Y1, ref minX, ref minY, ref maxX, ref maxY, ref has);
                    IncludePoint(entity.X2, entity.Y2, ref minX, ref minY, ref maxX, ref maxY, ref has);
                }
                else if (string.Equals(entity.Type, "CIRCLE", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(entity.Type, "ARC", StringComparison.OrdinalIgnoreCase))
                {
                    IncludePoint(entity.Cx - entity.Radius, entity.Cy - entity.Radius, ref minX, ref minY, ref maxX, ref maxY, ref has);
                    IncludePoint(entity.Cx + entity.Radius, entity.Cy + entity.Radius, ref minX, ref minY, ref maxX, ref maxY, ref has);
                }
            }
            return has;
        }

        /// <summary>
        /// Grows the box to include the point; has marks that at least one point was taken.
        /// </summary>
        private static void IncludePoint(double x, double y, ref double minX, ref double minY, ref double maxX, ref double maxY, ref bool has)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
            has = true;
        }

        /// <summary>
        /// Renders the DXF to a 2600 x 1600 PNG in a temp folder, places it on the slot's sheet as
        /// a sketch picture sized to the slot, and returns the picture, or null on any failure. The
        /// file name joins the DXF name with the sanitized sheet name, so the same DXF on two
        /// sheets gets two preview files.
        /// </summary>
        private static object InsertDxfFlatPatternPicture(DrawingDoc drawingDoc, ModelDoc2 drawingModel, string dxfPath, DrawingViewInfo slot)
        {
            if (drawingDoc == null || drawingModel == null || slot == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(dxfPath) || !File.Exists(dxfPath))
            {
                return null;
            }

            try
            {
                string previewFolder = Path.Combine(Path.GetTempPath(), "flat2dxf_drawing_previews");
                Directory.CreateDirectory(previewFolder);
                string previewPath = Path.Combine(previewFolder, Path.GetFileNameWithoutExtension(dxfPath) + "_" + SanitizeFileToken(slot.SheetName) + "_flat.png");
                if (!DxfPreviewRenderer.TryRender(dxfPath, previewPath, 2600, 1600))
                {
                    return null;
                }

                // Any active view is deactivated and the slot's sheet activated before the sketch
                // opens, and selection is cleared first.
                DeactivateDrawingView(drawingDoc);
                if (!string.IsNullOrWhiteSpace(slot.SheetName))
                {
                    ActivateSheet(drawingDoc, slot.SheetName, null);
                }
                drawingModel.ClearSelection2(true);

                object picture = null;
                bool sketchInserted = false;
                try
                {
                    // sketchInserted records whether sketch mode was entered, so the closing
                    // toggle runs only in that case.
                    drawingModel.InsertSketch2(true);
                    sketchInserted = true;
                }
                catch
                {
                }

                try
                {
                    picture = drawingModel.InsertSketchPicture(previewPath);
                }
                catch
                {
                    picture = null;
                }

                // When the document-level insert fails or returns null, the SketchManager's
                // InsertSketchPicture2 is tried.
                if (picture == null)
                {
                    try
                    {
                        SketchManager sketchManager = drawingModel.SketchManager as SketchManager;
                        if (sketchManager != null)
                        {
                            picture = sketchManager.InsertSketchPicture2(previewPath, true);
                        }
                    }
                    catch
                    {
                        picture = null;
                    }
                }

                // Without a picture the sketch is closed before returning null.
                if (picture == null)
                {
                    if (sketchInserted)
                    {
                        try
                        {
                            drawingModel.InsertSketch2(true);
                        }
                        catch
                        {
                        }
                    }

                    return null;
                }

                // 1.625 equals the 2600/1600 render size above and must change with it.
                SizePictureToSlot(picture, slot, 1625.0 / 1000.0);
                if (sketchInserted)
                {
                    try
                    {
                        drawingModel.InsertSketch2(true);
                    }
                    catch
                    {
                    }
                }
                // The rebuild runs after the sketch is closed.
                Rebuild(drawingModel);
                return picture;
            }
            catch (Exception exception)
            {
                Logger.WriteLine("Technical drawing DXF preview picture warning: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Fits a box of the image aspect inside the slot, shrinks it to 96% and centers it on the
        /// slot center. With a 0.2 x 0.1 slot and aspect 1.625, the ratio 2 exceeds 1.625, so the
        /// box becomes 0.1625 x 0.1, then 0.156 x 0.096, with origin at CenterX - 0.078, CenterY -
        /// 0.048.
        /// </summary>
        private static void SizePictureToSlot(object picture, DrawingViewInfo slot, double imageAspect)
        {
            if (picture == null || slot == null || imageAspect <= 0.0)
            {
                return;
            }

            try
            {
                double slotWidth = slot.BoxWidth;
                double slotHeight = slot.BoxHeight;
                if (slotWidth / slotHeight > imageAspect)
                {
                    slotWidth = slotHeight * imageAspect;
                }
                else
                {
                    slotHeight = slotWidth / imageAspect;
                }

                double width = slotWidth * 0.96;
                double height = slotHeight * 0.96;
                double originX = slot.CenterX - width / 2.0;
                double originY = slot.CenterY - height / 2.0;

                // The typed path sets size, then origin, each in its own guard, reads back the
                // actual values for the log, and returns without trying the late-bound path.
                ISketchPicture sketchPicture = picture as ISketchPicture;
                if (sketchPicture != null)
                {
                    bool sizeResult = false;
                    bool originResult = false;
                    try
                    {
                        sizeResult = sketchPicture.SetSize(width, height, true);
                    }
                    catch
                    {
                    }

                    try
                    {
                        originResult = sketchPicture.SetOrigin(originX, originY);
                    }
                    catch
                    {
                    }

                    double actualOriginX = 0.0;
                    double actualOriginY = 0.0;
                    double actualWidth = 0.0;
                    double actualHeight = 0.0;
                    try
                    {
                        sketchPicture.GetOrigin(ref actualOriginX, ref actualOriginY);
                    }
                    catch
                    {
                    }

                    try
                    {
                        sketchPicture.GetSize(ref actualWidth, ref actualHeight);
                    }
                    catch
                    {
                    }

                    Logger.WriteLine("Technical drawing DXF preview picture size/origin: requestedSize=" + width.ToString("0.###", CultureInfo.InvariantCulture) + "x" + height.ToString("0.###", CultureInfo.InvariantCulture) + " requestedOrigin=" + originX.ToString("0.###", CultureInfo.InvariantCulture) + "," + originY.ToString("0.###", CultureInfo.InvariantCulture) + " actualSize=" + actualWidth.ToString("0.###", CultureInfo.InvariantCulture) + "x" + actualHeight.ToString("0.###", CultureInfo.InvariantCulture) + " actualOrigin=" + actualOriginX.ToString("0.###", CultureInfo.InvariantCulture) + "," + actualOriginY.ToString("0.###", CultureInfo.InvariantCulture) + " ok=" + sizeResult.ToString() + "/" + originResult.ToString());
                    return;
                }

                // Late-bound fallback for objects that are not ISketchPicture: the same two calls,
                // with failures ignored and nothing logged.
                dynamic dynamicPicture = picture;
                TryInvoke(() => dynamicPicture.SetSize(width, height, true));
                TryInvoke(() => dynamicPicture.SetOrigin(originX, originY));
            }
            catch (Exception exception)
            {
                Logger.WriteLine("Technical drawing DXF preview picture sizing warning: " + exception.Message);
            }
        }

        /// <summary>
        /// Replaces each character invalid in a file name with '_'; null or blank input gives
        /// "sheet", and "A/B" becomes "A_B".
        /// </summary>
        private static string SanitizeFileToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "sheet";
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        }

        /// <summary>
        /// Runs the action and discards any exception it throws.
        /// </summary>
        private static void TryInvoke(Action action)
        {
            try
            {
                action();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks the view chain from GetFirstView through GetNextView and returns the first view
        /// whose GetSketch is the same object reference. An error on one view skips only that view;
        /// null is returned when nothing matches.
        /// </summary>
        private static object FindViewForSketch(DrawingDoc drawingDoc, Sketch sketch)
        {
            if (drawingDoc == null || sketch == null)
            {
                return null;
            }

            try
            {
                View view = drawingDoc.GetFirstView() as View;
                while (view != null)
                {
                    try
                    {
                        if (ReferenceEquals(sketch, view.GetSketch()))
                        {
                            return view;
                        }
                    }
                    catch
                    {
                    }
                    view = view.GetNextView() as View;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the last view reached in the chain, or null when there is none or the first call
        /// fails, including for a null drawingDoc, whose exception is caught.
        /// </summary>
        private static object FindLastDrawingView(DrawingDoc drawingDoc)
        {
            object lastView = null;
            try
            {
                View view = drawingDoc.GetFirstView() as View;
                while (view != null)
                {
                    lastView = view;
                    view = view.GetNextView() as View;
                }
            }
            catch
            {
            }
            return lastView;
        }

        /// <summary>
        /// Chooses a scale that fits the DXF extents into 88% of the target area: the smaller of
        /// the two ratios is snapped down to 1, 0.5, 0.333333, 0.25, 0.2 or 0.1, and below 0.1 the
        /// raw ratio is used, but no less than 0.02. The result never exceeds 1, and unreadable
        /// bounds give 1.0. A 400 x 200 DXF into 0.2 x 0.15 m gives 176/400 = 0.44 and 132/200 =
        /// 0.66, so 0.44 snaps to 0.333333.
        /// </summary>
        private static double EstimateDxfImportScale(string dxfPath, double targetWidthMeters, double targetHeightMeters)
        {
            double width;
            double height;
            if (!TryGetDxfBoundsMm(dxfPath, out width, out height))
            {
                return 1.0;
            }

            if (width <= 0.0 || height <= 0.0)
            {
                return 1.0;
            }

            double targetWidthMm = targetWidthMeters * 1000.0 * 0.88;
            double targetHeightMm = targetHeightMeters * 1000.0 * 0.88;
            double scaleForWidth = targetWidthMm / width;
            double scaleForHeight = targetHeightMm / height;
            double scale = Math.Min(scaleForWidth, scaleForHeight);
            if (scale >= 1.0)
            {
                return 1.0;
            }

            if (scale >= 0.5)
            {
                return 0.5;
            }

            if (scale >= 0.333333)
            {
                return 0.333333;
            }

            if (scale >= 0.25)
            {
                return 0.25;
            }

            if (scale >= 0.2)
            {
                return 0.2;
            }

            if (scale >= 0.1)
            {
                return 0.1;
            }

            return Math.Max(0.02, scale);
        }

        /// <summary>
        /// Reads X from codes 10/11, Y from 20/21, and extends the box by each positive 40 value
        /// around its entity's preceding center. Both spans must be positive for true; a missing
        /// file or any other exception gives false.
        /// </summary>
        private static bool TryGetDxfBoundsMm(string dxfPath, out double widthMm, out double heightMm)
        {
            widthMm = 0.0;
            heightMm = 0.0;
            try
            {
                string[] lines = File.ReadAllLines(dxfPath, Encoding.Default);
                bool found = false;
                double minX = double.MaxValue;
                double minY = double.MaxValue;
                double maxX = double.MinValue;
                double maxY = double.MinValue;

                // This steps by single lines, not pairs, so a value line that happens to read "10"
                // or "20" can also be taken as a code. This gives a quick estimate that does not
                // depend on entity type. Only the ENTITIES section is read, so the header's limits,
                // insertion base and extents points are not taken for geometry.
                bool inEntities = false;
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    string code = lines[i].Trim();
                    string value = lines[i + 1].Trim();
                    // A section marker switches the flag: ENTITIES turns scanning on, ENDSEC turns
                    // it off.
                    if ((code == "2" || code == "0") && (value == "ENTITIES" || value == "ENDSEC"))
                    {
                        inEntities = value == "ENTITIES";
                    }
                    if (!inEntities)
                    {
                        continue;
                    }
                    if (code == "10" || code == "11")
                    {
                        double x;
                        if (TryParseDxfDouble(value, out x))
                        {
                            minX = Math.Min(minX, x);
                            maxX = Math.Max(maxX, x);
                            found = true;
                        }
                    }
                    else if (code == "20" || code == "21")
                    {
                        double y;
                        if (TryParseDxfDouble(value, out y))
                        {
                            minY = Math.Min(minY, y);
                            maxY = Math.Max(maxY, y);
                            found = true;
                        }
                    }
                    else if (code == "40")
                    {
                        double radius;
                        if (TryParseDxfDouble(value, out radius) && radius > 0.0)
                        {
                            // The center is looked up backwards within the same entity; a missing
                            // 10 or 20 leaves that radius unused.
                            double x = FindPreviousDxfValue(lines, i, "10");
                            double y = FindPreviousDxfValue(lines, i, "20");
                            if (!double.IsNaN(x) && !double.IsNaN(y))
                            {
                                minX = Math.Min(minX, x - radius);
                                maxX = Math.Max(maxX, x + radius);
                                minY = Math.Min(minY, y - radius);
                                maxY = Math.Max(maxY, y + radius);
                                found = true;
                            }
                        }
                    }
                }

                if (!found)
                {
                    return false;
                }

                widthMm = Math.Abs(maxX - minX);
                heightMm = Math.Abs(maxY - minY);
                return widthMm > 0.0 && heightMm > 0.0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches back at most 39 lines, stopping at a line that reads "0", and returns the
        /// number after the nearest earlier groupCode line, or NaN if none is found.
        /// </summary>
        private static double FindPreviousDxfValue(string[] lines, int index, string groupCode)
        {
            for (int i = index - 1; i >= 0 && i > index - 40; i--)
            {
                if (lines[i].Trim() == "0")
                {
                    break;
                }
                double value;
                if (lines[i].Trim() == groupCode && i + 1 < lines.Length && TryParseDxfDouble(lines[i + 1].Trim(), out value))
                {
                    return value;
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// Uses invariant culture with float styles, so "1.5E+02" gives 150 while "1,5" fails.
        /// </summary>
        private static bool TryParseDxfDouble(string value, out double result)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Case-insensitive substring test: "Default-sm-flat-pattern" matches through FLAT-PATTERN
        /// and "FlatPattern1" through FLATPATTERN, but "Flat Pattern" with a space does not.
        /// </summary>
        private static bool LooksLikeFlatPatternConfiguration(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            return candidate.IndexOf("SM-FLAT-PATTERN", StringComparison.OrdinalIgnoreCase) >= 0
                || candidate.IndexOf("FLAT-PATTERN", StringComparison.OrdinalIgnoreCase) >= 0
                || candidate.IndexOf("FLATPATTERN", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
