using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        /// <summary>
        /// Upper-left corners of the notes blocks, in sheet meters: right of the isometric view on
        /// Sheet1, and under the development view on Sheet3.
        /// </summary>
        private const double SheetMetalNotesX = 0.300;
        private const double SheetMetalNotesY = 0.140;
        private const double FlatPatternNotesX = 0.024;
        private const double FlatPatternNotesY = 0.072;
        private const string DrawingCheckRequiredText = "DRAWING CHECK REQUIRED: Automatic dimensions require manual verification";

        /// <summary>
        /// Gives the new drawing the sheets Sheet1, Sheet2 and Sheet3, each with the sheet format
        /// and the paper size of the options. The template's own sheet becomes Sheet1; the others
        /// are added with NewSheet4, then NewSheet3, then NewSheet2. Returns false when a sheet
        /// could not be named or added; the warnings say which.
        /// </summary>
        private bool PrepareThreeSheetDrawing(DrawingDoc drawingDoc, ModelDoc2 drawingModel, DrawingExportOptions options, DrawingResult result)
        {
            if (drawingDoc == null)
            {
                return false;
            }

            bool prepared = true;
            string sheetFormatPath = ResolveSheetFormatPath(options);
            if (string.IsNullOrWhiteSpace(sheetFormatPath))
            {
                result?.AddWarning("Sheet format (.slddrt) was not found; the sheets keep the drawing template's format.");
            }

            double width, height;
            ResolveSheetSize(options, out width, out height);
            if (!SheetExists(drawingDoc, BendingSheetName))
            {
                string actualName = RenameCurrentSheet(drawingDoc, BendingSheetName);
                if (!string.Equals(actualName, BendingSheetName, StringComparison.OrdinalIgnoreCase))
                {
                    result?.AddWarning("The requested sheet '" + BendingSheetName + "' could not be named; the first sheet is '" + actualName + "'.");
                    prepared = false;
                }
            }

            if (!string.IsNullOrWhiteSpace(sheetFormatPath) && ActivateSheet(drawingDoc, BendingSheetName, result))
            {
                try
                {
                    ((dynamic)drawingDoc).SetupSheet5(BendingSheetName, UserDefinedPaper, CustomTemplate, 1.0, 1.0, IsFirstAngleProjection(options), sheetFormatPath, width, height, "Default", false);
                }
                catch (Exception ex)
                {
                    result?.AddWarning("Sheet format could not be applied to " + BendingSheetName + ": " + ex.Message);
                }
            }

            NewSheetMethod[] addSheet =
            {
                (doc, name, format, opts, res) => AddSheet(doc, "NewSheet4", name, format, opts),
                (doc, name, format, opts, res) => AddSheet(doc, "NewSheet3", name, format, opts),
                (doc, name, format, opts, res) => AddSheet(doc, "NewSheet2", name, format, opts)
            };
            foreach (string sheetName in new[] { LowerSheetName, DevelopmentSheetName })
            {
                // Each method is tried only while the sheet is still missing, so a method that
                // reports false but added the sheet anyway does not add it twice.
                foreach (NewSheetMethod method in addSheet)
                {
                    if (SheetExists(drawingDoc, sheetName)) break;
                    method(drawingDoc, sheetName, sheetFormatPath, options, result);
                }

                if (!SheetExists(drawingDoc, sheetName))
                {
                    result?.AddWarning("NewSheet4/NewSheet3/NewSheet2 could not add the requested sheet '" + sheetName + "'.");
                    prepared = false;
                }
            }

            foreach (string sheetName in new[] { BendingSheetName, LowerSheetName, DevelopmentSheetName })
            {
                if (SheetExists(drawingDoc, sheetName))
                {
                    ForceActiveSheetSize(drawingDoc, sheetName, width, height, result);
                }
            }

            Rebuild(drawingModel);
            return prepared;
        }

        /// <summary>
        /// Calls one NewSheet version by name; the versions differ only in their trailing zone
        /// arguments. Without a sheet format the standard paper size is asked for, with one the
        /// format's user-defined size. Failures are only logged, the caller checks the sheet list.
        /// </summary>
        private static bool AddSheet(DrawingDoc drawingDoc, string methodName, string sheetName, string sheetFormatPath, DrawingExportOptions options)
        {
            double width, height;
            ResolveSheetSize(options, out width, out height);
            bool noFormat = string.IsNullOrWhiteSpace(sheetFormatPath);
            List<object> args = new List<object>
            {
                sheetName,
                noFormat ? ResolvePaperSize(options) : UserDefinedPaper,
                noFormat ? (int)swDwgTemplates_e.swDwgTemplateNone : CustomTemplate,
                1.0, 1.0, IsFirstAngleProjection(options), sheetFormatPath ?? string.Empty, width, height, string.Empty
            };
            if (methodName != "NewSheet2") args.AddRange(new object[] { 0.01, 0.01, 0.01, 0.01 });
            if (methodName == "NewSheet4") args.AddRange(new object[] { 6, 8 });
            try
            {
                object added = drawingDoc.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, drawingDoc, args.ToArray());
                return added is bool && (bool)added;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing " + methodName + " warning for '" + sheetName + "': " + (ex.InnerException ?? ex).Message);
                return false;
            }
        }

        /// <summary>
        /// A sketch picture stands in for a view when the flat pattern was placed as a DXF preview
        /// image (InsertDxfFlatPatternPicture).
        /// </summary>
        private static bool IsSketchPictureObject(object view)
        {
            return view is ISketchPicture;
        }

        private static bool IsDxfSketchFlatPatternObject(object view)
        {
            return view is DxfSketchFlatPatternView;
        }

        /// <summary>
        /// Activating the empty view name leaves no view active, so what comes next lands on the
        /// sheet itself. Best-effort: errors are swallowed.
        /// </summary>
        private static void DeactivateDrawingView(DrawingDoc drawingDoc)
        {
            try
            {
                drawingDoc?.ActivateView(string.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the numbered notes block: on Sheet1 (false) the sheet-metal notes, on Sheet3
        /// (true) the flat pattern and cutting notes with the bend lines counted in the production
        /// DXF. The caller has activated the sheet.
        /// </summary>
        private void AddSheetMetalNotes(ModelDoc2 drawingModel, DrawingExportOptions options, bool flatPatternSheet, DrawingResult result)
        {
            if (drawingModel == null)
            {
                return;
            }

            options = options ?? new DrawingExportOptions();
            string notSpecified = L("DrawingNotSpecified", "not specified");
            Func<string, string> valueOrNotSpecified = value => SheetMetalReleaseStatusResolver.IsMissingProductionValue(value) ? notSpecified : value.Trim();
            string material = L("DrawingMaterial", "Material") + ": " + valueOrNotSpecified(options.Material);
            string thickness = L("DrawingThickness", "Thickness") + ": " + (options.ThicknessMm > 0 ? options.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture) + " mm" : notSpecified);
            List<string> lines = new List<string>();
            if (!flatPatternSheet)
            {
                lines.Add(material);
                lines.Add(thickness);
                lines.Add(L("DrawingFinish", "Finish") + ": " + valueOrNotSpecified(options.Finish));
                lines.Add(L("DrawingScaleNote", "Scale: AS SHOWN. Each view label controls its own scale."));
                lines.Add(L("DrawingBendRadiusNote", "Bend radii are internal unless otherwise specified."));
                lines.Add(L("DrawingToleranceNote", "Cut +/-.20; formed +/-.50; bend +/-1 deg."));
                lines.Add(L("DrawingDeburrNote", "Deburr all edges. Max burr 0.10 mm. Break R0.2-R0.5."));
                lines.Add(L("DrawingInspectionNote", "Final formed dimensions control inspection."));
                lines.Add(L("DrawingReleaseStatus", "Release status") + ": " + ResolveReleaseStatus(options));
            }
            else
            {
                DxfQualityInspector.DxfQaReport dxf = DxfQualityInspector.Inspect(options.DxfPath).Report;
                int bendLines = dxf.BendUpLineCount + dxf.BendDownLineCount + dxf.BendLineCount;
                bool hasBendTable = !string.IsNullOrWhiteSpace(options.BendTableCsvPath) && File.Exists(options.BendTableCsvPath) &&
                                 !string.Equals(options.BendTableStatus, "NOT_AVAILABLE", StringComparison.OrdinalIgnoreCase);
                lines.Add(material + " / " + thickness);
                lines.Add(L("DrawingFlatPatternSize", "Flat pattern size") + ": " + L("DrawingSeeSuppliedDxf", "see dimensioned view and supplied 1:1 DXF"));
                lines.Add(L("DrawingCutFeatures", "Cut features") + ": " + L("DrawingCutFeaturesFromModel", "see model items and supplied DXF"));
                lines.Add(L("DrawingDxfPrefix", "DXF") + ": " + (string.IsNullOrWhiteSpace(options.DxfPath) ? notSpecified : Path.GetFileName(options.DxfPath)));
                lines.Add(L("DrawingCuttingLayersNote", "Cutting layers: CUT/CUT_OUTER/CUT_INNER. Bend layers: BEND_UP/BEND_DOWN."));
                lines.Add(L("DrawingBendLinesNote", "Bend lines are marking/reference only and shall not be cut."));
                lines.Add(L("DrawingBendTable", "Bend table") + ": " + (bendLines <= 0
                    ? L("DrawingBendTableMissing", "not available; no bend lines were detected in production DXF")
                    : (hasBendTable ? Path.GetFileName(options.BendTableCsvPath) + " - " : string.Empty) + bendLines.ToString(CultureInfo.InvariantCulture) + " " + L("DrawingBendLinesCount", "bend line(s)")));
                if (bendLines > 0)
                {
                    lines.Add(bendLines.ToString(CultureInfo.InvariantCulture) + " " + L("DrawingBendLinesDetected", "bend line(s) detected in DXF; verify UP/DOWN direction before manufacturing"));
                }
                lines.Add(L("DrawingSupplierFlatNote", "Supplier shall not modify the supplied flat pattern without approval."));
                lines.Add(L("DrawingStatus", "Status") + ": " + ResolveReleaseStatus(options));
            }

            StringBuilder text = new StringBuilder(flatPatternSheet
                ? L("DrawingFlatPatternNotesTitle", "FLAT PATTERN / CUTTING NOTES")
                : L("DrawingSheetMetalNotesTitle", "SHEET METAL NOTES"));
            for (int i = 0; i < lines.Count; i++)
            {
                text.Append("\r\n").Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append(". ").Append(lines[i]);
            }

            bool inserted = flatPatternSheet
                ? TryInsertNote(drawingModel, text.ToString(), FlatPatternNotesX, FlatPatternNotesY, null, 0.0025)
                : TryInsertNote(drawingModel, text.ToString(), SheetMetalNotesX, SheetMetalNotesY, null, 0.0025);
            if (!inserted)
            {
                result?.AddWarning("Sheet metal note insertion failed on " + (flatPatternSheet ? DevelopmentSheetName : BendingSheetName) + ".");
            }
        }

        /// <summary>
        /// Writes the view caption and its scale next to the view on the slot's sheet: under the
        /// view, or above it when the label would reach the bottom border area. The development
        /// (flat pattern) label always goes above, clear of the cutting notes under that view.
        /// </summary>
        private void AddViewLabelAtSlot(DrawingDoc drawingDoc, ModelDoc2 drawingModel, DrawingViewInfo slot, string scaleLabel, bool flatPatternSlot, DrawingResult result)
        {
            if (drawingDoc == null || drawingModel == null || slot == null || slot.View == null)
            {
                return;
            }

            ActivateSheet(drawingDoc, slot.SheetName, null);
            DeactivateDrawingView(drawingDoc);
            double left = slot.CenterX - slot.BoxWidth / 2.0;
            double bottom = slot.CenterY - slot.BoxHeight / 2.0;
            double top = slot.CenterY + slot.BoxHeight / 2.0;
            try
            {
                double[] outline = ToDoubleArray(((dynamic)slot.View).GetOutline());
                if (outline != null && outline.Length >= 4)
                {
                    left = outline[0];
                    bottom = outline[1];
                    top = outline[3];
                }
            }
            catch
            {
            }

            double y = flatPatternSlot || bottom - ViewLabelGapBelow < MinViewLabelY ? top + ViewLabelGapAbove : bottom - ViewLabelGapBelow;
            string text = TranslateViewLabel(slot.Name);
            if (!string.IsNullOrWhiteSpace(scaleLabel))
            {
                text += "\r\n" + L("DrawingTbScale", "SCALE") + " " + scaleLabel;
            }

            TryInsertNote(drawingModel, text, left, y, result, 0.003);
        }

        /// <summary>
        /// Flags each expected view that is missing, has no usable outline or scale, leaves its
        /// sheet, or overlaps another view on the same sheet. The flat slot is skipped when no
        /// flat pattern was asked for.
        /// </summary>
        private void ValidateDrawingQuality(DrawingDoc drawingDoc, DrawingExportOptions options, DrawingResult result, params DrawingViewInfo[] slots)
        {
            if (drawingDoc == null || result == null || slots == null)
            {
                return;
            }

            List<KeyValuePair<DrawingViewInfo, double[]>> placed = new List<KeyValuePair<DrawingViewInfo, double[]>>();
            foreach (DrawingViewInfo slot in slots)
            {
                if (slot == null || (slot.IsFlatPattern && options != null && !options.IncludeFlatPatternView))
                {
                    continue;
                }

                string name = slot.Name + " on " + slot.SheetName;
                if (slot.View == null)
                {
                    result.AddDrawingCheckWarning(name + " was not found.");
                    continue;
                }

                double[] outline = null;
                try { outline = HasUsableViewOutline(slot.View) ? ToDoubleArray(((dynamic)slot.View).GetOutline()) : null; } catch { }
                if (outline == null || outline.Length < 4)
                {
                    result.AddDrawingCheckWarning(name + " has no usable outline.");
                    continue;
                }

                if (GetViewScale(slot.View) <= 0)
                {
                    result.AddDrawingCheckWarning(name + " has no readable scale.");
                }

                double sheetWidth, sheetHeight;
                ActivateSheet(drawingDoc, slot.SheetName, null);
                GetSheetSize(drawingDoc, out sheetWidth, out sheetHeight);
                if (outline[0] < 0 || outline[1] < 0 || outline[2] > sheetWidth || outline[3] > sheetHeight)
                {
                    result.AddDrawingCheckWarning(name + " extends beyond the sheet.");
                }

                foreach (KeyValuePair<DrawingViewInfo, double[]> other in placed)
                {
                    double[] otherOutline = other.Value;
                    if (string.Equals(other.Key.SheetName, slot.SheetName, StringComparison.OrdinalIgnoreCase) &&
                        outline[0] < otherOutline[2] && otherOutline[0] < outline[2] && outline[1] < otherOutline[3] && otherOutline[1] < outline[3])
                    {
                        result.AddDrawingCheckWarning(name + " overlaps " + other.Key.Name + ".");
                    }
                }

                placed.Add(new KeyValuePair<DrawingViewInfo, double[]>(slot, outline));
            }
        }

        /// <summary>
        /// Puts the drawing-check text, with the detail of each flagged check, on every sheet, so
        /// whoever gets any page of the PDF sees it.
        /// </summary>
        private void InsertDrawingCheckRequiredNote(DrawingDoc drawingDoc, ModelDoc2 drawingModel, DrawingResult result)
        {
            if (drawingDoc == null || drawingModel == null)
            {
                return;
            }

            StringBuilder text = new StringBuilder(DrawingCheckRequiredText);
            foreach (string warning in result != null ? result.Warnings : new List<string>())
            {
                if (warning.StartsWith(DrawingCheckRequiredText + " - ", StringComparison.Ordinal))
                {
                    text.Append("\r\n- ").Append(warning.Substring(DrawingCheckRequiredText.Length + 3));
                }
            }

            Array sheetNames = null;
            try { sheetNames = drawingDoc.GetSheetNames() as Array; } catch { }
            foreach (object sheetName in sheetNames ?? new object[] { BendingSheetName })
            {
                if (!ActivateSheet(drawingDoc, Convert.ToString(sheetName, CultureInfo.InvariantCulture), null))
                {
                    continue;
                }

                DeactivateDrawingView(drawingDoc);
                TryInsertNote(drawingModel, text.ToString(), 0.020, 0.287, result, 0.003);
            }
        }

        /// <summary>
        /// Inserts a sheet note with its upper-left corner at (x, y) in sheet meters and the given
        /// text height. A failure becomes a warning on the result and returns false.
        /// </summary>
        private static bool TryInsertNote(ModelDoc2 drawingModel, string text, double x, double y, DrawingResult result, double fontHeightMeters)
        {
            try
            {
                Note note = drawingModel.InsertNote(text) as Note;
                if (note == null)
                {
                    throw new InvalidOperationException("InsertNote returned no note.");
                }

                Annotation annotation = note.GetAnnotation() as Annotation;
                if (annotation != null)
                {
                    TrySetAnnotationFontHeight(annotation, fontHeightMeters);
                    annotation.SetPosition2(x, y, 0.0);
                }

                return true;
            }
            catch (Exception ex)
            {
                string firstLine = (text ?? string.Empty).Split('\r', '\n')[0];
                result?.AddWarning("Drawing note could not be inserted (" + firstLine + "): " + ex.Message);
                Logger.WriteLine("Technical drawing note warning (" + firstLine + "): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the character height of the annotation's first text format, in meters. Errors are
        /// swallowed, so the note keeps the document's font height.
        /// </summary>
        private static void TrySetAnnotationFontHeight(Annotation annotation, double fontHeightMeters)
        {
            if (annotation == null || fontHeightMeters <= 0)
            {
                return;
            }

            try
            {
                dynamic dynamicAnnotation = annotation;
                dynamic format = dynamicAnnotation.GetTextFormat(0);
                format.CharHeight = fontHeightMeters;
                dynamicAnnotation.SetTextFormat(0, false, format);
            }
            catch
            {
            }
        }
    }
}
