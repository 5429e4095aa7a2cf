/*
 * Sets up the sheets and drawing views for the technical drawing. It forces a sheet to a
 * user-defined size, checks and renames sheets, builds layout slots, and places standard model
 * views and flat pattern views into them. AddStandardViews gets slots from the layout, creates one
 * view per non-flat slot, then applies configuration, scale, rebuild and fit in that order.
 * CreateFlatPatternView either tries named model views and the View Palette, or tries
 * configuration candidates through two API variants, keeping a view only when its aspect matches
 * the raw flat DXF. Most failures are caught and become log lines or result warnings, so callers
 * receive null, false or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        /// <summary>
        /// Activates the named sheet and reads its current size. It calls SetSize with the
        /// user-defined paper size only when either dimension differs from the expected one by
        /// 0.001 or more. Anything thrown outside the inner guarded calls becomes a warning on
        /// result, and result may be null.
        /// </summary>
        private static void ForceActiveSheetSize(DrawingDoc drawingDoc, string sheetName, double expectedWidth, double expectedHeight, DrawingResult result)
        {
            try
            {
                // If the sheet cannot be activated, the method returns without resizing, so a
                // different sheet is never resized by mistake.
                if (!ActivateSheet(drawingDoc, sheetName, result)) return;
                Sheet sheet = drawingDoc.GetCurrentSheet() as Sheet;
                if (sheet == null) return;

                double width = 0, height = 0;
                // GetSize is tried late-bound first and through the ISheet interface second. If
                // both fail, width and height stay 0, which counts as a mismatch for any nonzero
                // expected size and leads to a resize attempt.
                try { ((dynamic)sheet).GetSize(ref width, ref height); }
                catch { try { ((ISheet)sheet).GetSize(ref width, ref height); } catch { } }

                // For example, a sheet read as 0.4205 wide against an expected 0.42 differs by
                // 0.0005 and is left unchanged.
                if (Math.Abs(width - expectedWidth) < 0.001 && Math.Abs(height - expectedHeight) < 0.001) return;

                bool ok = false;
                // ok stays false if SetSize throws. The size is not read back afterwards, so the
                // log line reports only what SetSize returned.
                try { ok = ((dynamic)sheet).SetSize((int)swDwgPaperSizes_e.swDwgPapersUserDefined, expectedWidth, expectedHeight); }
                catch (Exception exDyn) { Logger.WriteLine("Technical drawing sheet SetSize warning for " + sheetName + ": " + exDyn.Message); }
                // The invariant culture keeps a dot as the decimal separator in the log, whatever
                // the machine's locale.
                Logger.WriteLine("Technical drawing sheet size forced: sheet='" + sheetName + "', before=" + width.ToString("0.###", CultureInfo.InvariantCulture) + "x" + height.ToString("0.###", CultureInfo.InvariantCulture) + ", expected=" + expectedWidth.ToString("0.###", CultureInfo.InvariantCulture) + "x" + expectedHeight.ToString("0.###", CultureInfo.InvariantCulture) + ", changed=" + ok + ".");
            }
            catch (Exception ex) { result?.AddWarning("Sheet size verification failed for " + sheetName + ": " + ex.Message); }
        }

        /// <summary>
        /// Compares names case-insensitively, so "Sheet3" matches "sheet3". A null name array or
        /// any failure while reading the names yields false.
        /// </summary>
        private static bool SheetExists(DrawingDoc drawingDoc, string sheetName)
        {
            try
            {
                Array sheetNames = drawingDoc.GetSheetNames() as Array;
                if (sheetNames == null) return false;
                foreach (object item in sheetNames)
                {
                    string name = Convert.ToString(item, CultureInfo.InvariantCulture);
                    if (string.Equals(name, sheetName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the name the current sheet actually has after the rename attempt. It returns the
        /// requested name when that read-back is blank, and an empty string when there is no
        /// current sheet or an outer failure occurs. Callers should use the returned name rather
        /// than assume the rename took effect.
        /// </summary>
        private static string RenameCurrentSheet(DrawingDoc drawingDoc, string sheetName)
        {
            try
            {
                Sheet sheet = drawingDoc.GetCurrentSheet() as Sheet;
                if (sheet == null) return string.Empty;

                string currentName = string.Empty;
                try { currentName = sheet.GetName(); } catch { }

                // Unlike SheetExists, this check is ordinal and case-sensitive, so a sheet named
                // "sheet1" is still renamed to "Sheet1".
                if (string.Equals(currentName, sheetName, StringComparison.Ordinal)) return sheetName;

                try
                {
                    sheet.SetName(sheetName);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Technical drawing sheet rename SetName warning: " + ex.Message);
                }

                string actualName = string.Empty;
                // The name is read back after SetName so a rename that silently did nothing is
                // detected and logged instead of being assumed.
                try { actualName = sheet.GetName(); } catch { }

                if (!string.Equals(actualName, sheetName, StringComparison.Ordinal))
                {
                    Logger.WriteLine("Technical drawing sheet rename did not take effect; current sheet name is '" + actualName + "'.");
                }
                // A blank read-back is treated as success and returns the requested name, so a
                // failed GetName does not become an empty result.
                return string.IsNullOrWhiteSpace(actualName) ? sheetName : actualName;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing sheet rename warning: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a layout slot from a centre point and a box size. A null options object or a
        /// scale that is not greater than zero falls back to 1.0, so Scale is always positive.
        /// </summary>
        private static DrawingViewInfo CreateSlot(string sheetName, string name, string swName, double x, double y, double boxWidth, double boxHeight, DrawingExportOptions options)
        {
            double scale = options != null && options.Scale > 0 ? options.Scale : 1.0;
            return new DrawingViewInfo
            {
                SheetName = sheetName,
                Name = name,
                SolidWorksViewName = swName,
                CenterX = x,
                CenterY = y,
                BoxWidth = boxWidth,
                BoxHeight = boxHeight,
                Scale = scale
            };
        }

        /// <summary>
        /// Only slots that received a created view are added, so a slot whose view creation failed
        /// leaves no placeholder in the list.
        /// </summary>
        private static void AddIfViewExists(List<DrawingViewInfo> views, DrawingViewInfo slot)
        {
            if (slot != null && slot.View != null) views.Add(slot);
        }

        /// <summary>
        /// For each slot, the view is created at the slot centre, given the configuration and
        /// scale, the drawing is rebuilt, and only then is it fitted to the slot, so fitting
        /// measures the rebuilt geometry. Slots whose view could not be created are dropped from
        /// the result.
        /// </summary>
        private List<DrawingViewInfo> AddStandardViews(DrawingDoc drawingDoc, ModelDoc2 drawingModel, string modelPath, string configuration, DrawingExportOptions options, DrawingResult result)
        {
            double sheetWidth, sheetHeight;
            GetSheetSize(drawingDoc, out sheetWidth, out sheetHeight);
            var viewSlots = _layout.CreateFirstSheetLayout(sheetWidth, sheetHeight, options);
            var views = new List<DrawingViewInfo>();
            foreach (DrawingViewInfo slot in viewSlots)
            {
                // Flat pattern slots are skipped here and get no view from this method.
                if (slot.IsFlatPattern) continue;

                object view = CreateStandardView(drawingDoc, modelPath, slot, result);
                if (view == null) continue;
                slot.View = view;
                TrySetViewConfiguration(view, configuration);
                _layout.SetScale(view, slot.Scale);
                Rebuild(drawingModel);
                _layout.FitViewToSlot(view, slot);
                views.Add(slot);
            }

            // Fallback: if none of the standard views could be created, try a third-angle fallback view.
            if (views.Count == 0)
            {
                // The fallback receives the empty list, so whatever it adds becomes the method's
                // result.
                TryCreateThirdAngleFallback(drawingDoc, modelPath, views, result);
            }

            return views;
        }

        /// <summary>
        /// Tries the slot's SolidWorks view name first, then the same name with one leading
        /// asterisk removed. For example, "*Front" is retried as "Front", while a name without an
        /// asterisk is simply tried twice. Each failed attempt adds a warning, so one slot can
        /// produce two warnings.
        /// </summary>
        private static object CreateStandardView(DrawingDoc drawingDoc, string modelPath, DrawingViewInfo slot, DrawingResult result)
        {
            object drawingView = null;
            string viewName = slot.SolidWorksViewName;
            try
            {
                drawingView = drawingDoc.CreateDrawViewFromModelView3(modelPath, viewName, slot.CenterX, slot.CenterY, 0.0);
            }
            catch (Exception ex)
            {
                result?.AddWarning("View creation failed for " + slot.Name + ": " + ex.Message);
            }

            if (drawingView != null) return drawingView;

            try
            {
                // Only a single leading asterisk is stripped, so "**Top" becomes "*Top".
                string alternateName = viewName.StartsWith("*", StringComparison.Ordinal) ? viewName.Substring(1) : viewName;
                drawingView = drawingDoc.CreateDrawViewFromModelView3(modelPath, alternateName, slot.CenterX, slot.CenterY, 0.0);
            }
            catch (Exception ex)
            {
                result?.AddWarning("View alternate creation failed for " + slot.Name + ": " + ex.Message);
            }

            return drawingView;
        }

        /// <summary>
        /// Tries the candidate names for a view type in order and returns the first view created.
        /// Exceptions for individual candidates are swallowed, and a single warning is added only
        /// when every candidate fails.
        /// </summary>
        private static object CreateModelViewWithFallback(DrawingDoc drawingDoc, string modelPath, string viewType, double x, double y, DrawingResult result)
        {
            IEnumerable<string> candidates = GetViewNameCandidates(viewType);

            foreach (string candidate in candidates)
            {
                try
                {
                    object view = drawingDoc.CreateDrawViewFromModelView3(modelPath, candidate, x, y, 0.0);
                    if (view != null) return view;
                }
                catch { }
            }

            result?.AddWarning("View creation failed for " + viewType + ".");
            return null;
        }

        private static IEnumerable<string> GetViewNameCandidates(string viewType)
        {
            // Matching is case-insensitive, so "front" and "Front" map to the same list. A null or
            // unknown type yields only "*Front".
            switch ((viewType ?? string.Empty).ToUpperInvariant())
            {
                case "FRONT": return new string[] { "*Front", "*On", "*Ön", "*Front View" };
                case "TOP": return new string[] { "*Top", "*Ust", "*Üst", "*Top View" };
                case "BOTTOM": return new string[] { "*Bottom", "*Alt", "*Lower", "*Bottom View" };
                case "RIGHT": return new string[] { "*Right", "*Sag", "*Sağ", "*Right View" };
                case "LEFT": return new string[] { "*Left", "*Sol", "*Left View" };
                case "ISOMETRIC": return new string[] { "*Isometric", "*Izometrik", "*İzometrik", "*Isometric View" };
                default: return new string[] { "*Front" };
            }
        }

        /// <summary>
        /// allowViewPalette selects between two separate routes. When it is set, only named model
        /// views and then the View Palette are tried, and null is returned if both fail. Otherwise
        /// each configuration candidate is tried through ModelView3 and then ModelView2, and a view
        /// is accepted only after the aspect check. If every candidate fails, a configuration
        /// fallback receives the same candidate array.
        /// </summary>
        private static object CreateFlatPatternView(DrawingDoc drawingDoc, ModelDoc2 drawingModel, ModelDoc2 sourceModel, string modelPath, string discoveredFlatConfig, string activeConfiguration, string solidWorksFlatDxfPath, DrawingViewInfo slot, DrawingResult result, bool allowViewPalette)
        {
            if (allowViewPalette)
            {
                // This must be a real SolidWorks Flat Pattern drawing view.
                object namedFlatPatternView = CreateFlatPatternViewFromNamedModelView(drawingDoc, drawingModel, modelPath, slot);
                if (namedFlatPatternView != null) return namedFlatPatternView;

                object paletteView = CreateFlatPatternViewFromPalette(drawingDoc, drawingModel, modelPath, slot);
                if (paletteView != null) return paletteView;

                // On this route no orientation or configuration fallback follows, so a null result
                // here means no flat pattern view for the slot.
                Logger.WriteLine("Technical drawing: SolidWorks View Palette did not provide a native Flat Pattern view; API orientation fallbacks are disabled for Sheet3.");
                return null;
            }

            // The candidates are materialised once because the same list is looped over here and
            // then handed to the fallback below.
            string[] candidates = BuildFlatPatternConfigurationCandidates(
                discoveredFlatConfig,
                activeConfiguration).ToArray();

            foreach (string candidate in candidates)
            {
                try
                {
                    // The call is late-bound through dynamic, so a member missing at run time
                    // raises an exception that the catch below logs.
                    dynamic dynamicDrawing = drawingDoc;
                    object view = dynamicDrawing.CreateFlatPatternViewFromModelView3(
                        modelPath,
                        candidate,
                        slot.CenterX,
                        slot.CenterY,
                        0.0,
                        false,
                        false);

                    if (view != null && IsAcceptedFlatPatternCandidate(drawingDoc, drawingModel, modelPath, view, solidWorksFlatDxfPath, candidate))
                    {
                        return view;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Flat pattern candidate failed (" + DisplayCandidate(candidate) + "): " + ex.Message);
                }

                // The older call runs whenever the newer one threw, returned null or was rejected;
                // a rejected view has already been deleted by the acceptance check. Its exceptions
                // are swallowed without logging.
                try
                {
                    dynamic dynamicDrawing = drawingDoc;
                    object view = dynamicDrawing.CreateFlatPatternViewFromModelView2(
                        modelPath,
                        candidate,
                        slot.CenterX,
                        slot.CenterY,
                        0.0,
                        false);

                    if (view != null && IsAcceptedFlatPatternCandidate(drawingDoc, drawingModel, modelPath, view, solidWorksFlatDxfPath, candidate))
                    {
                        return view;
                    }
                }
                catch { }
            }

            // Last-resort fallback: create the view from the flat configuration candidates.
            object fallbackView = CreateFlatPatternViewFromConfigurationFallback(
                drawingDoc,
                sourceModel,
                modelPath,
                candidates,
                slot);

            return fallbackView;
        }

        /// <summary>
        /// Rebuilds, then accepts the view if its aspect matches the raw flat DXF. Failing that, it
        /// switches the flat pattern view's reference configuration to the candidate and checks
        /// again. A view that still does not match is deleted before false is returned, so rejected
        /// candidates do not pile up on the sheet.
        /// </summary>
        private static bool IsAcceptedFlatPatternCandidate(DrawingDoc drawingDoc, ModelDoc2 drawingModel, string modelPath, object view, string solidWorksFlatDxfPath, string candidate)
        {
            if (view == null) return false;

            Rebuild(drawingModel);

            // Reject a candidate whose view does not match the flat DXF aspect
            // and keep trying the remaining candidates.
            if (IsFlatPatternViewAspectCompatible(view, solidWorksFlatDxfPath)) return true;

            if (TryChangeFlatPatternReferenceConfiguration(drawingDoc, drawingModel, modelPath, candidate))
            {
                if (IsFlatPatternViewAspectCompatible(view, solidWorksFlatDxfPath))
                {
                    Logger.WriteLine("Technical drawing: flat pattern reference configuration changed to '" + DisplayCandidate(candidate) + "'.");
                    return true;
                }
            }

            Logger.WriteLine("Technical drawing: flat pattern candidate '" + DisplayCandidate(candidate) + "' did not match SolidWorks raw flat DXF aspect; trying next candidate.");
            DeleteDrawingViewObject(drawingModel, view);
            return false;
        }

        /// <summary>
        /// Returns false for a null drawing, a blank path or a blank configuration, when the API
        /// call reports failure, or when it throws. Only on success is the drawing rebuilt, so the
        /// caller's following aspect check sees updated geometry.
        /// </summary>
        private static bool TryChangeFlatPatternReferenceConfiguration(
            DrawingDoc drawingDoc,
            ModelDoc2 drawingModel,
            string modelPath,
            string configuration)
        {
            if (drawingDoc == null || string.IsNullOrWhiteSpace(modelPath) || string.IsNullOrWhiteSpace(configuration)) return false;

            try
            {
                dynamic dynamicDrawing = drawingDoc;
                bool ok = dynamicDrawing.ChangeRefConfigurationOfFlatPatternView(modelPath, configuration);
                if (!ok) return false;
                Rebuild(drawingModel);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing flat pattern reference configuration warning (" + DisplayCandidate(configuration) + "): " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Tries a fixed list of spellings of a flat pattern model view name, with and without a
        /// leading asterisk and with "(A)" or "A" prefixes, and returns the first view that has a
        /// usable outline. It returns null at once for a null document, a blank path or a null
        /// slot.
        /// </summary>
        private static object CreateFlatPatternViewFromNamedModelView(
            DrawingDoc drawingDoc,
            ModelDoc2 drawingModel,
            string modelPath,
            DrawingViewInfo slot)
        {
            if (drawingDoc == null || string.IsNullOrWhiteSpace(modelPath) || slot == null) return null;

            // Try the model's named "Flat pattern" model views first.
            string[] flatPatternNames = new string[]
            {
                "Flat pattern",
                "Flat Pattern",
                "*Flat pattern",
                "*Flat Pattern",
                "(A) Flat pattern",
                "(A) Flat Pattern",
                "A Flat pattern",
                "A Flat Pattern"
            };

            try
            {
                if (drawingModel != null)
                {
                    // Selection is cleared, the model rebuilt and any active drawing view
                    // deactivated before the first attempt, so every candidate is created from the
                    // same drawing state.
                    drawingModel.ClearSelection2(true);
                    Rebuild(drawingModel);
                }
                DeactivateDrawingView(drawingDoc);

                foreach (string candidate in flatPatternNames)
                {
                    try
                    {
                        object view = drawingDoc.CreateDrawViewFromModelView3(modelPath, candidate, slot.CenterX, slot.CenterY, 0.0);
                        // A view is accepted only if it has a usable outline. Otherwise the
                        // rejected view is deleted and the next name is tried.
                        if (view != null && HasUsableViewOutline(view))
                        {
                            Logger.WriteLine("Technical drawing: flat pattern view created from SolidWorks named model view '" + candidate + "'.");
                            return view;
                        }
                        DeleteDrawingViewObject(drawingModel, view);
                    }
                    catch (Exception exName)
                    {
                        Logger.WriteLine("Technical drawing: named flat pattern view failed ('" + candidate + "'): " + exName.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing: named flat pattern view creation failed: " + ex.Message);
            }

            return null;
        }
    }
}
