/*
 * Finds out whether a part holds sheet metal features and places its flat pattern as a view in a
 * drawing, optionally on a sheet of its own. AddFlatPatternView drives the work. It gets a layout
 * slot from DrawingViewLayoutService sized to the current sheet, and may add a "Flat Pattern"
 * sheet by trying NewSheet4, then NewSheet3, then NewSheet2 through late binding. It then shows
 * the source configuration, tries several configuration names before falling back to the view
 * palette, and finally scales, rebuilds and fits the view. Most failures are caught and turned
 * into warnings on the DrawingResult or log lines instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter.Services
{
    public sealed class FlatPatternDrawingService
    {
        /// <summary>
        /// The only instance state; every other member is static and works only on its arguments.
        /// </summary>
        private readonly DrawingViewLayoutService _layout;

        public FlatPatternDrawingService(DrawingViewLayoutService layout)
        {
            // A null argument gets a default layout service, so _layout is never null after
            // construction.
            _layout = layout ?? new DrawingViewLayoutService();
        }

        /// <summary>
        /// Walks the feature tree from FirstFeature through GetNextFeature and returns true at the
        /// first matching type name. It returns false for a null model, for no match, or when the
        /// walk throws partway through.
        /// </summary>
        public bool IsSheetMetal(ModelDoc2 modelDoc)
        {
            if (modelDoc == null) return false;

            try
            {
                Feature feature = modelDoc.FirstFeature() as Feature;
                while (feature != null)
                {
                    string typeName = string.Empty;
                    // A type name that cannot be read counts as empty, so that one feature does
                    // not stop the scan of the rest.
                    try { typeName = feature.GetTypeName2() ?? string.Empty; } catch { }

                    if (IsSheetMetalFeatureType(typeName))
                        return true;

                    feature = feature.GetNextFeature() as Feature;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Sheet metal detection warning: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns the slot with View filled in, or null when required inputs are missing or no
        /// view could be made. The sheet metal check only adds a warning and never blocks creation.
        /// </summary>
        public DrawingViewInfo AddFlatPatternView(
            DrawingDoc drawingDoc,
            ModelDoc2 drawingModel,
            ModelDoc2 sourceModel,
            string modelPath,
            string configuration,
            DrawingExportOptions options,
            DrawingResult result,
            DrawingViewInfo requestedSlot)
        {
            if (drawingDoc == null || drawingModel == null || string.IsNullOrWhiteSpace(modelPath))
                return null;

            if (!IsSheetMetal(sourceModel))
                result?.AddWarning("Sheet metal feature was not detected; flat pattern creation will still be attempted.");

            DrawingViewInfo slot = requestedSlot;
            if (slot == null)
            {
                GetSheetSize(drawingDoc, out double sheetWidth, out double sheetHeight);
                slot = _layout.CreateFlatPatternSheetLayout(sheetWidth, sheetHeight, options);
            }

            // On success the slot is always rebuilt from the new sheet's size, replacing any
            // requested slot; on failure the existing slot is kept.
            if (options != null && options.CreateSeparateFlatPatternSheet)
            {
                if (!CreateFlatPatternSheet(drawingDoc, drawingModel, options, result))
                {
                    result?.AddWarning("Flat pattern will be placed on the first sheet because a second sheet could not be created.");
                    if (slot == null)
                    {
                        GetSheetSize(drawingDoc, out double sheetWidth, out double sheetHeight);
                        slot = CreateFirstSheetFlatPatternFallback(sheetWidth, sheetHeight, options);
                    }
                }
                else
                {
                    GetSheetSize(drawingDoc, out double sheetWidth, out double sheetHeight);
                    slot = _layout.CreateFlatPatternSheetLayout(sheetWidth, sheetHeight, options);
                }
            }

            // The source model is switched and rebuilt before the view is created, so the flat
            // pattern reflects the requested configuration.
            PrepareFlatPatternConfiguration(sourceModel, configuration, result);

            object view = CreateFlatPatternView(drawingDoc, modelPath, configuration, slot, result);
            if (view == null)
                return null;

            // Scale is set before the drawing rebuild and the fit, so FitViewToSlot runs against
            // the view after the new scale has been rebuilt.
            slot.View = view;
            _layout.SetScale(view, slot.Scale);
            Rebuild(drawingModel);
            _layout.FitViewToSlot(view, slot);
            return slot;
        }

        /// <summary>
        /// Copies the current sheet's size and format so the new sheet matches the one active at
        /// call time. On success it activates "Flat Pattern" by name, which matters because the
        /// caller's next GetSheetSize reads whichever sheet is current.
        /// </summary>
        private static bool CreateFlatPatternSheet(DrawingDoc drawingDoc, ModelDoc2 drawingModel, DrawingExportOptions options, DrawingResult result)
        {
            try
            {
                GetSheetSize(drawingDoc, out double width, out double height);
                string originalSheetFormatPath = ResolveSheetFormatPath(drawingDoc, options);

                // Calls go through dynamic, so each NewSheet variant is resolved at run time. Any
                // exception it raises is caught inside its Try method, which returns false and
                // lets the next variant run.
                dynamic doc = drawingDoc;
                bool ok = TryNewSheet4(doc, originalSheetFormatPath, width, height, options);
                if (!ok)
                    ok = TryNewSheet3(doc, originalSheetFormatPath, width, height, options);
                if (!ok)
                    ok = TryNewSheet2(doc, originalSheetFormatPath, width, height, options);

                if (!ok)
                {
                    result?.AddWarning("Flat pattern sheet could not be created.");
                    return false;
                }

                ActivateSheet(drawingDoc, "Flat Pattern");
                Rebuild(drawingModel);
                return true;
            }
            catch (Exception ex)
            {
                result?.AddWarning("Flat pattern sheet creation failed: " + ex.Message);
                Logger.WriteLine("Flat pattern sheet warning: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Places the slot by fractions of the sheet. For a 0.420 by 0.297 sheet the center is
        /// (0.294, 0.0891) and the box is 0.1428 by 0.06534. Scale uses options.Scale when
        /// positive, otherwise 0.1, and is never below 0.02.
        /// </summary>
        private static DrawingViewInfo CreateFirstSheetFlatPatternFallback(double sheetWidth, double sheetHeight, DrawingExportOptions options)
        {
            double scale = options != null && options.Scale > 0 ? options.Scale : 0.1;
            return new DrawingViewInfo
            {
                Name = "Flat Pattern",
                SolidWorksViewName = "Flat Pattern",
                CenterX = sheetWidth * 0.70,
                CenterY = sheetHeight * 0.30,
                BoxWidth = sheetWidth * 0.34,
                BoxHeight = sheetHeight * 0.22,
                Scale = Math.Max(0.02, scale),
                IsFlatPattern = true
            };
        }

        /// <summary>
        /// The template is Custom when a format path is given and None when it is blank. The sheet
        /// scale is 1:1 and the four margins are 0.01 each.
        /// </summary>
        private static bool TryNewSheet4(dynamic doc, string sheetFormatPath, double width, double height, DrawingExportOptions options)
        {
            try
            {
                return (bool)doc.NewSheet4(
                    "Flat Pattern",
                    (int)swDwgPaperSizes_e.swDwgPapersUserDefined,
                    string.IsNullOrWhiteSpace(sheetFormatPath) ? (int)swDwgTemplates_e.swDwgTemplateNone : (int)swDwgTemplates_e.swDwgTemplateCustom,
                    1.0,
                    1.0,
                    IsFirstAngleProjection(options),
                    sheetFormatPath ?? string.Empty,
                    width,
                    height,
                    string.Empty,
                    0.01, 0.01, 0.01, 0.01,
                    6,
                    8);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Flat pattern NewSheet4 warning: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same sheet settings as TryNewSheet4, without its two trailing arguments.
        /// </summary>
        private static bool TryNewSheet3(dynamic doc, string sheetFormatPath, double width, double height, DrawingExportOptions options)
        {
            try
            {
                return (bool)doc.NewSheet3(
                    "Flat Pattern",
                    (int)swDwgPaperSizes_e.swDwgPapersUserDefined,
                    string.IsNullOrWhiteSpace(sheetFormatPath) ? (int)swDwgTemplates_e.swDwgTemplateNone : (int)swDwgTemplates_e.swDwgTemplateCustom,
                    1.0,
                    1.0,
                    IsFirstAngleProjection(options),
                    sheetFormatPath ?? string.Empty,
                    width,
                    height,
                    string.Empty,
                    0.01, 0.01, 0.01, 0.01);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Flat pattern NewSheet3 warning: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Narrowest signature, tried last; it carries only name, size, template and projection
        /// settings.
        /// </summary>
        private static bool TryNewSheet2(dynamic doc, string sheetFormatPath, double width, double height, DrawingExportOptions options)
        {
            try
            {
                return (bool)doc.NewSheet2(
                    "Flat Pattern",
                    (int)swDwgPaperSizes_e.swDwgPapersUserDefined,
                    string.IsNullOrWhiteSpace(sheetFormatPath) ? (int)swDwgTemplates_e.swDwgTemplateNone : (int)swDwgTemplates_e.swDwgTemplateCustom,
                    1.0,
                    1.0,
                    IsFirstAngleProjection(options),
                    sheetFormatPath ?? string.Empty,
                    width,
                    height,
                    string.Empty);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Flat pattern NewSheet2 warning: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries each configuration candidate in order and returns the first non-null view. A
        /// candidate that throws adds a warning; one that returns null adds none. If all fail, it
        /// generates palette views for the model and drops the one named "Flat Pattern" at the slot
        /// center. It returns null only when both paths fail.
        /// </summary>
        private static object CreateFlatPatternView(DrawingDoc drawingDoc, string modelPath, string configuration, DrawingViewInfo slot, DrawingResult result)
        {
            foreach (string candidate in BuildConfigurationCandidates(configuration))
            {
                try
                {
                    dynamic doc = drawingDoc;
                    object view = doc.CreateFlatPatternViewFromModelView3(modelPath, candidate, slot.CenterX, slot.CenterY, 0.0, false, false);
                    if (view != null)
                        return view;
                }
                catch (Exception ex)
                {
                    result?.AddWarning("Flat pattern candidate failed (" + DisplayCandidate(candidate) + "): " + ex.Message);
                }
            }

            try
            {
                dynamic doc = drawingDoc;
                doc.GenerateViewPaletteViews(modelPath);
                object view = doc.DropDrawingViewFromPalette2("Flat Pattern", slot.CenterX, slot.CenterY, 0.0);
                if (view != null)
                    return view;
            }
            catch (Exception ex)
            {
                result?.AddWarning("Flat pattern palette fallback failed: " + ex.Message);
            }

            return null;
        }

        private static void PrepareFlatPatternConfiguration(ModelDoc2 sourceModel, string configuration, DrawingResult result)
        {
            // A blank configuration leaves the active one shown and only forces the rebuild.
            if (sourceModel == null) return;
            try
            {
                if (!string.IsNullOrWhiteSpace(configuration))
                    sourceModel.ShowConfiguration2(configuration);
                sourceModel.ForceRebuild3(false);
            }
            catch (Exception ex)
            {
                result?.AddWarning("Flat pattern preparation warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches by case-insensitive substring, so any type name containing one of these
        /// fragments counts, not just exact names.
        /// </summary>
        private static bool IsSheetMetalFeatureType(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return false;
            return type.IndexOf("SheetMetal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("FlatPattern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("SMBaseFlange", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("EdgeFlange", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("OneBend", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("ProcessBends", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("FlattenBends", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The options path wins only if the file exists. Next comes the current sheet's template
        /// if that file exists, and otherwise an empty string, which makes the NewSheet calls use
        /// no template.
        /// </summary>
        private static string ResolveSheetFormatPath(DrawingDoc drawingDoc, DrawingExportOptions options)
        {
            if (options != null && !string.IsNullOrWhiteSpace(options.SheetFormatPath) && File.Exists(options.SheetFormatPath))
                return options.SheetFormatPath;

            try
            {
                dynamic doc = drawingDoc;
                dynamic sheet = doc.GetCurrentSheet();
                string path = sheet.GetTemplateName();
                if (File.Exists(path)) return path;
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// For "Cut" the order is "Cut", "Cut-Flat-Pattern", "CutSM-FLAT-PATTERN",
        /// "Cut-SM-FLAT-PATTERN", "SM-FLAT-PATTERN", "DefaultSM-FLAT-PATTERN", "Default", "". For
        /// null the empty name comes first and the final "" is skipped as a duplicate. For
        /// "Default" the later "DefaultSM-FLAT-PATTERN" and "Default" entries are dropped as
        /// duplicates.
        /// </summary>
        private static IEnumerable<string> BuildConfigurationCandidates(string configuration)
        {
            List<string> candidates = new List<string>();
            AddUnique(candidates, configuration);
            if (!string.IsNullOrWhiteSpace(configuration))
            {
                AddUnique(candidates, configuration + "-Flat-Pattern");
                AddUnique(candidates, configuration + "SM-FLAT-PATTERN");
                AddUnique(candidates, configuration + "-SM-FLAT-PATTERN");
            }
            AddUnique(candidates, "SM-FLAT-PATTERN");
            AddUnique(candidates, "DefaultSM-FLAT-PATTERN");
            AddUnique(candidates, "Default");
            AddUnique(candidates, string.Empty);
            return candidates;
        }

        /// <summary>
        /// Null is stored as empty. The comparison ignores case, so the first spelling added is
        /// kept and later variants are skipped.
        /// </summary>
        private static void AddUnique(List<string> values, string value)
        {
            value = value ?? string.Empty;
            foreach (string existing in values)
                if (string.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
                    return;
            values.Add(value);
        }

        private static string DisplayCandidate(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "<empty>" : value;
        }

        private static bool IsFirstAngleProjection(DrawingExportOptions options)
        {
            // Any projection text containing "First", in any case, selects first-angle; null
            // options or other text give false.
            string projection = options?.ProjectionType ?? string.Empty;
            return projection.IndexOf("First", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ActivateSheet(DrawingDoc drawingDoc, string sheetName)
        {
            try
            {
                dynamic doc = drawingDoc;
                doc.ActivateSheet(sheetName);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Flat pattern sheet activation warning: " + ex.Message);
            }
        }

        private static void GetSheetSize(DrawingDoc drawingDoc, out double width, out double height)
        {
            // Defaults used when the sheet cannot be read or either reported dimension is 0.05 or
            // less; both values are replaced together or not at all.
            width = 0.420;
            height = 0.297;
            try
            {
                dynamic sheet = drawingDoc.GetCurrentSheet();
                double actualWidth = 0, actualHeight = 0;
                sheet.GetSize(ref actualWidth, ref actualHeight);
                if (actualWidth > 0.05 && actualHeight > 0.05)
                {
                    width = actualWidth;
                    height = actualHeight;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Flat pattern sheet size warning: " + ex.Message);
            }
        }

        private static void Rebuild(ModelDoc2 model)
        {
            try
            {
                // Rebuild and redraw failures are swallowed on purpose, so this never interrupts
                // view placement.
                model.ForceRebuild3(false);
                model.GraphicsRedraw2();
            }
            catch { }
        }
    }
}
