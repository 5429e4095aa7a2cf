/*
 * Creates and prepares SolidWorks drawing documents for sheet-metal export. It picks a .drwdot
 * template, sizes the sheet from the paper options, opens a new drawing, and falls back to another
 * template when the result is not a drawing. Template candidates come from the configured path,
 * the application's default, a paper-specific template and a disk search, and each must pass the
 * same existence-and-extension check. Sheet size comes from a normalized paper name plus the
 * orientation, and is passed in meters to the template and document calls. Smaller helpers turn on
 * bend display in a flat-pattern view, collect third-angle views, activate the drawing and rebuild
 * a model in a configuration, and most of them turn COM failures into warnings or swallow them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SW = global::SolidWorks.Interop.sldworks;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        /// <summary>
        /// Turns on bend notes through late binding, then tries several property names for bend
        /// lines, then rebuilds the drawing so the change shows. If setting the bend-notes property
        /// throws, the remaining steps and the rebuild are skipped.
        /// </summary>
        private static void TryShowFlatPatternBendInformation(SW.ModelDoc2 drawingModel, object view)
        {
            try
            {
                dynamic dynamicView = view;

                dynamicView.ShowSheetMetalBendNotes = true;

                // Each name goes through the reflection helper, so a name the view lacks fails on
                // its own without stopping the others.
                TrySetDynamicBool(dynamicView, "ShowSheetMetalBendLines", true);
                TrySetDynamicBool(dynamicView, "ShowBendLines", true);
                TrySetDynamicBool(dynamicView, "DisplayBendLines", true);

                drawingModel.ForceRebuild3(false);
            }
            catch
            {
                // Sessiz gecilir.
            }
        }

        // Dinamik COM property icin guvenli helper.
        private static void TrySetDynamicBool(object target, string propertyName, bool value)
        {
            try
            {
                // SetProperty makes InvokeMember assign the named public property. On a COM object
                // the name is resolved at run time, so an unknown name throws and the catch
                // absorbs it.
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty;

                target.GetType().InvokeMember(
                    propertyName,
                    flags,
                    null,
                    target,
                    new object[] { value });
            }
            catch
            {
                // Sessiz gecilir.
            }
        }

        /// <summary>
        /// Asks SolidWorks to create third-angle views of the model, then appends every non-null
        /// item from each sheet's view array to createdViews, each named "Fallback". A false return
        /// or any exception is recorded as a warning on the result.
        /// </summary>
        private static void TryCreateThirdAngleFallback(DrawingDoc drawingDoc, string modelPath, List<DrawingViewInfo> createdViews, DrawingResult result)
        {
            try
            {
                dynamic dynamicDrawing = drawingDoc;
                if (!dynamicDrawing.Create3rdAngleViews2(modelPath))
                {
                    result?.AddWarning("Third-angle fallback did not create drawing views.");
                    return;
                }

                // GetViews yields an outer array holding one inner array per sheet. The two casts
                // skip any level that is not an array.
                object[] viewData = drawingDoc.GetViews() as object[];
                if (viewData == null)
                {
                    return;
                }

                foreach (object sheetView in viewData)
                {
                    object[] modelViews = sheetView as object[];
                    if (modelViews == null)
                    {
                        continue;
                    }

                    foreach (object item in modelViews)
                    {
                        if (item == null)
                        {
                            continue;
                        }

                        createdViews.Add(new DrawingViewInfo { Name = "Fallback", View = item });
                    }
                }
            }
            catch (Exception ex)
            {
                result?.AddWarning("Third-angle fallback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first non-null entry whose IsFlatPattern is true, or null if there is none.
        /// A null sequence is treated as empty.
        /// </summary>
        private static DrawingViewInfo FindFlatSlot(IEnumerable<DrawingViewInfo> views)
        {
            foreach (DrawingViewInfo info in views ?? new DrawingViewInfo[0])
            {
                if (info != null && info.IsFlatPattern)
                {
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries templatePath first. If that yields nothing or a document that is not a drawing, it
        /// retries once with the application's default drawing template. It returns a drawing
        /// model, or returns null after recording an error.
        /// </summary>
        private static SW.ModelDoc2 CreateDrawing(
            ISldWorks swApp,
            string templatePath,
            DrawingExportOptions options,
            DrawingResult result)
        {
            SW.ModelDoc2 drawingModel = TryNewDrawingFromTemplate(swApp, templatePath, options, result);
            if (IsDrawingDoc(drawingModel))
            {
                return drawingModel;
            }

            if (drawingModel != null)
            {
                // The non-drawing document is closed by its title and its COM reference released
                // before the retry, so it does not stay open in the session.
                Logger.WriteLine("Technical drawing: NewDocument returned non-drawing model from template '" + (templatePath ?? string.Empty) + "', closing and retrying.");
                try
                {
                    swApp.CloseDoc(drawingModel.GetTitle());
                }
                catch
                {
                }

                ReleaseCom(drawingModel);
                drawingModel = null;
            }

            // The default template must also exist and end in .drwdot. Otherwise the retry is
            // skipped and the method goes straight to the error.
            string fallbackTemplate = GetDefaultDrawingTemplate(swApp, options);
            if (IsValidDrawingDocumentTemplate(fallbackTemplate))
            {
                drawingModel = TryNewDrawingFromTemplate(swApp, fallbackTemplate, options, result);
                if (IsDrawingDoc(drawingModel))
                {
                    return drawingModel;
                }

                if (drawingModel != null)
                {
                    try
                    {
                        swApp.CloseDoc(drawingModel.GetTitle());
                    }
                    catch
                    {
                    }

                    ReleaseCom(drawingModel);
                    drawingModel = null;
                }
            }

            result?.AddError("No valid .drwdot drawing template could be located. Configure a valid drawing template path in Settings.");
            return null;
        }

        private static SW.ModelDoc2 TryNewDrawingFromTemplate(
            ISldWorks swApp,
            string templatePath,
            DrawingExportOptions options,
            DrawingResult result)
        {
            // An invalid path returns null without a warning; only an exception from NewDocument
            // is reported.
            if (!IsValidDrawingDocumentTemplate(templatePath))
            {
                return null;
            }

            try
            {
                double width;
                double height;
                ResolveSheetSize(options, out width, out height);
                // Custom-template mode takes the sheet width and height in meters. The cast yields
                // null if the returned object is not a ModelDoc2.
                return swApp.NewDocument(templatePath, (int)swDwgTemplates_e.swDwgTemplateCustom, width, height) as SW.ModelDoc2;
            }
            catch (Exception ex)
            {
                result?.AddWarning("Drawing template creation failed for '" + templatePath + "': " + ex.Message);
                Logger.WriteLine("Technical drawing NewDocument failure: " + ex.ToString());
                return null;
            }
        }

        private static bool IsDrawingDoc(SW.ModelDoc2 model)
        {
            // Type test on the COM object: only drawing documents implement DrawingDoc, while part
            // and assembly models do not.
            return model is SW.DrawingDoc;
        }

        /// <summary>
        /// Returns the first source that passes IsValidDrawingDocumentTemplate, checked in this
        /// order: the configured path, the application default, the paper-specific template, then
        /// any .drwdot on disk. If none qualifies, it returns an empty string and adds a warning.
        /// </summary>
        private static string ResolveDrawingTemplate(ISldWorks swApp, DrawingExportOptions options, DrawingResult result)
        {
            if (options != null && IsValidDrawingDocumentTemplate(options.DrawingTemplatePath))
            {
                return options.DrawingTemplatePath;
            }

            string preferredTemplatePath = GetDefaultDrawingTemplate(swApp, options);
            if (IsValidDrawingDocumentTemplate(preferredTemplatePath))
            {
                return preferredTemplatePath;
            }

            string paperTemplatePath = SolidWorksDrawingExporter.GetPreferredTemplatePath(ResolvePaperName(options));
            if (IsValidDrawingDocumentTemplate(paperTemplatePath))
            {
                return paperTemplatePath;
            }

            string drwdotFallback = FindAnyDrwdot();
            if (IsValidDrawingDocumentTemplate(drwdotFallback))
            {
                return drwdotFallback;
            }

            result?.AddWarning("No .drwdot drawing template was found. Drawing creation will fail unless one is configured.");
            return string.Empty;
        }

        private static string FindAnyDrwdot()
        {
            // Roots are searched in order with the bundled template folder first, and the search
            // stops at the first root that contains any .drwdot file, subfolders included.
            string[] roots = new[]
            {
                SolidWorksDrawingExporter.GetBundledTemplateDirectory(),
                @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\templates\flat2dxf",
                @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\lang\turkish\sheetformat\cyvivio template",
                @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\lang\turkish\sheetformat",
                @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\templates",
                @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022"
            };

            foreach (string root in roots)
            {
                try
                {
                    if (!Directory.Exists(root))
                    {
                        continue;
                    }

                    // Directory.GetFiles does not sort its results, so which file counts as first
                    // is not fixed by this code.
                    string[] candidates = Directory.GetFiles(root, "*.drwdot", SearchOption.AllDirectories);
                    if (candidates.Length > 0)
                    {
                        return candidates[0];
                    }
                }
                catch
                {
                    // Skip inaccessible directories.
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts only a non-blank path to an existing file whose extension is .drwdot in any
        /// letter case, for example "Sheet.DRWDOT".
        /// </summary>
        private static bool IsValidDrawingDocumentTemplate(string templatePath)
        {
            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
            {
                return false;
            }

            return string.Equals(Path.GetExtension(templatePath), ".drwdot", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Maps the normalized paper name to the SolidWorks paper-size enum. ResolvePaperName
        /// yields only A1 to A4, so the final return covers A3.
        /// </summary>
        private static int ResolvePaperSize(DrawingExportOptions options)
        {
            string paper = ResolvePaperName(options);
            if (string.Equals(paper, "A1", StringComparison.OrdinalIgnoreCase))
            {
                return (int)swDwgPaperSizes_e.swDwgPaperA1size;
            }
            if (string.Equals(paper, "A4", StringComparison.OrdinalIgnoreCase))
            {
                return (int)swDwgPaperSizes_e.swDwgPaperA4size;
            }
            if (string.Equals(paper, "A2", StringComparison.OrdinalIgnoreCase))
            {
                return (int)swDwgPaperSizes_e.swDwgPaperA2size;
            }

            return (int)swDwgPaperSizes_e.swDwgPaperA3size;
        }

        /// <summary>
        /// Trims and upper-cases PaperSize. Null options, a blank value or anything other than A1
        /// to A4 becomes A3. For example, " a4 " gives "A4" and "Letter" gives "A3".
        /// </summary>
        private static string ResolvePaperName(DrawingExportOptions options)
        {
            string paper = options != null ? options.PaperSize : null;
            if (string.IsNullOrWhiteSpace(paper))
            {
                return "A3";
            }

            paper = paper.Trim().ToUpperInvariant();
            if (paper == "A1" || paper == "A2" || paper == "A3" || paper == "A4")
            {
                return paper;
            }

            return "A3";
        }

        /// <summary>
        /// Takes ISO A sheet sizes in millimeters divided by 1000 to get meters, landscape first,
        /// then swaps the values to match the orientation. For example, A2 portrait starts as 0.594
        /// by 0.420 and ends as 0.420 by 0.594.
        /// </summary>
        private static void ResolveSheetSize(DrawingExportOptions options, out double width, out double height)
        {
            string paper = ResolvePaperName(options);
            // Only these two strings, compared case-insensitively, mean portrait. Null options or
            // any other value mean landscape.
            bool isPortrait = string.Equals(options != null ? options.Orientation : null, "Portrait", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(options != null ? options.Orientation : null, "Dikey", StringComparison.OrdinalIgnoreCase);

            if (string.Equals(paper, "A1", StringComparison.OrdinalIgnoreCase))
            {
                width = 841.0 / 1000.0;
                height = 594.0 / 1000.0;
            }
            else if (string.Equals(paper, "A2", StringComparison.OrdinalIgnoreCase))
            {
                width = 594.0 / 1000.0;
                height = 420.0 / 1000.0;
            }
            else if (string.Equals(paper, "A4", StringComparison.OrdinalIgnoreCase))
            {
                width = 297.0 / 1000.0;
                height = 210.0 / 1000.0;
            }
            else
            {
                // The A3 values come from class constants; the swap below enforces the orientation
                // whatever their order.
                width = A3WidthMeters;
                height = A3HeightMeters;
            }

            if (isPortrait && width > height)
            {
                double previousWidth = width;
                width = height;
                height = previousWidth;
            }
            else if (!isPortrait && height > width)
            {
                double previousWidth = width;
                width = height;
                height = previousWidth;
            }
        }
        /// <summary>
        /// Asks SolidWorks for the drawing template that matches the resolved sheet size. If that
        /// throws or returns blank, it reads the user's default drawing template preference
        /// instead, and returns an empty string if that also throws. Callers validate the returned
        /// path.
        /// </summary>
        private static string GetDefaultDrawingTemplate(ISldWorks swApp, DrawingExportOptions options)
        {
            try
            {
                double width;
                double height;
                ResolveSheetSize(options, out width, out height);
                string defaultTemplate = swApp.GetDocumentTemplate(
                    (int)swDocumentTypes_e.swDocDRAWING,
                    string.Empty,
                    (int)swDwgTemplates_e.swDwgTemplateCustom,
                    width,
                    height);

                if (!string.IsNullOrWhiteSpace(defaultTemplate))
                {
                    return defaultTemplate;
                }
            }
            catch
            {
            }

            try
            {
                return swApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static SW.ISldWorks GetSolidWorksApp(SW.ModelDoc2 modelDoc)
        {
            try
            {
                dynamic dyn = modelDoc;
                // Gets the application object from the document through late binding. It returns
                // null if the call fails or the result is not ISldWorks.
                return dyn.GetSwApp() as SW.ISldWorks;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Activates the drawing by its title without rebuilding, and returns whether SolidWorks
        /// handed back a document.
        /// </summary>
        private static bool ActivateDrawingDocument(SW.ISldWorks swApp, SW.ModelDoc2 drawingModel, DrawingResult result)
        {
            if (swApp == null || drawingModel == null)
            {
                return false;
            }

            try
            {
                string title = drawingModel.GetTitle();
                if (string.IsNullOrWhiteSpace(title))
                {
                    return false;
                }

                int errors = 0;
                bool activated = swApp.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors) != null;
                // A non-zero error code is only logged, so the method can return true even when
                // errors were reported.
                if (!activated || errors != 0)
                {
                    Logger.WriteLine("Technical drawing activate document warning: title='" + title + "' errors=" + errors.ToString());
                }
                return activated;
            }
            catch (Exception ex)
            {
                result?.AddWarning("Drawing activation warning: " + ex.Message);
                Logger.WriteLine("Technical drawing activate document exception: " + ex.Message);
                return false;
            }
        }

        private static string GetActiveConfigurationName(SW.ModelDoc2 modelDoc)
        {
            try
            {
                // The chain from manager to configuration to name is late-bound, so a failure at
                // any step returns an empty string.
                dynamic configMgr = modelDoc.ConfigurationManager;
                dynamic activeConfig = configMgr.ActiveConfiguration;
                return activeConfig.Name as string;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Switches the model to the named configuration when one is given, then always rebuilds
        /// it. A blank name skips the switch but not the rebuild, and any exception becomes a
        /// warning on the result.
        /// </summary>
        private static void TryPrepareModel(SW.ModelDoc2 modelDoc, string configuration, DrawingResult result)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(configuration))
                {
                    modelDoc.ShowConfiguration2(configuration);
                }

                modelDoc.ForceRebuild3(false);
            }
            catch (Exception ex)
            {
                result?.AddWarning("Model preparation warning: " + ex.Message);
            }
        }
    }
}
