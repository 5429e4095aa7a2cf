/*
 * Places a flat-pattern view on a drawing sheet by several fallback routes: dropping an item from
 * the SolidWorks View Palette, creating a standard model view under a configuration that looks
 * like a flat pattern, or inserting a DXF file either as an imported feature or by redrawing its
 * LINE, CIRCLE and ARC entities as sketch geometry. The view-creating methods return a view
 * object, or null so the caller can try another route, and most exceptions are caught and logged
 * rather than thrown. Every route places its result at the center of the given slot. The
 * configuration route changes the source model's active configuration and puts it back in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SolidWorks.Interop.sldworks;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        /// <summary>
        /// Runs up to four rounds of clear selection, rebuild, deactivate view, regenerate the
        /// palette and try the preferred names in order, then makes one final pass over a legacy
        /// name list; the first dropped view with a usable outline is returned.
        /// </summary>
        private static object CreateFlatPatternViewFromPalette(SolidWorks.Interop.sldworks.DrawingDoc drawingDoc, SolidWorks.Interop.sldworks.ModelDoc2 drawingModel, string modelPath, SheetMetalDxfExporter.Models.DrawingViewInfo slot)
        {
            // A null drawingModel is allowed and only skips the clear-and-rebuild step.
            if (drawingDoc == null || string.IsNullOrWhiteSpace(modelPath) || slot == null) return null;

            try
            {
                dynamic dynDrawingDoc = drawingDoc;

                // The palette is regenerated in every round, so a palette that fills in late can
                // still be used in a later round; four rounds add at most one second of sleeping.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    if (drawingModel != null)
                    {
                        drawingModel.ClearSelection2(true);
                        Rebuild(drawingModel);
                    }

                    DeactivateDrawingView(drawingDoc);

                    // The same loop repeats this call each round; if it throws, the outer catch
                    // ends the whole method with null, legacy names included.
                    dynDrawingDoc.GenerateViewPaletteViews(modelPath);
                    foreach (string paletteName in GetPreferredFlatPatternPaletteNames())
                    {
                        object droppedView = TryDropFlatPatternPaletteView(drawingDoc, paletteName, slot);
                        if (droppedView != null) return droppedView;
                    }

                    // This pause is reached only when no preferred name gave a usable view in this
                    // round.
                    Thread.Sleep(250);
                }

                // The legacy names are tried once, without regenerating the palette again, and
                // several of them repeat entries from the preferred list.
                string[] legacyPaletteNames = new string[]
                {
                    "Flat Pattern",
                    "Flat-Pattern",
                    "Açınım",
                    "Acinim",
                    "Düzleştir",
                    "Duzlestir"
                };

                foreach (string paletteName in legacyPaletteNames)
                {
                    // Each name has its own catch, so a failing name does not stop the ones after
                    // it.
                    try
                    {
                        dynamic dynView = dynDrawingDoc.DropDrawingViewFromPalette2(paletteName, slot.CenterX, slot.CenterY, 0.0);
                        if (dynView != null && HasUsableViewOutline(dynView))
                        {
                            Logger.WriteLine("Technical drawing: flat pattern view created from SolidWorks View Palette item '" + paletteName + "'.");
                            return dynView;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Flat pattern palette fallback failed: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Order sets priority, because the caller returns on the first name that yields a usable
        /// view; a new array is built on every call.
        /// </summary>
        private static IEnumerable<string> GetPreferredFlatPatternPaletteNames()
        {
            return new string[]
            {
                "Flat Pattern",
                "Flat pattern",
                "Flat-Pattern",
                "(A) Flat pattern",
                "(A) Flat Pattern",
                "(A) Flat-Pattern",
                "(A) Acinim",
                "A Flat Pattern",
                "A Flat pattern",
                "Acinim",
                "Duzlestir"
            };
        }

        /// <summary>
        /// Drops one named palette item at the slot center; any exception, a null view or a view
        /// without a usable outline gives null.
        /// </summary>
        private static object TryDropFlatPatternPaletteView(object drawingDoc, string paletteName, SheetMetalDxfExporter.Models.DrawingViewInfo slot)
        {
            try
            {
                dynamic dynDrawingDoc = drawingDoc;
                dynamic dynView = dynDrawingDoc.DropDrawingViewFromPalette2(paletteName, slot.CenterX, slot.CenterY, 0.0);
                if (dynView != null && HasUsableViewOutline(dynView))
                {
                    Logger.WriteLine("Technical drawing: flat pattern view created from SolidWorks View Palette item '" + paletteName + "'.");
                    return dynView;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// For each candidate that passes LooksLikeFlatPatternConfiguration, shows that
        /// configuration on the source model, rebuilds, and tries up to six named model views at
        /// the slot center; views that fail the outline check are deleted.
        /// </summary>
        private static object CreateFlatPatternViewFromConfigurationFallback(SolidWorks.Interop.sldworks.DrawingDoc drawingDoc, SolidWorks.Interop.sldworks.ModelDoc2 sourceModel, string modelPath, IEnumerable<string> candidates, SheetMetalDxfExporter.Models.DrawingViewInfo slot)
        {
            // Read before any switch so the finally block can restore it, including after a
            // successful return.
            string originalConfigurationName = GetActiveConfigurationName(sourceModel);

            try
            {
            // A null candidate list is treated as empty, and the method then returns null.
            foreach (string candidate in candidates ?? new string[0])
            {
                if (!LooksLikeFlatPatternConfiguration(candidate)) continue;

                try
                {
                    if (sourceModel != null)
                    {
                        // Failures here are ignored, so view creation is still attempted even if
                        // the configuration did not change.
                        try { sourceModel.ShowConfiguration2(candidate); } catch { }
                        try { sourceModel.ForceRebuild3(false); } catch { }
                    }

                    // Starred names are tried before plain ones, so one candidate can create and
                    // delete up to six views.
                    string[] fallbackNames = new string[] { "*Top", "*Front", "*Bottom", "Top", "Front", "Bottom" };
                    foreach (string fallbackName in fallbackNames)
                    {
                        object fbView = null;
                        try
                        {
                            // An exception for one view name is logged and the loop moves on to
                            // the next name.
                            fbView = drawingDoc.CreateDrawViewFromModelView3(modelPath, fallbackName, slot.CenterX, slot.CenterY, 0.0);
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLine("Flat pattern configuration fallback failed (" + DisplayCandidate(candidate) + ", " + fallbackName + "): " + ex.Message);
                        }

                        if (fbView != null)
                        {
                            // The candidate configuration is applied to the new view before the
                            // outline check. A view without a usable outline is deleted, and the
                            // loop moves on.
                            TrySetViewConfiguration(fbView, candidate);
                            if (HasUsableViewOutline(fbView))
                            {
                                Logger.WriteLine("Technical drawing: flat pattern view created from configuration fallback '" + candidate + "'.");
                                return fbView;
                            }
                            // The same drawing object is cast to ModelDoc2 for the delete call;
                            // the cast yields null if it does not expose that interface.
                            DeleteDrawingViewObject(drawingDoc as ModelDoc2, fbView);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one candidate is logged, and the next candidate is still
                    // tried.
                    Logger.WriteLine("Flat pattern configuration fallback warning (" + DisplayCandidate(candidate) + "): " + ex.Message);
                }
            }
            }
            finally
            {
                // Runs after a returned view too, so the model goes back to its original
                // configuration while the returned view keeps the one set on it.
                if (sourceModel != null && !string.IsNullOrWhiteSpace(originalConfigurationName))
                {
                    try { sourceModel.ShowConfiguration2(originalConfigurationName); } catch { }
                    try { sourceModel.ForceRebuild3(false); } catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// Imports the DXF through SolidWorks import data with a sheet scale fitted to the slot,
        /// then moves the resulting view to the slot center. If the import feature comes back null,
        /// the sketch-redraw route is used instead.
        /// </summary>
        private static object InsertDxfFlatPatternView(SolidWorks.Interop.sldworks.ISldWorks swApp, SolidWorks.Interop.sldworks.DrawingDoc drawingDoc, SolidWorks.Interop.sldworks.ModelDoc2 drawingModel, string dxfPath, SheetMetalDxfExporter.Models.DrawingViewInfo slot, SheetMetalDxfExporter.Models.DrawingResult result)
        {
            if (swApp == null || drawingDoc == null || drawingModel == null || slot == null) return null;
            // A path that is set but points to a missing file gives null before any SolidWorks
            // call.
            if (string.IsNullOrWhiteSpace(dxfPath) || !File.Exists(dxfPath)) return null;

            try
            {
                object importData = swApp.GetImportFileData(dxfPath);
                if (importData == null) return null;

                dynamic dynData = importData;

                // Each setter is wrapped on its own, so one that throws does not stop the rest
                // from being applied.
                TryInvoke(delegate { dynData.set_LengthUnit("", 0); }); 
                TryInvoke(delegate { dynData.SetPosition("", 1, 0.0, 0.0); });
                TryInvoke(delegate { dynData.SetPaperSize("", 0, 0.0, 0.0); });
                
                TryInvoke(delegate { dynData.set_ImportMethod("", 3); });

                // Only a positive scale is applied. The denominator is the reciprocal: an estimate
                // of 0.25 gives 1.0 / 0.25 = 4, so the sheet scale is set to 1:4.
                double scale = EstimateDxfImportScale(dxfPath, slot.BoxWidth, slot.BoxHeight);
                if (scale > 0)
                {
                    double sheetScaleDenominator = 1.0 / scale; 
                    TryInvoke(delegate { dynData.SetSheetScale("", 1.0, sheetScaleDenominator); });
                }

                Feature importFeature = drawingModel.FeatureManager.InsertDwgOrDxfFile2(dxfPath, importData);
                if (importFeature == null)
                {
                    // If the sketch redraw also fails, null is returned and the log notes the
                    // fallback to a native view.
                    object sketchView = InsertDxfAsSketchFlatPattern(drawingDoc, drawingModel, dxfPath, slot);
                    if (sketchView != null) return sketchView;

                    Logger.WriteLine("Technical drawing: SolidWorks raw DXF vector insert returned null; falling back to native flat-pattern view.");
                    return null;
                }

                Sketch insertedSketch = null;
                // If the specific feature cannot be read, the sketch stays null and the lookup
                // falls back to the last drawing view.
                try { insertedSketch = importFeature.GetSpecificFeature2() as Sketch; } catch { }

                object view = FindViewForSketch(drawingDoc, insertedSketch) ?? FindLastDrawingView(drawingDoc);
                if (view != null)
                {
                    try
                    {
                        dynamic dynView = view;
                        // A failed move is ignored; the view is still returned at whatever
                        // position it got.
                        dynView.Position = new double[] { slot.CenterX, slot.CenterY };
                    }
                    catch { }
                    Logger.WriteLine("Technical drawing: inserted production DXF into flat pattern sheet: " + dxfPath);
                    return view;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing DXF flat pattern insert warning: " + ex.Message);
                // The warning is recorded only when a result object was passed.
                if (result != null) result.AddWarning("SolidWorks raw DXF flat pattern insert failed; using native flat-pattern view instead: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the configured path only when it is set and the file exists; otherwise it
        /// returns an empty string, never null.
        /// </summary>
        private static string GetSolidWorksFlatPatternDxfPath(SheetMetalDxfExporter.Models.DrawingExportOptions options)
        {
            if (options == null) return string.Empty;

            string path = options.SolidWorksFlatPatternDxfPath;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return path;

            return string.Empty;
        }

        /// <summary>
        /// Redraws the DXF entities as sketch lines, circles and arcs on the slot's sheet, fitted
        /// and centered in the slot, adds overall dimension graphics and notes, and returns a
        /// DxfSketchFlatPatternView carrying scale and size rather than a drawing view.
        /// </summary>
        private static object InsertDxfAsSketchFlatPattern(SolidWorks.Interop.sldworks.DrawingDoc drawingDoc, SolidWorks.Interop.sldworks.ModelDoc2 drawingModel, string dxfPath, SheetMetalDxfExporter.Models.DrawingViewInfo slot)
        {
            try
            {
                if (drawingDoc == null || drawingModel == null || slot == null) return null;

                List<DxfEntity> entities = ReadDxfEntities(dxfPath);
                if (entities.Count == 0) return null;

                double minX;
                double minY;
                double maxX;
                double maxY;
                if (!TryGetDxfEntityBounds(entities, out minX, out minY, out maxX, out maxY)) return null;

                double sourceWidth = maxX - minX;
                double sourceHeight = maxY - minY;
                // A degenerate extent, such as a single vertical line, would make the fit ratio
                // divide by zero, so it ends here.
                if (sourceWidth <= 0 || sourceHeight <= 0) return null;

                // Fits the part to 92% of the slot while keeping its aspect ratio. For a 0.2 by
                // 0.1 slot and a 500 by 200 source: 0.184 / 500 = 0.000368 and 0.092 / 200 =
                // 0.00046, so the smaller value, 0.000368, is used.
                double scaleMetersPerMm = Math.Min(slot.BoxWidth * 0.92 / sourceWidth, slot.BoxHeight * 0.92 / sourceHeight);
                double scaleMm = scaleMetersPerMm * 1000.0;
                double sourceCenterX = (minX + maxX) / 2.0;
                double sourceCenterY = (minY + maxY) / 2.0;

                // Maps the source center onto the slot center; with the example above, x = minX
                // lands at CenterX - 250 * 0.000368 = CenterX - 0.092.
                System.Func<double, double> mapX = delegate(double x)
                {
                    return slot.CenterX + ((x - sourceCenterX) * scaleMetersPerMm);
                };

                System.Func<double, double> mapY = delegate(double y)
                {
                    return slot.CenterY + ((y - sourceCenterY) * scaleMetersPerMm);
                };

                // The sheet named by the slot is activated with no view active before the sketch
                // is opened.
                DeactivateDrawingView(drawingDoc);
                ActivateSheet(drawingDoc, slot.SheetName, null);
                drawingModel.ClearSelection2(true);

                bool sketchStarted = false;
                try
                {
                    // sketchStarted records whether this call opened the sketch, so the same
                    // toggle is called again later to close it only in that case.
                    drawingModel.InsertSketch2(true);
                    sketchStarted = true;
                }
                catch
                {
                }

                SketchManager sketchManager = drawingModel.SketchManager;
                if (sketchManager == null) return null;

                int createdCount = 0;
                foreach (DxfEntity entity in entities)
                {
                    try
                    {
                        // Types other than LINE, CIRCLE and ARC are skipped; each entity has its
                        // own catch, so one that fails is skipped and not counted.
                        if (string.Equals(entity.Type, "LINE", StringComparison.OrdinalIgnoreCase))
                        {
                            SketchSegment line = sketchManager.CreateLine(mapX(entity.X1), mapY(entity.Y1), 0.0, mapX(entity.X2), mapY(entity.Y2), 0.0);
                            if (line != null) createdCount++;
                        }
                        else if (string.Equals(entity.Type, "CIRCLE", StringComparison.OrdinalIgnoreCase))
                        {
                            SketchSegment circle = sketchManager.CreateCircleByRadius(mapX(entity.Cx), mapY(entity.Cy), 0.0, entity.Radius * scaleMetersPerMm);
                            if (circle != null) createdCount++;
                        }
                        else if (string.Equals(entity.Type, "ARC", StringComparison.OrdinalIgnoreCase))
                        {
                            // Arc endpoints are worked out in source units from the DXF degree
                            // angles and then mapped: center (0,0), radius 10 and start 90° give a
                            // start point of (0,10).
                            double startRad = entity.StartAngleDeg * Math.PI / 180.0;
                            double endRad = entity.EndAngleDeg * Math.PI / 180.0;
                            double startX = entity.Cx + (Math.Cos(startRad) * entity.Radius);
                            double startY = entity.Cy + (Math.Sin(startRad) * entity.Radius);
                            double endX = entity.Cx + (Math.Cos(endRad) * entity.Radius);
                            double endY = entity.Cy + (Math.Sin(endRad) * entity.Radius);
                            SketchSegment arc = sketchManager.CreateArc(mapX(entity.Cx), mapY(entity.Cy), 0.0, mapX(startX), mapY(startY), 0.0, mapX(endX), mapY(endY), 0.0, 1);
                            if (arc != null) createdCount++;
                        }
                    }
                    catch
                    {
                    }
                }

                // The outline corners come from the mapped source bounds, not from the geometry
                // actually drawn.
                double outlineLeft = mapX(minX);
                double outlineBottom = mapY(minY);
                double outlineRight = mapX(maxX);
                double outlineTop = mapY(maxY);

                // Drawn while the sketch is still open, before the closing toggle below.
                AddFlatPatternOverallDimensionGraphics(sketchManager, outlineLeft, outlineBottom, outlineRight, outlineTop);

                if (sketchStarted)
                {
                    try { drawingModel.InsertSketch2(true); } catch { }
                }

                // Zero drawn entities counts as failure, even though the sketch has already been
                // closed.
                if (createdCount == 0) return null;

                Rebuild(drawingModel);

                // The notes get both the mapped sheet corners and the original source width and
                // height.
                AddFlatPatternOverallDimensionNotes(drawingModel, slot, outlineLeft, outlineBottom, outlineRight, outlineTop, sourceWidth, sourceHeight);
                AddFlatPatternFeatureNotes(drawingModel, entities, mapX, mapY, minX, minY, maxX, maxY);

                Logger.WriteLine("Technical drawing: inserted SolidWorks raw flat DXF as sketch geometry. entities=" + createdCount + ", source=" + dxfPath);

                // The scale is rounded to a lower detailed scale from scaleMm, 0.368 in the
                // example, and the size is the unscaled source extent.
                return new DxfSketchFlatPatternView()
                {
                    Scale = GetNearestLowerDetailedScale(scaleMm),
                    WidthMm = sourceWidth,
                    HeightMm = sourceHeight
                };
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing DXF sketch flat pattern warning: " + ex.Message);
                return null;
            }
        }
    }
}
