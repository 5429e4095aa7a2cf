/*
 * Reads material and sheet-metal thickness from a SolidWorks model, writes text custom properties,
 * and saves, checks and names the output drawing files. Material and thickness are first looked up
 * in custom properties under several spellings, checking the active configuration and then the
 * document level. When those give nothing usable, material falls back to the model's own material
 * name, and thickness falls back to a depth-first walk of the feature tree for a sheet-metal
 * definition. The save helpers count a save as good only if the file also exists with enough
 * bytes, and they try a second save call before throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SwConst = SolidWorks.Interop.swconst;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        private static string ReadMaterial(ModelDoc2 modelDoc)
        {
            try
            {
                // The spellings are tried in the order written, so an English-named property wins
                // over a Turkish-named one when both are filled.
                string propertyMaterial = FirstNonEmpty(
                    ReadCustomProperty(modelDoc, "Material"),
                    ReadCustomProperty(modelDoc, "MATERIAL"),
                    ReadCustomProperty(modelDoc, "Malzeme"),
                    ReadCustomProperty(modelDoc, "MALZEME"));
                // A property value that the resolver treats as missing is ignored, and the
                // material name applied to the model is used instead.
                if (!SheetMetalReleaseStatusResolver.IsMissingProductionValue(propertyMaterial))
                    return propertyMaterial;

                string cfg = GetActiveConfigurationName(modelDoc);
                string material = string.Empty;
                // Only the returned name is used. The out argument is filled by the call but never
                // read afterwards.
                string value = ((dynamic)modelDoc).GetMaterialPropertyName2(cfg, out material);
                // "-" is the placeholder for no material, both here and when any step throws.
                return string.IsNullOrWhiteSpace(value) ? "-" : value;
            }
            catch { return "-"; }
        }

        // -------- Thickness helpers --------

        private static double ReadSheetMetalThicknessMm(ModelDoc2 modelDoc)
        {
            // ParseThickness returns 0 for an empty or unparsable value, so FirstPositive moves on
            // to the next spelling. The first positive value ends the search.
            double thickness =
                FirstPositive(
                    ParseThickness(ReadCustomProperty(modelDoc, "Thickness")),
                    ParseThickness(ReadCustomProperty(modelDoc, "THICKNESS")),
                    ParseThickness(ReadCustomProperty(modelDoc, "Sheet Thickness")),
                    ParseThickness(ReadCustomProperty(modelDoc, "SHEET_THICKNESS")),
                    ParseThickness(ReadCustomProperty(modelDoc, "Sac Kalınlığı")),
                    ParseThickness(ReadCustomProperty(modelDoc, "SAC_KALINLIGI")));

            // Only when no property yields a positive number is the feature tree inspected.
            if (thickness > 0) return thickness;

            try
            {
                // The loop visits top-level features in tree order, and each one is searched
                // recursively through its sub-features. The first positive thickness found
                // anywhere is returned.
                Feature feat = modelDoc.FirstFeature() as Feature;
                while (feat != null)
                {
                    double value = TryReadThicknessFromFeatureRecursive(feat, modelDoc);
                    if (value > 0) return value;
                    feat = feat.GetNextFeature() as Feature;
                }
            }
            catch (Exception ex) { Logger.WriteLine("Technical drawing thickness read warning: " + ex.Message); }

            return 0;
        }

        /// <summary>
        /// Performs a depth-first search: the feature itself is checked before its sub-features,
        /// and each sub-feature's own children are searched before its next sibling. Any exception
        /// while walking sub-features ends that branch with 0.
        /// </summary>
        private static double TryReadThicknessFromFeatureRecursive(Feature feature, ModelDoc2 modelDoc)
        {
            if (feature == null) return 0;

            double value = TryReadThicknessFromFeature(feature, modelDoc);
            if (value > 0) return value;

            try
            {
                Feature sub = feature.GetFirstSubFeature() as Feature;
                while (sub != null)
                {
                    value = TryReadThicknessFromFeatureRecursive(sub, modelDoc);
                    if (value > 0) return value;
                    sub = sub.GetNextSubFeature() as Feature;
                }
            }
            catch { }

            return 0;
        }

        private static double TryReadThicknessFromFeature(Feature feature, ModelDoc2 modelDoc)
        {
            try
            {
                // The type-name check is a case-insensitive substring match, so any type name
                // containing "SheetMetal" or "BaseFlange" qualifies.
                string typeName = feature.GetTypeName2() ?? string.Empty;
                bool isSheetMetal =
                    typeName.IndexOf("SheetMetal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("BaseFlange", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("SMBaseFlange", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isSheetMetal) return 0;

                object rawDefinition = feature.GetDefinition();
                if (rawDefinition == null) return 0;

                // The typed sheet-metal interface is tried first. Selection access is requested
                // before Thickness is read and released afterwards, and a failure in either call
                // is ignored so that the read still happens.
                var smData = rawDefinition as SheetMetalFeatureData;
                if (smData != null)
                {
                    try { smData.AccessSelections(modelDoc, null); } catch { }
                    double value = NormalizeThickness(smData.Thickness);
                    try { smData.ReleaseSelectionAccess(); } catch { }
                    return value;
                }

                // Definitions that do not cast are read late-bound. If the object has no Thickness
                // member, the exception reaches the outer catch and 0 is returned.
                dynamic dynDef = rawDefinition;
                try { dynDef.AccessSelections(modelDoc, null); } catch { }
                double thicknessMm = NormalizeThickness(Convert.ToDouble(dynDef.Thickness, CultureInfo.InvariantCulture));
                try { dynDef.ReleaseSelectionAccess(); } catch { }

                return thicknessMm;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Values below 0.1 are multiplied by 1000 and the result is rounded to three decimals. For
        /// example, 0.0015 becomes 1.5 and 3.0 stays 3.0. Zero and negative inputs give 0.
        /// </summary>
        private static double NormalizeThickness(double value)
        {
            if (value <= 0) return 0;
            return Math.Round(value < 0.1 ? value * 1000.0 : value, 3);
        }

        private static double ParseThickness(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            // Units and other text are dropped before parsing, so "2,5 mm" becomes "2,5" and then
            // "2.5", which parses to 2.5. "1.000,5" becomes "1.000.5", which fails to parse and
            // gives 0.
            string normalized = new string(text.Where(ch => char.IsDigit(ch) || ch == '.' || ch == ',').ToArray());
            normalized = normalized.Replace(',', '.');
            double value;
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0
                ? value : 0;
        }

        /// <summary>
        /// A null array behaves like an empty one. If no value is positive, the result is 0.
        /// </summary>
        private static double FirstPositive(params double[] values)
        {
            foreach (double value in values ?? new double[0])
                if (value > 0) return value;
            return 0.0;
        }

        // -------- Custom property helpers --------

        private static string ReadCustomProperty(ModelDoc2 modelDoc, string propertyName)
        {
            if (modelDoc == null || string.IsNullOrWhiteSpace(propertyName)) return string.Empty;

            // The active configuration's property takes precedence. The document-level manager,
            // addressed by an empty configuration name, is consulted only when the first lookup
            // gives blank text.
            string cfg = GetActiveConfigurationName(modelDoc);
            string value = ReadCustomPropertyFromManager(modelDoc, cfg, propertyName);
            if (!string.IsNullOrWhiteSpace(value)) return value;

            return ReadCustomPropertyFromManager(modelDoc, string.Empty, propertyName);
        }

        private static string ReadCustomPropertyFromManager(ModelDoc2 modelDoc, string configuration, string propertyName)
        {
            try
            {
                dynamic propertyManager = modelDoc.Extension.get_CustomPropertyManager(configuration ?? string.Empty);
                string valueOut = string.Empty;
                string resolvedValueOut = string.Empty;
                bool wasResolved = false;
                bool linkToProperty = false;
                // The false argument asks Get6 not to use a cached value.
                propertyManager.Get6(propertyName, false, out valueOut, out resolvedValueOut, out wasResolved, out linkToProperty);
                // The resolved value, with any expression already evaluated, is preferred over the
                // raw text.
                return FirstNonEmpty(resolvedValueOut, valueOut);
            }
            catch { return string.Empty; }
        }

        private static void SetProperty(object propertyManager, string name, string value)
        {
            // Add3 with the replace option overwrites an existing value. The return inside the try
            // means Set2 runs only when Add3 throws.
            try { ((dynamic)propertyManager).Add3(name, (int)SwConst.swCustomInfoType_e.swCustomInfoText, value ?? string.Empty, (int)SwConst.swCustomPropertyAddOption_e.swCustomPropertyReplaceValue); return; } catch { }
            try { ((dynamic)propertyManager).Set2(name, value ?? string.Empty); } catch { }
        }

        private static void SetPropertyVariants(object propertyManager, string value, params string[] names)
        {
            // Writes the same value under every given name, so readers using any of the spellings
            // see it.
            foreach (string name in names ?? new string[0])
                SetProperty(propertyManager, name, value);
        }

        // -------- Save helpers --------

        private static void SaveNativeDrawing(ModelDoc2 model, string path)
        {
            // The target folder is created first so that the save does not fail on a missing
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            int errors = 0;
            int warnings = 0;
            bool saveOk = false;

            try
            {
                saveOk = model.Extension.SaveAs(
                    path,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    null,
                    ref errors,
                    ref warnings);
                Logger.WriteLine("Technical drawing SLDDRW Extension.SaveAs: ok=" + saveOk +
                    " err=" + errors + " warn=" + warnings);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing SLDDRW Extension.SaveAs warning: " + ex.Message);
            }

            // A save reported as successful is still retried with SaveAs4 when the file is missing
            // or 4096 bytes or smaller.
            if (!saveOk || !IsUsableFile(path))
            {
                try
                {
                    int e2 = 0, w2 = 0;
                    saveOk = model.SaveAs4(
                        path,
                        (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                        ref e2, ref w2);
                    errors = e2; warnings = w2;
                    Logger.WriteLine("Technical drawing SLDDRW SaveAs4 fallback: ok=" + saveOk +
                        " err=" + errors + " warn=" + warnings);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Technical drawing SLDDRW SaveAs4 warning: " + ex.Message);
                }
            }

            // After both attempts, failure is thrown with the error and warning codes from the
            // last attempt that ran.
            if (!saveOk || !IsUsableFile(path))
                throw new InvalidOperationException("SLDDRW save failed for " + path +
                    " err=" + errors + " warn=" + warnings);
        }

        /// <summary>
        /// Reopens the saved drawing silently and read-only to confirm that SolidWorks can load it
        /// as a drawing. Only an exception adds a warning to the result; a null model or a
        /// non-drawing type just logs and returns false.
        /// </summary>
        private static bool VerifySlddrwOpens(ISldWorks swApp, string slddrwPath, SheetMetalDxfExporter.Models.DrawingResult result)
        {
            if (swApp == null || string.IsNullOrWhiteSpace(slddrwPath) || !File.Exists(slddrwPath))
                return false;

            ModelDoc2 model = null;
            int err = 0;
            int warn = 0;
            try
            {
                model = swApp.OpenDoc6(
                    slddrwPath,
                    (int)swDocumentTypes_e.swDocDRAWING,
                    (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly),
                    string.Empty,
                    ref err,
                    ref warn);

                if (model == null)
                {
                    Logger.WriteLine("Technical drawing SLDDRW verify open failed: err=" + err + " warn=" + warn);
                    return false;
                }

                if (!(model is DrawingDoc))
                {
                    Logger.WriteLine("Technical drawing SLDDRW verify failed: not a DrawingDoc.");
                    return false;
                }

                Logger.WriteLine("Technical drawing SLDDRW verified openable: " + slddrwPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing SLDDRW verify exception: " + ex.Message);
                result?.AddWarning("SLDDRW verify exception: " + ex.Message);
                return false;
            }
            finally
            {
                if (model != null)
                {
                    // The finally block closes the document by its title and releases the COM
                    // reference on every path where a model was opened, including the failure
                    // returns.
                    try { swApp.CloseDoc(model.GetTitle()); } catch { }
                    ReleaseCom(model);
                }
            }
        }

        /// <summary>
        /// Cleanup failures are logged rather than thrown.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing file cleanup warning (" + path + "): " + ex.Message);
            }
        }

        private static void SaveModelAs(ISldWorks swApp, ModelDoc2 model, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int err = 0, warn = 0;
            // The export data built for this path is passed to SaveAs.
            object data = CreatePdfExportData(swApp, path);
            // Here success needs only a true return, an existing file and a non-zero length, a
            // lower bar than IsUsableFile.
            if (!model.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent, data, ref err, ref warn)
                || !File.Exists(path) || new FileInfo(path).Length <= 0)
                throw new InvalidOperationException("SaveAs failed for " + path + " err=" + err + " warn=" + warn);
        }

        private static bool IsUsableFile(string path)
        {
            try
            {
                // Files of 4096 bytes or fewer count as unusable, and so does any I/O exception.
                return File.Exists(path) && new FileInfo(path).Length > 4096;
            }
            catch { return false; }
        }

        private static string GetAvailableOutputPath(string path)
        {
            // A null or whitespace path, or a path that does not exist yet, is returned unchanged.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return path;
            string directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            // When report.pdf exists, the candidates are report_001.pdf, report_002.pdf and so on,
            // up to _999.
            for (int i = 1; i < 1000; i++)
            {
                string candidate = Path.Combine(directory, fileName + "_" + i.ToString("000", CultureInfo.InvariantCulture) + extension);
                if (!File.Exists(candidate)) return candidate;
            }
            // Once all 999 numbered names are taken, a local timestamp suffix is used without
            // checking whether that name exists.
            return Path.Combine(directory, fileName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + extension);
        }
    }
}
