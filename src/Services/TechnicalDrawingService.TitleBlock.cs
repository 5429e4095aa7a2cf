/*
 * Rewrites the text of title-block notes on every sheet of an open drawing, using the export
 * options, and provides helpers for the rest of the drawing export: reading view centres and
 * scales, saving, reopening a drawing to write a PDF, and picking flat-pattern or formed
 * configurations of the source part. PatchTitleBlockAnnotations works out the title, material,
 * scale and weight strings once. It then walks each sheet's notes and passes each note's text
 * through BuildTitleBlockReplacement, which tries a fixed chain of label and prefix matches. The
 * configuration helpers both read the part's configuration names and pick one by matching
 * flat-pattern name fragments.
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
        /// Computes the midpoint of a view's outline box; it returns false with both centres at 0
        /// when the view is null, the outline has fewer than four values, or any COM call throws.
        /// </summary>
        private static bool TryGetViewCenter(object view, out double centerX, out double centerY)
        {
            centerX = 0;
            centerY = 0;

            try
            {
                if (view == null)
                {
                    return false;
                }

                dynamic dynamicView = view;
                // The outline is read as minimum X, minimum Y, maximum X, maximum Y, so pairs 0/2
                // and 1/3 bound each axis.
                double[] bounds = ToDoubleArray(dynamicView.GetOutline());
                if (bounds == null || bounds.Length < 4)
                {
                    return false;
                }

                // Example: bounds {0.1, 0.2, 0.3, 0.6} give a centre of (0.2, 0.4).
                centerX = (bounds[0] + bounds[2]) / 2.0;
                centerY = (bounds[1] + bounds[3]) / 2.0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects the drawing views that follow the first entry returned by GetFirstView, in
        /// sheet order; on a COM error it logs and returns whatever it had collected so far.
        /// </summary>
        private static List<object> GetDrawingViewsOnActiveSheet(DrawingDoc drawingDoc)
        {
            List<object> views = new List<object>();

            try
            {
                SolidWorks.Interop.sldworks.View view = drawingDoc.GetFirstView() as SolidWorks.Interop.sldworks.View;
                // In the SolidWorks API the first view is the sheet itself, so it is stepped over
                // and only model views are added.
                if (view != null)
                {
                    view = view.GetNextView() as SolidWorks.Interop.sldworks.View;
                }

                while (view != null)
                {
                    views.Add(view);
                    view = view.GetNextView() as SolidWorks.Interop.sldworks.View;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing post-process view enumeration warning: " + ex.Message);
            }

            return views;
        }

        /// <summary>
        /// Computes the replacement field values once, then activates each sheet in turn and
        /// rewrites its notes. It does nothing when the drawing, model or options are missing.
        /// Failures on a single note are swallowed so that the remaining notes are still processed,
        /// and only an outer failure is reported as a warning on the result.
        /// </summary>
        private static void PatchTitleBlockAnnotations(
            DrawingDoc drawingDoc,
            ModelDoc2 drawingModel,
            DrawingExportOptions options,
            DrawingResult result)
        {
            if (drawingDoc == null || drawingModel == null || options == null)
            {
                return;
            }

            try
            {
                // Without a sheet-name array there is nothing to iterate, so the method returns
                // quietly without adding a warning.
                Array sheetNames = drawingDoc.GetSheetNames() as Array;
                if (sheetNames == null)
                {
                    return;
                }

                // Title fallback order is description, part number, drawing number, then a fixed
                // default, so a part with only a drawing number still gets a non-empty title.
                string title = FirstNonEmpty(options.Description, options.PartNumber, options.DrawingNumber, "Sheet metal part");
                // The literal placeholder is used as the default so that it can be recognised as a
                // missing value just below and also matched inside existing note text later on.
                string rawMaterial = FirstNonEmpty(options.Material, "Material <not specified>");
                string material = SheetMetalReleaseStatusResolver.IsMissingProductionValue(rawMaterial)
                    ? L("DrawingNotSpecified", "not specified")
                    : rawMaterial;
                string scale = L("DrawingTbScale", "SCALE") + ": " + FirstNonEmpty(options.TitleBlockScale, L("DrawingTbAsShown", "AS SHOWN"));
                // Weight is forced to "not calculated" when the material is missing or the
                // thickness is zero or negative, even if options.Weight holds a value. Otherwise
                // the options value wins, then the "Weight" custom property, then "WEIGHT".
                string rawWeight = SheetMetalReleaseStatusResolver.IsMissingProductionValue(rawMaterial) || options.ThicknessMm <= 0
                    ? L("DrawingWeightNotCalculated", "not calculated")
                    : FirstNonEmpty(options.Weight, ReadCustomProperty(drawingModel, "Weight"), ReadCustomProperty(drawingModel, "WEIGHT"), L("DrawingWeightNotCalculated", "not calculated"));
                string weight = L("DrawingTbWeight", "WEIGHT") + ": " + NormalizeSingleWeightValue(rawWeight);

                // Blank sheet names and sheets that fail to activate are skipped, not treated as
                // errors.
                foreach (object sheetNameObject in sheetNames)
                {
                    string sheetName = Convert.ToString(sheetNameObject, CultureInfo.InvariantCulture);
                    if (string.IsNullOrWhiteSpace(sheetName))
                    {
                        continue;
                    }

                    if (!ActivateSheet(drawingDoc, sheetName, null))
                    {
                        continue;
                    }

                    // Notes are read from the sheet entry (the first view), which is where the
                    // sheet-format title-block notes live, not from the model views.
                    SolidWorks.Interop.sldworks.View view = drawingDoc.GetFirstView() as SolidWorks.Interop.sldworks.View;
                    if (view == null)
                    {
                        continue;
                    }

                    SolidWorks.Interop.sldworks.Annotation annotation = null;
                    // A failure to read the first annotation leaves it null, so this sheet's loop
                    // is skipped.
                    try
                    {
                        annotation = view.GetFirstAnnotation3();
                    }
                    catch
                    {
                    }

                    while (annotation != null)
                    {
                        try
                        {
                            // Annotations that are not notes, such as dimensions or symbols, give
                            // null here and pass through untouched.
                            SolidWorks.Interop.sldworks.Note note = annotation.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.Note;
                            if (note != null)
                            {
                                string current = note.GetText() ?? string.Empty;
                                string replacement = BuildTitleBlockReplacement(current, title, material, scale, weight, options);
                                // The ordinal comparison avoids writing notes whose text would not
                                // change, so untouched notes are left as they are.
                                if (!string.Equals(current, replacement, StringComparison.Ordinal))
                                {
                                    TrySetNoteText(note, replacement);
                                }
                            }
                        }
                        catch
                        {
                        }

                        // If advancing throws, the annotation is set to null; that ends the loop
                        // instead of retrying the same annotation forever.
                        try
                        {
                            annotation = annotation.GetNext3();
                        }
                        catch
                        {
                            annotation = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result?.AddWarning("Title block annotation patch warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps one note's text to its replacement by testing a fixed sequence of patterns, first
        /// match wins, and returns the text unchanged when nothing matches. Blank text is returned
        /// as is. Order matters: the dimensions and deburr prefix checks run before the exact-label
        /// table, so those notes take the option-driven paths.
        /// </summary>
        private static string BuildTitleBlockReplacement(string text, string title, string material, string scale, string weight, DrawingExportOptions options)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // Prefix checks on "trimmed" see the raw line breaks, while "normalized" turns CR/LF
            // into LF so that exact multi-line comparisons work.
            string trimmed = text.Trim();
            string normalized = NormalizeTitleBlockText(trimmed);
            // Any note starting with the units sentence is replaced wholesale by options.UnitNote,
            // or by the localized default when that is empty.
            if (normalized.StartsWith("DIMENSIONS ARE IN MILLIMETRES", StringComparison.OrdinalIgnoreCase))
            {
                return FirstNonEmpty(options?.UnitNote, L("DrawingTbDimensionsNote", "DIMENSIONS ARE IN MILLIMETRES - DO NOT SCALE DRAWING"));
            }

            // Covers both the English and Turkish deburr prefixes; without a DeburrNote option the
            // original text is kept.
            if (normalized.StartsWith("DEBURR", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("ÇAPAK", StringComparison.OrdinalIgnoreCase))
            {
                return FirstNonEmpty(options?.DeburrNote, text);
            }

            // A null result means no exact label matched, and matching falls through to the prefix
            // rules below.
            string simpleLabel = ReplaceSimpleTitleBlockLabel(normalized);
            if (simpleLabel != null)
            {
                return simpleLabel;
            }

            // Both the bare label and a label followed by an old value become the localized label
            // plus the computed title, for example "TITLE: OLD" becomes "TITLE: Bracket".
            if (string.Equals(trimmed, "TITLE:", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbTitle", "TITLE") + ": " + title;
            }

            if (trimmed.StartsWith("TITLE:", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbTitle", "TITLE") + ": " + title;
            }

            if (trimmed.StartsWith("SCALE:", StringComparison.OrdinalIgnoreCase))
            {
                return scale;
            }

            // Weight notes are replaced by the precomputed weight string, which already carries
            // its own localized label.
            if (!string.IsNullOrWhiteSpace(weight) && IsWeightTitleBlockText(trimmed))
            {
                return weight;
            }

            // Only the placeholder token is substituted, so the text around it in the note is
            // kept.
            if (trimmed.IndexOf("Material <not specified>", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return text.Replace("Material <not specified>", material);
            }

            // A material field that starts with a label is reduced to the localized label alone,
            // with any old value after it dropped.
            if (trimmed.StartsWith("MATERIAL:", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbMaterial", "MATERIAL") + ":";
            }

            if (trimmed.StartsWith("DWG NO.", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbDwgNo", "DWG NO.");
            }

            // Only the word is localized and the rest of the line is kept, for example "REVISION
            // A" becomes the localized label followed by " A".
            if (trimmed.StartsWith("REVISION", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbRevision", "REVISION") + trimmed.Substring("REVISION".Length);
            }

            // Both "SHEET " at the start and " OF " later are required before the regex runs. A
            // null or blank result falls through to the remaining checks.
            if (trimmed.StartsWith("SHEET ", StringComparison.OrdinalIgnoreCase) && trimmed.IndexOf(" OF ", StringComparison.OrdinalIgnoreCase) > 0)
            {
                string repl = LocalizeSheetCounter(trimmed);
                if (!string.IsNullOrWhiteSpace(repl))
                {
                    return repl;
                }
            }

            // Only the first line of the localized block is used as the heading. Finish and
            // tolerance values come from the options, with the hard-coded defaults used when they
            // are empty.
            if (normalized.StartsWith("UNLESS OTHERWISE SPECIFIED:", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbUnlessBlock", "UNLESS OTHERWISE SPECIFIED:").Split('\r', '\n')[0] + "\r\n" +
                       L("DrawingTbSurfaceFinish", "SURFACE FINISH") + ": " + FirstNonEmpty(options?.SurfaceRoughness, "6.4 um") + "\r\n" +
                       L("DrawingTbFabricationTolerances", "FABRICATION TOLERANCES") + ":\r\n" +
                       "   " + L("DrawingTbLinear", "LINEAR") + ": " + FirstNonEmpty(options?.ManufacturingToleranceLinear, "+/-0.2 mm") + "\r\n" +
                       "   " + L("DrawingTbAngular", "ANGULAR") + ": " + FirstNonEmpty(options?.ManufacturingToleranceAngular, "+/-1 DEG");
            }

            if (normalized.StartsWith("THIS CONFIDENTIAL DRAWING IS THE PROPERTY", StringComparison.OrdinalIgnoreCase))
            {
                return FirstNonEmpty(options?.CopyrightNote, L("DrawingTbConfidential",
                    "THIS CONFIDENTIAL DRAWING IS THE PROPERTY\r\n" +
                    "OF NORTHWIND FABRICATION CO. AND SHOULD\r\n" +
                    "NOT BE USED IN ANY WAY DETRIMENTAL OR\r\n" +
                    "COPIED WITHOUT WRITTEN PERMISSION.\r\n" +
                    "(C) 2026 NORTHWIND FABRICATION CO."));
            }

            // Unrecognised text is returned unchanged, so the caller's ordinal comparison skips
            // the write.
            return text;
        }

        /// <summary>
        /// Unifies CRLF and lone CR to LF and trims the result, so that comparisons ignore platform
        /// line-ending differences; null becomes an empty string.
        /// </summary>
        private static string NormalizeTitleBlockText(string text)
        {
            return (text ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Trim();
        }

        /// <summary>
        /// Recognises a weight field by its English label or by the Turkish label, written with or
        /// without the dotless-g character, at the start of the normalized text.
        /// </summary>
        private static bool IsWeightTitleBlockText(string text)
        {
            string normalized = NormalizeTitleBlockText(text);
            return normalized.StartsWith("WEIGHT:", StringComparison.OrdinalIgnoreCase) ||
                   normalized.StartsWith("AĞIRLIK:", StringComparison.OrdinalIgnoreCase) ||
                   normalized.StartsWith("AGIRLIK:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collapses a weight string that holds the same value twice back to a single copy. It
        /// checks two patterns: a value ending in " gr" that is repeated, and a string whose two
        /// equal halves match. Anything else is returned trimmed.
        /// </summary>
        private static string NormalizeSingleWeightValue(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return value;
            }

            // Example: "1.25 gr 1.25 gr" finds " gr" at index 4, so the prefix is "1.25 gr" and
            // the remainder "1.25 gr" starts with it, giving "1.25 gr". A match at index 0 is
            // ignored.
            int gramIndex = value.IndexOf(" gr", StringComparison.OrdinalIgnoreCase);
            if (gramIndex > 0)
            {
                string prefix = value.Substring(0, gramIndex + 3).Trim();
                string remainder = value.Substring(gramIndex + 3).Trim();
                if (remainder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return prefix;
                }
            }

            // Example: "2.5kg2.5kg" has length 10, splits into "2.5kg" and "2.5kg", and collapses
            // to "2.5kg"; odd lengths skip this check.
            if (value.Length % 2 == 0)
            {
                string left = value.Substring(0, value.Length / 2).Trim();
                string right = value.Substring(value.Length / 2).Trim();
                if (left.Length > 0 && string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                {
                    return left;
                }
            }

            return value;
        }

        /// <summary>
        /// Looks up exact, case-insensitive matches of common title-block captions against the
        /// normalized text and returns the localized caption, or null when none matches.
        /// </summary>
        private static string ReplaceSimpleTitleBlockLabel(string normalized)
        {
            if (string.Equals(normalized, "FINISH:", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbFinish", "FINISH") + ":";
            }

            // Besides the two exact forms, any text containing both "DEBURR" and "SHARP" matches,
            // so reworded variants also map to the standard three-line caption.
            if (string.Equals(normalized, "DEBURR AND\nBREAK SHARP\nEDGES", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "DEBURR AND BREAK SHARP EDGES", StringComparison.OrdinalIgnoreCase) ||
                normalized.IndexOf("DEBURR", StringComparison.OrdinalIgnoreCase) >= 0 && normalized.IndexOf("SHARP", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return L("DrawingTbDeburrBreak", "DEBURR AND\r\nBREAK SHARP\r\nEDGES");
            }

            if (string.Equals(normalized, "DIMENSIONS ARE IN MILLIMETRES - DO NOT SCALE DRAWING", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbDimensionsNote", "DIMENSIONS ARE IN MILLIMETRES - DO NOT SCALE DRAWING");
            }

            if (string.Equals(normalized, "NAME", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbName", "NAME");
            }

            if (string.Equals(normalized, "SIGNATURE", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbSignature", "SIGNATURE");
            }

            if (string.Equals(normalized, "DATE", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbDate", "DATE");
            }

            if (string.Equals(normalized, "DRAWN", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbDrawn", "DRAWN");
            }

            if (string.Equals(normalized, "CHK'D", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbChecked", "CHK'D");
            }

            if (string.Equals(normalized, "APPV'D", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbApproved", "APPV'D");
            }

            if (string.Equals(normalized, "MFG", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbMfg", "MFG");
            }

            // Both spellings, with and without the trailing dot, map to the same localized
            // caption.
            if (string.Equals(normalized, "Q.A", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Q.A.", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbQa", "Q.A");
            }

            if (string.Equals(normalized, "THIRD ANGLE PROJECTION", StringComparison.OrdinalIgnoreCase))
            {
                return L("DrawingTbThirdAngle", "THIRD ANGLE PROJECTION");
            }

            return null;
        }

        /// <summary>
        /// Extracts the two numbers from "SHEET n OF m" and inserts them into the localized
        /// template; it returns null when there is no match or the lookup throws.
        /// </summary>
        private static string LocalizeSheetCounter(string text)
        {
            try
            {
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(text, @"SHEET\s+(\d+)\s+OF\s+(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    return null;
                }

                // Example: "Sheet 2 of 5" matches ignoring case, so the template's {0} becomes 2
                // and {1} becomes 5. Plain Replace is used here, not string.Format.
                return L("DrawingTbSheetOf", "SHEET {0} OF {1}")
                    .Replace("{0}", match.Groups[1].Value)
                    .Replace("{1}", match.Groups[2].Value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets note text through the typed interface first. If that throws, it retries through
        /// late binding, and a second failure is ignored so the caller continues.
        /// </summary>
        private static void TrySetNoteText(SolidWorks.Interop.sldworks.Note note, string text)
        {
            try
            {
                note.SetText(text ?? string.Empty);
            }
            catch
            {
                try
                {
                    // The dynamic call dispatches by name at run time, which gives a second route
                    // to the same method when the typed call fails.
                    dynamic dynamicNote = note;
                    dynamicNote.SetText(text ?? string.Empty);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads the view's decimal scale through late binding; it returns 0 for a null view, a
        /// read failure, or a non-positive value, so 0 means the scale is unknown.
        /// </summary>
        private static double GetViewScale(object view)
        {
            try
            {
                if (view == null)
                {
                    return 0;
                }

                dynamic dynamicView = view;
                double scale = Convert.ToDouble(dynamicView.ScaleDecimal, CultureInfo.InvariantCulture);
                return scale > 0 ? scale : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Saves the already open drawing silently. A false return and an exception are both turned
        /// into warnings on the result, when a result is given, and are never thrown.
        /// </summary>
        private static void SaveOpenDrawing(ModelDoc2 drawingModel, DrawingResult result)
        {
            if (drawingModel == null)
            {
                return;
            }

            try
            {
                int errors = 0;
                int warnings = 0;
                // The error and warning codes filled in by Save3 are included in the warning text
                // to help diagnosis.
                bool saved = drawingModel.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
                if (!saved)
                {
                    result?.AddWarning("Technical drawing post-process save warning. err=" + errors.ToString(CultureInfo.InvariantCulture) + " warn=" + warnings.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                result?.AddWarning("Technical drawing post-process save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs two collect-and-finalize passes so that runtime wrappers whose finalizers run in
        /// the first pass can also be reclaimed in the second, which releases their COM references.
        /// Exceptions are ignored.
        /// </summary>
        private static void FlushComAfterClose()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reopens a saved drawing silently, activates it and writes it out to the PDF path.
        /// Exceptions propagate to the caller, but the document is always closed and released.
        /// </summary>
        private static void SaveDrawingFileAsPdf(ISldWorks swApp, string drawingPath, string pdfPath)
        {
            ModelDoc2 doc = null;

            try
            {
                int err = 0;
                int warn = 0;
                doc = swApp.OpenDoc6(drawingPath, (int)swDocumentTypes_e.swDocDRAWING, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref err, ref warn);

                // A null document is turned into an exception carrying the OpenDoc6 error and
                // warning codes, so the failure reaches the caller instead of producing a missing
                // PDF.
                if (doc == null)
                {
                    throw new InvalidOperationException("Drawing could not be reopened for PDF export. err=" + err.ToString(CultureInfo.InvariantCulture) + " warn=" + warn.ToString(CultureInfo.InvariantCulture));
                }

                // The drawing is activated before saving so that the export works on this
                // document.
                ActivateDrawingDocument(swApp, doc, null);
                SaveModelAs(swApp, doc, pdfPath);
            }
            finally
            {
                // This runs on both success and failure, including when doc is still null because
                // the open failed.
                CloseDrawing(swApp, doc);
                ReleaseCom(doc);
            }
        }

        /// <summary>
        /// Writes a diagnostic line with the active sheet and all sheet names under the given
        /// context label; any failure, including failure to list the sheets, is swallowed.
        /// </summary>
        private static void LogActiveSheetState(DrawingDoc drawingDoc, string context)
        {
            try
            {
                string active = GetCurrentSheetName(drawingDoc);
                List<string> names = new List<string>();

                try
                {
                    Array sheets = drawingDoc.GetSheetNames() as Array;
                    if (sheets != null)
                    {
                        foreach (object s in sheets)
                        {
                            names.Add(Convert.ToString(s, CultureInfo.InvariantCulture) ?? string.Empty);
                        }
                    }
                }
                catch
                {
                }

                Logger.WriteLine("Technical drawing sheets " + context + ": active='" + active + "', all=[" + string.Join(",", names) + "]");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds a flat-pattern configuration on the source part and returns an empty string when
        /// none is found or the lookup fails. Failures are also added as warnings to the result.
        /// </summary>
        private static string DiscoverFlatPatternConfiguration(ModelDoc2 sourceModel, string activeConfiguration, DrawingResult result)
        {
            if (sourceModel == null)
            {
                return string.Empty;
            }

            try
            {
                Array configurationNames = sourceModel.GetConfigurationNames() as Array;
                if (configurationNames == null)
                {
                    return string.Empty;
                }

                List<string> allConfigs = new List<string>();
                // Blank configuration names are dropped so that they cannot match in either pass.
                foreach (object cfgObj in configurationNames)
                {
                    string c = Convert.ToString(cfgObj, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(c))
                    {
                        allConfigs.Add(c);
                    }
                }

                // Prefer a flat-pattern configuration whose name starts with the
                // active configuration name.
                if (!string.IsNullOrWhiteSpace(activeConfiguration))
                {
                    foreach (string config in allConfigs)
                    {
                        // Example: active "Default" matches "DefaultSM-FLAT-PATTERN" or
                        // "Default-Flat-Pattern", because all three spellings are accepted in this
                        // first pass.
                        if (config.StartsWith(activeConfiguration, StringComparison.OrdinalIgnoreCase) &&
                            (config.IndexOf("SM-FLAT-PATTERN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             config.IndexOf("Flat-Pattern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             config.IndexOf("FlatPattern", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            Logger.WriteLine("Technical drawing: matched flat pattern configuration '" + config + "'.");
                            return config;
                        }
                    }
                }

                // Fallback: scan all configs for the flat-pattern suffix regardless of
                // the active configuration.
                foreach (string config in allConfigs)
                {
                    // The fallback pass accepts only the "SM-FLAT-PATTERN" spelling, so a lone
                    // "Flat-Pattern" configuration unrelated to the active one is not picked.
                    if (config.IndexOf("SM-FLAT-PATTERN", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Logger.WriteLine("Technical drawing: matched flat pattern configuration '" + config + "'.");
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                result?.AddWarning("Flat pattern configuration discovery failed: " + ex.Message);
                Logger.WriteLine("Technical drawing flat config discovery: " + ex);
            }

            // An empty string signals that no flat configuration was found, which
            // ExplainFlatPatternFailure reports as a missing configuration.
            return string.Empty;
        }

        /// <summary>
        /// When the active configuration looks like a flat pattern, returns the matching formed
        /// configuration. It first strips a known suffix and looks for that exact name, then falls
        /// back to the first configuration that does not look flat. In every other case, including
        /// failure, it returns the active configuration unchanged.
        /// </summary>
        private static string ResolveFormedConfiguration(ModelDoc2 sourceModel, string activeConfiguration)
        {
            // Null models, blank names and configurations that are not flat patterns return the
            // input as is.
            if (sourceModel == null || string.IsNullOrWhiteSpace(activeConfiguration) || !LooksLikeFlatPatternConfiguration(activeConfiguration))
            {
                return activeConfiguration;
            }

            try
            {
                Array configurationNames = sourceModel.GetConfigurationNames() as Array;
                if (configurationNames == null)
                {
                    return activeConfiguration;
                }

                List<string> allConfigs = new List<string>();
                foreach (object cfgObj in configurationNames)
                {
                    string c = Convert.ToString(cfgObj, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(c))
                    {
                        allConfigs.Add(c);
                    }
                }

                // Suffixes are tried in order, each against every configuration. Example:
                // "Default-SM-FLAT-PATTERN" first gives the prefix "Default-", which matches
                // nothing; the second suffix then gives "Default", which matches.
                string[] suffixes = new[]
                {
                    "SM-FLAT-PATTERN", "-SM-FLAT-PATTERN",
                    "Flat-Pattern", "-Flat-Pattern", "FlatPattern", "-FlatPattern"
                };

                foreach (string suffix in suffixes)
                {
                    if (activeConfiguration.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        string prefix = activeConfiguration.Substring(0, activeConfiguration.Length - suffix.Length);
                        foreach (string c in allConfigs)
                        {
                            if (string.Equals(c, prefix, StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.WriteLine("Technical drawing: using formed configuration '" + c + "' instead of active flat-pattern configuration '" + activeConfiguration + "'.");
                                return c;
                            }
                        }
                    }
                }

                // Used when no stripped prefix names an existing configuration; "first" follows
                // the order in which the part reports its configuration names.
                string firstFormed = allConfigs.FirstOrDefault(n => !LooksLikeFlatPatternConfiguration(n));
                if (!string.IsNullOrWhiteSpace(firstFormed))
                {
                    Logger.WriteLine("Technical drawing: using first formed configuration '" + firstFormed + "' instead of active flat-pattern configuration '" + activeConfiguration + "'.");
                    return firstFormed;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing formed configuration resolve warning: " + ex.Message);
            }

            // Errors are logged only and the active configuration is returned, so callers always
            // receive a usable name.
            return activeConfiguration;
        }

        /// <summary>
        /// Builds the user-facing reason for a missing flat-pattern view. It distinguishes between
        /// a missing model, no flat configuration found, and the view creation call returning null.
        /// </summary>
        private static string ExplainFlatPatternFailure(ModelDoc2 sourceModel, string flatConfiguration, string activeConfiguration)
        {
            if (sourceModel == null)
            {
                return "Source part model was not available.";
            }

            if (string.IsNullOrWhiteSpace(flatConfiguration))
            {
                return "No flat-pattern configuration (e.g. SM-FLAT-PATTERN) was found on configuration '" + (activeConfiguration ?? string.Empty) + "'. Verify that the part contains an unsuppressed sheet metal flat pattern.";
            }

            return "CreateFlatPatternViewFromModelView3 returned null for configuration '" + flatConfiguration + "'. The flat pattern feature may be suppressed, the part may contain folded geometry, or the configuration may not expose a flat pattern.";
        }

        /// <summary>
        /// Places a multi-line note on the drawing that states the flat-pattern view was not
        /// created, gives the reason, and points to the DXF and the formed-part sheet.
        /// </summary>
        private static void InsertFlatPatternFallbackNote(ModelDoc2 drawingModel, string reason, DrawingResult result)
        {
            string body = "FLAT PATTERN VIEW NOT GENERATED\r\n" + reason + "\r\n\r\n" +
                          "The supplied 1:1 DXF (in mm) is the controlling flat pattern.\r\n" +
                          "Bend lines shall not be cut. See FORMED PART sheet for formed geometry.";
            // The note is positioned at X 0.14 and the shared FlatSheetCenterY; insertion problems
            // are handled through TryInsertNote and the result.
            TryInsertNote(drawingModel, body, 0.14, FlatSheetCenterY, result, 0.0028);
        }
    }
}
