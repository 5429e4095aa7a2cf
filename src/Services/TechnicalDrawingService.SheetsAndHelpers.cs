/*
 * Supplies the helpers behind the drawing export: building PDF export settings through late-bound
 * COM calls, choosing a sheet format file through a chain of fallbacks, switching and measuring
 * sheets, turning COM variant arrays into doubles, naming output files, and filling in sheet-metal
 * release data. Most members catch their own exceptions and answer with a default (null, empty
 * string, false, the A3 size or a given fallback), often with a log line, so one failing API call
 * weakens the drawing instead of aborting it. The only state they change is what callers pass in:
 * ApplySheetMetalReleaseValidation rewrites fields of the options object, and the result object
 * collects warnings and errors.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        // ================================================================
        // Helper: PDF export data
        // ================================================================
        private static object CreatePdfExportData(ISldWorks swApp, string path)
        {
            // No export data is built without an application or for a target whose extension is
            // not .pdf in any case, so other formats get null.
            if (swApp == null) return null;
            if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                // Held as dynamic so the setters below bind at run time against whatever object
                // the interop returns.
                dynamic pdfData = swApp.GetExportFileData((int)swExportDataFileType_e.swExportPdfData);
                // Each setting is tried on its own, and a failure is only logged, so the returned
                // object may carry only some of these settings.
                TrySetPdfProperty(pdfData, "ViewPdfAfterSaving", false);
                TrySetPdfProperty(pdfData, "ExportAs3D", false);
                TrySetAllPdfSheets(pdfData);
                return pdfData;
            }
            catch (Exception ex)
            {
                // A failure to get or configure the data object yields null, the same value a
                // non-PDF path gets.
                Logger.WriteLine("Technical drawing PDF export data warning: " + ex.Message);
                return null;
            }
        }

        private static void TrySetPdfProperty(dynamic pdfData, string propertyName, object value)
        {
            try
            {
                // The property is set by reflection on the runtime type; a missing property or a
                // rejected value throws into the catch and is only logged.
                Type t = pdfData.GetType();
                t.InvokeMember(propertyName, System.Reflection.BindingFlags.SetProperty, null, pdfData, new object[] { value });
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing PDF property warning (" + propertyName + "): " + ex.Message);
            }
        }

        private static void TrySetAllPdfSheets(dynamic pdfData)
        {
            int sheetsToExport = (int)swExportDataSheetsToExport_e.swExportData_ExportAllSheets;
            // Different SolidWorks interops expose either a SheetsOption property or SetSheets(option, names).
            try { pdfData.SheetsOption = sheetsToExport; return; } catch { }
            // Reached only when the SheetsOption assignment threw, whose failure is swallowed
            // silently; a null name list goes with the all-sheets option, and only this second
            // failure is logged.
            try { pdfData.SetSheets(sheetsToExport, null); } catch (Exception ex) { Logger.WriteLine("Technical drawing PDF all-sheets warning: " + ex.Message); }
        }

        private static void TrySetViewConfiguration(object view, string configuration)
        {
            // A null view or blank configuration leaves the view's current configuration
            // untouched, and a failed assignment is swallowed without a log.
            if (view == null || string.IsNullOrWhiteSpace(configuration)) return;
            try
            {
                dynamic dynamicView = view;
                dynamicView.ReferencedConfiguration = configuration;
            }
            catch { }
        }

        // ================================================================
        // Sheet format path resolution
        // ================================================================
        private static string ResolveSheetFormatPath(DrawingExportOptions options)
        {
            // Candidates are tried in a fixed order and the first that passes IsValidSheetFormat
            // wins: the explicit format, the template path, a format beside the template, named
            // formats for the paper, two fixed constants, then a recursive search. An empty string
            // means none was found.
            if (options != null && IsValidSheetFormat(options.SheetFormatPath)) return options.SheetFormatPath;
            // The template path counts only if it is itself a .slddrt file; any other extension
            // falls through to the search beside it.
            if (options != null && IsValidSheetFormat(options.DrawingTemplatePath)) return options.DrawingTemplatePath;
            string paper = ResolvePaperName(options);
            string near = FindSheetFormatNearDrawingTemplate(options != null ? options.DrawingTemplatePath : null, paper);
            if (IsValidSheetFormat(near)) return near;
            string flat2dxf = FindFlat2DxfSheetFormat(paper);
            if (IsValidSheetFormat(flat2dxf)) return flat2dxf;
            if (IsValidSheetFormat(Flat2DxfA3SheetFormatPath)) return Flat2DxfA3SheetFormatPath;
            if (IsValidSheetFormat(ProvenA3SheetFormatPath)) return ProvenA3SheetFormatPath;
            string preferred = FindPreferredSheetFormat(paper);
            return IsValidSheetFormat(preferred) ? preferred : string.Empty;
        }

        private static bool IsValidSheetFormat(string path)
        {
            // Valid means non-blank, an existing file (a folder fails File.Exists) and a .slddrt
            // extension in any case.
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) &&
                   string.Equals(Path.GetExtension(path), ".slddrt", StringComparison.OrdinalIgnoreCase);
        }

        private static string FindSheetFormatNearDrawingTemplate(string drawingTemplatePath, string paper)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(drawingTemplatePath)) return string.Empty;
                string dir = Path.GetDirectoryName(drawingTemplatePath);
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return string.Empty;
                // A blank paper name defaults to A3; otherwise it is upper-cased, so "a4" builds
                // names like "A4 Drawing.slddrt".
                paper = string.IsNullOrWhiteSpace(paper) ? "A3" : paper.ToUpperInvariant();
                // Names for the requested paper come first, then fixed A3 names, so with paper
                // "A4" and only "A3 Drawing.slddrt" in the folder the A3 format is returned.
                string[] candidates = new[]
                {
                    paper + " Drawing FAB DXF LTD.slddrt",
                    paper + " Drawing DXF LTD.slddrt",
                    paper + " Drawing.slddrt",
                    "A3 Drawing FAB DXF LTD.slddrt",
                    "A3 Drawing DXF LTD.slddrt",
                    "A3 Drawing.slddrt"
                };
                foreach (string c in candidates)
                {
                    string p = Path.Combine(dir, c);
                    if (File.Exists(p)) return p;
                }
                // Last resort: any .slddrt in the folder, taking the first one GetFiles lists
                // whatever its paper size.
                string[] found = Directory.GetFiles(dir, "*.slddrt");
                return found.Length > 0 ? found[0] : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string FindFlat2DxfSheetFormat(string paper)
        {
            // Unlike the search beside the template there are no A3 fallback names here, so a
            // paper with no matching file returns empty and ResolveSheetFormatPath moves on to its
            // fixed paths.
            paper = string.IsNullOrWhiteSpace(paper) ? "A3" : paper.ToUpperInvariant();
            string[] roots = new[]
            {
                SolidWorksDrawingExporter.GetBundledTemplateDirectory(),
                @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\lang\turkish\sheetformat\flat2dxf",
                @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\templates\flat2dxf"
            };
            string[] fileNames = new[]
            {
                paper + " Drawing FAB DXF LTD.slddrt",
                paper + " Drawing DXF LTD.slddrt",
                paper + " Drawing.slddrt"
            };
            // Roots form the outer loop, so the bundled directory wins: a plain "A4
            // Drawing.slddrt" there beats an "A4 Drawing FAB DXF LTD.slddrt" in a later root.
            foreach (string root in roots)
            {
                // Missing roots are skipped rather than treated as errors.
                if (!Directory.Exists(root)) continue;
                foreach (string fileName in fileNames)
                {
                    string candidate = Path.Combine(root, fileName);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return string.Empty;
        }

        private static string FindPreferredSheetFormat(string paper)
        {
            // The installed folder is searched only when the bundled directory yields no valid
            // format.
            string bundled = FindPreferredSheetFormatInRoot(SolidWorksDrawingExporter.GetBundledTemplateDirectory(), paper);
            if (IsValidSheetFormat(bundled)) return bundled;
            return FindPreferredSheetFormatInRoot(@"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\lang\turkish\sheetformat", paper);
        }

        private static string FindPreferredSheetFormatInRoot(string root, string paper)
        {
            try
            {
                // Paper is normalised the same way as in the other lookups, and any IO error, such
                // as an unreadable subfolder during the recursive scan, ends the whole search with
                // an empty string.
                if (!Directory.Exists(root)) return string.Empty;
                paper = string.IsNullOrWhiteSpace(paper) ? "A3" : paper.ToUpperInvariant();
                // Three recursive passes of falling specificity; each pass takes the first match
                // listed, and the last accepts any .slddrt of any paper size.
                string[] found = Directory.GetFiles(root, paper + " Drawing FAB DXF LTD.slddrt", SearchOption.AllDirectories);
                if (found.Length > 0) return found[0];
                found = Directory.GetFiles(root, paper + " Drawing DXF LTD.slddrt", SearchOption.AllDirectories);
                if (found.Length > 0) return found[0];
                found = Directory.GetFiles(root, "*.slddrt", SearchOption.AllDirectories);
                return found.Length > 0 ? found[0] : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static bool ActivateSheet(DrawingDoc drawingDoc, string sheetName)
        {
            // Without a result object a failed activation is only logged, never reported as a
            // warning.
            return ActivateSheet(drawingDoc, sheetName, null);
        }

        private static bool ActivateSheet(DrawingDoc drawingDoc, string sheetName, DrawingResult result)
        {
            // A null document or blank name fails at once, with no log and no warning.
            if (drawingDoc == null || string.IsNullOrWhiteSpace(sheetName)) return false;
            // Up to three attempts; success is judged by reading back the current sheet name
            // (compared case-insensitively), not by the call's own return value, which is only
            // logged.
            for (int i = 0; i < 3; i++)
            {
                bool callOk = false;
                try { callOk = drawingDoc.ActivateSheet(sheetName); }
                catch (Exception ex) { Logger.WriteLine("Technical drawing ActivateSheet '" + sheetName + "' threw: " + ex.Message); }
                string active = GetCurrentSheetName(drawingDoc);
                bool matches = !string.IsNullOrWhiteSpace(active) && string.Equals(active, sheetName, StringComparison.OrdinalIgnoreCase);
                Logger.WriteLine("Technical drawing ActivateSheet attempt " + (i + 1) + ": requested='" + sheetName + "' callOk=" + callOk + " active='" + active + "'.");
                if (matches) return true;
                // A forced rebuild and redraw run between attempts, and also after the third miss,
                // before the warning is added.
                try
                {
                    ModelDoc2 model = drawingDoc as ModelDoc2;
                    if (model != null) { model.ForceRebuild3(false); model.GraphicsRedraw2(); }
                }
                catch { }
            }
            // The warning names both the requested and the still-active sheet; the method returns
            // false either way.
            if (result != null) result.AddWarning("Sheet activation failed for '" + sheetName + "'. Active sheet remained '" + GetCurrentSheetName(drawingDoc) + "'.");
            return false;
        }

        private static string GetCurrentSheetName(DrawingDoc drawingDoc)
        {
            try
            {
                // No current sheet, a null name or a failed call all give an empty string, which
                // ActivateSheet counts as a mismatch.
                Sheet sheet = drawingDoc.GetCurrentSheet() as Sheet;
                return sheet != null ? (sheet.GetName() ?? string.Empty) : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static void GetSheetSize(DrawingDoc drawingDoc, out double width, out double height)
        {
            // Defaults are assigned before the try so both out values hold the A3 size even when
            // the COM call throws.
            width = A3WidthMeters; height = A3HeightMeters;
            try
            {
                // Dynamic so GetSize with its ref arguments binds at run time; the values are
                // compared in the same units as the A3 constants.
                dynamic sheet = drawingDoc.GetCurrentSheet();
                double actualWidth = 0.0, actualHeight = 0.0;
                sheet.GetSize(ref actualWidth, ref actualHeight);
                // A size is taken only when both sides exceed 0.05; a failed call, a zero size or
                // a tiny size keeps the A3 defaults, so callers always get usable dimensions.
                if (actualWidth > 0.05 && actualHeight > 0.05) { width = actualWidth; height = actualHeight; }
            }
            catch (Exception ex) { Logger.WriteLine("Technical drawing sheet size warning: " + ex.Message); }
        }

        private static double[] ToDoubleArray(object value)
        {
            double[] doubles = value as double[];
            if (doubles != null) return doubles;
            object[] objArray = value as object[];
            if (objArray != null)
            {
                double[] result = new double[objArray.Length];
                for (int i = 0; i < objArray.Length; i++)
                    result[i] = Convert.ToDouble(objArray[i], CultureInfo.InvariantCulture);
                return result;
            }
            Array arr = value as Array;
            if (arr != null)
            {
                double[] result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                    result[i] = Convert.ToDouble(arr.GetValue(i), CultureInfo.InvariantCulture);
                return result;
            }
            return null;
        }

        private static string BuildOutputBaseName(string modelPath, DrawingExportOptions options)
        {
            // Precedence is drawing number, then part number, then the model file name; with a
            // blank drawing number and part number "BR-100" the stem is "BR-100", and with all
            // three blank it becomes "Drawing".
            return SanitizeFileStem(FirstNonEmpty(
                options != null ? options.DrawingNumber : null,
                options != null ? options.PartNumber : null,
                Path.GetFileNameWithoutExtension(modelPath)));
        }

        private static string SanitizeFileStem(string value)
        {
            // Each character invalid in a file name becomes an underscore, so "A/B:1" turns into
            // "A_B_1".
            StringBuilder sb = new StringBuilder(string.IsNullOrWhiteSpace(value) ? "Drawing" : value.Trim());
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid) sb.Replace(c, '_');
            return sb.ToString().Trim();
        }

        // ================================================================
        // Sheet metal validation / notes / release status
        // ================================================================
        private static void ApplySheetMetalReleaseValidation(ModelDoc2 sourceModel, DrawingExportOptions options, bool sheetMetal, DrawingResult result)
        {
            // Nothing changes unless options exist and the part is sheet metal.
            if (options == null || !sheetMetal) return;
            // A material in the options wins over the model's, and it is written back only when
            // the resolver does not see it as a placeholder.
            string material = FirstNonEmpty(options.Material, ReadMaterial(sourceModel));
            if (!SheetMetalReleaseStatusResolver.IsMissingProductionValue(material)) options.Material = material;
            // Thickness is read from the model only when the options hold zero or less, and a
            // model reading of zero leaves it as it was.
            if (options.ThicknessMm <= 0d)
            {
                double thickness = ReadSheetMetalThicknessMm(sourceModel);
                if (thickness > 0d) options.ThicknessMm = thickness;
            }
            SheetMetalReleaseStatusResolver.Result decision = SheetMetalReleaseStatusResolver.Resolve(
                material,
                options.ThicknessMm,
                options.Revision,
                options.PartNumber,
                !string.Equals(options.ReleaseStatus, "FOR REVIEW", StringComparison.OrdinalIgnoreCase));
            // With data missing, the resolver's status replaces whatever status was set; otherwise
            // a set status is kept and the resolver's only fills a blank one.
            options.ReleaseStatus = decision.HasMissingProductionData
                ? decision.Status
                : FirstNonEmpty(options.ReleaseStatus, decision.Status);
            // The warning and log line are produced only on the missing-data path.
            if (!decision.HasMissingProductionData) return;
            string message = "Sheet metal drawing is marked '" + options.ReleaseStatus +
                             "' because required production data is missing: " + string.Join(", ", decision.MissingFields) + ".";
            if (result != null) result.AddWarning(message);
            Logger.WriteLine("Technical drawing release validation: " + message);
        }

        private static bool IsFirstAngleProjection(DrawingExportOptions options)
        {
            // Any projection text containing "First" in any case counts as first angle; null
            // options or a null value mean third angle.
            string value = options != null ? options.ProjectionType ?? string.Empty : string.Empty;
            return value.IndexOf("First", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ResolveProjectionLabel(DrawingExportOptions options)
        {
            return IsFirstAngleProjection(options) ? "First Angle" : "Third Angle";
        }

        private static string ResolveReleaseStatus(DrawingExportOptions options)
        {
            // A blank or missing status becomes "FOR REVIEW"; a set one is returned trimmed.
            return FirstNonEmpty(options != null ? options.ReleaseStatus : null, "FOR REVIEW");
        }

        private static bool IsMissingProductionValue(string value)
        {
            // Blank counts as missing, as do "-" and any text containing "not specified" or
            // "unspecified" in any case.
            if (string.IsNullOrWhiteSpace(value)) return true;
            string normalized = value.Trim();
            return string.Equals(normalized, "-", StringComparison.OrdinalIgnoreCase) ||
                   normalized.IndexOf("not specified", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("<not specified>", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("unspecified", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Returns the first non-blank value trimmed, or an empty string when every value is
            // blank.
            foreach (string value in values)
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return string.Empty;
        }

        private static string L(string key, string fallback)
        {
            try
            {
                // The fallback is used when the lookup throws, returns blank, or returns the key
                // itself, which is treated as an untranslated entry.
                string value = Localization.LocalizationManager.T(key);
                return string.IsNullOrWhiteSpace(value) || string.Equals(value, key, StringComparison.Ordinal) ? fallback : value;
            }
            catch { return fallback; }
        }

        private static string TranslateViewLabel(string label)
        {
            // Only these five labels are translated, matched in any case; any other label,
            // including null, comes back unchanged.
            if (string.Equals(label, "LEFT VIEW", StringComparison.OrdinalIgnoreCase)) return L("DrawingViewLeft", "LEFT VIEW");
            if (string.Equals(label, "RIGHT VIEW", StringComparison.OrdinalIgnoreCase)) return L("DrawingViewRight", "RIGHT VIEW");
            if (string.Equals(label, "ISOMETRIC VIEW", StringComparison.OrdinalIgnoreCase)) return L("DrawingViewIsometric", "ISOMETRIC VIEW");
            if (string.Equals(label, "BOTTOM VIEW", StringComparison.OrdinalIgnoreCase)) return L("DrawingViewBottom", "BOTTOM VIEW");
            if (string.Equals(label, "DEVELOPMENT VIEW", StringComparison.OrdinalIgnoreCase)) return L("DrawingViewDevelopment", "DEVELOPMENT VIEW");
            return label;
        }

        private static T SafeCall<T>(Func<T> action, T fallback)
        {
            // Any exception is swallowed without a log and the fallback is returned.
            try { return action(); }
            catch { return fallback; }
        }

        private static DrawingResult Fail(DrawingResult result, string message)
        {
            // Marks the result failed, records the message both as its message and as an error,
            // and returns the same object so callers can return it directly.
            result.Success = false;
            result.Message = message;
            result.AddError(message);
            return result;
        }

        private static void Rebuild(ModelDoc2 model)
        {
            // Any failure is swallowed, including the one a null model raises.
            try { model.ForceRebuild3(false); model.GraphicsRedraw2(); } catch { }
        }

        private static void CloseDrawing(ISldWorks swApp, ModelDoc2 drawingModel)
        {
            if (swApp == null || drawingModel == null) return;
            // The document is closed by its title, so a blank title leaves it open, and a failed
            // close is swallowed.
            try { string title = drawingModel.GetTitle(); if (!string.IsNullOrWhiteSpace(title)) swApp.CloseDoc(title); }
            catch { }
        }
    }
}
