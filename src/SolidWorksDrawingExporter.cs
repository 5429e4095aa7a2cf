/*
 * Builds a SolidWorks drawing for one sheet-metal part and saves it twice, as a drawing file and
 * as a PDF, in a subfolder of the export target. Export is the entry point: it resolves a
 * template, opens or reuses the part, creates a drawing document, places standard views and
 * labels, adds a second "Flat Pattern" sheet, writes title-block custom properties, tries to add
 * dimensions, rebuilds and saves. The export aborts with an exception on missing arguments, a
 * missing part or template, an unopenable part, no drawing document, no inserted views or a failed
 * save, while failures in view placement, labels, metadata and dimensions are logged or ignored.
 * Many SolidWorks calls go through dynamic late binding on the COM objects. The finally block
 * closes the drawing, closes the part only when this code opened it, and releases both COM
 * references. The public template helpers can also be called on their own to locate drawing
 * templates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using SheetMetalDxfExporter.Localization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter
{
    /// <summary>
    /// Holds no mutable static state; every call receives the SolidWorks application and documents
    /// as arguments, so exports share nothing but files on disk.
    /// </summary>
    internal static class SolidWorksDrawingExporter
    {
        /// <summary>
        /// A3 landscape in meters (420 × 297 mm); used as the default sheet size and as the
        /// reference size that view scales are computed against.
        /// </summary>
        private const double A3WidthMeters = 0.42;
        private const double A3HeightMeters = 0.297;
        /// <summary>
        /// With this paper size a custom width and height in meters are used.
        /// </summary>
        private const int UserDefinedPaper = (int)swDwgPaperSizes_e.swDwgPapersUserDefined;
        /// <summary>
        /// Fixed root for the second tier of template lookups; when this folder does not exist, the
        /// search and GetPreferredTemplateDirectory fall back to other locations instead of
        /// failing.
        /// </summary>
        public const string DefaultSheetFormatDirectory = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\lang\turkish\sheetformat";

        /// <summary>
        /// Returned by Export; DrawingPath and PdfPath are empty strings when the file is not on
        /// disk after saving, and Warning stays empty unless dimensions could not be added.
        /// </summary>
        public sealed class Result
        {
            public string DrawingPath { get; set; }
            public string PdfPath { get; set; }
            public bool DimensionsAdded { get; set; }
            public string Warning { get; set; }
        }

        /// <summary>
        /// Requires swApp and info; a null options is replaced by defaults. The template is
        /// resolved before the part file is checked, so a missing template is reported even when
        /// the part path is also bad.
        /// </summary>
        public static Result Export(ISldWorks swApp, SheetMetalPartInfo info, ReportOptions options, string targetFolder)
        {
            if (swApp == null)
            {
                throw new ArgumentNullException("swApp");
            }

            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            if (options == null)
            {
                options = new ReportOptions();
            }

            // Throws FileNotFoundException when neither the requested, the SolidWorks default nor
            // a searched template is usable.
            string templatePath = ResolveTemplatePath(swApp, options.DrawingTemplatePath);
            if (string.IsNullOrWhiteSpace(info.FullPath) || !File.Exists(info.FullPath))
            {
                throw new FileNotFoundException("Part file was not found for drawing export.", info.FullPath);
            }

            // Output goes into a subfolder of targetFolder whose name comes from the localization
            // table; CreateDirectory does nothing when the folder already exists.
            string drawingsFolder = Path.Combine(targetFolder, LocalizationManager.T("TechnicalDrawingsFolderName"));
            Directory.CreateDirectory(drawingsFolder);
            // Both output names share one base name but are made unique separately: if only
            // Bracket.slddrw exists, the outputs become Bracket_001.slddrw and Bracket.pdf.
            string baseName = BuildOutputBaseName(info);
            string drawingPath = GetAvailableOutputPath(Path.Combine(drawingsFolder, baseName + ".slddrw"));
            string pdfPath = GetAvailableOutputPath(Path.Combine(drawingsFolder, baseName + ".pdf"));

            // Declared outside the try block so the finally block can close and release whatever
            // was reached before a failure.
            ModelDoc2 drawingModel = null;
            ModelDoc2 partModel = null;
            bool partOpenedHere = false;
            string warning = string.Empty;
            bool dimensionsAdded = false;
            try
            {
                // The part is opened before the drawing is created so the views can reference a
                // loaded, rebuilt model; partOpenedHere records whether this call owns the part
                // and must close it.
                partModel = OpenPartForDrawing(swApp, info, out partOpenedHere);
                drawingModel = CreateDrawing(swApp, templatePath);
                if (drawingModel == null)
                {
                    throw new InvalidOperationException("SolidWorks did not create a drawing document from the selected/default template.");
                }

                DrawingDoc drawingDoc = drawingModel as DrawingDoc;
                if (drawingDoc == null)
                {
                    throw new InvalidOperationException("The selected template did not create a drawing document.");
                }

                // Order matters: views and labels go onto the first sheet while it is active, then
                // the flat-pattern step adds and activates a second sheet and appends its view to
                // the same list.
                List<object> views = AddStandardViews(drawingDoc, drawingModel, info.FullPath, info.Configuration);
                AddReferenceLabels(drawingDoc);
                TryCreateFlatPatternSheet(drawingDoc, drawingModel, partModel, info, templatePath, views);
                // Checked after the flat-pattern step, so a flat-pattern view alone is enough for
                // the export to continue even if no standard view was placed.
                if (views.Count <= 0)
                {
                    throw new InvalidOperationException("SolidWorks did not insert any drawing views for the part.");
                }

                // Metadata is written before saving so the title-block properties end up in both
                // the drawing file and the PDF.
                TryWriteMetadata(drawingModel, info, options);
                // Dimensions are attempted on views from both sheets; a failure here only produces
                // the localized warning and never stops the export.
                dimensionsAdded = TryInsertModelDimensions(drawingModel, drawingDoc, views);
                if (!dimensionsAdded)
                {
                    warning = LocalizationManager.T("DrawingDimensionsPartial");
                }

                // Rebuilds once more before saving. The drawing is saved first; SaveModelAs throws
                // on failure, so a failed drawing save means no PDF is written.
                RebuildDrawing(drawingModel);
                SaveModelAs(swApp, drawingModel, drawingPath);
                // Same open document saved again with a .pdf path; CreatePdfExportData limits this
                // save to the sheet that is active at that moment.
                SaveModelAs(swApp, drawingModel, pdfPath);
                // SaveModelAs already checked both files, so both paths are normally filled; the
                // File.Exists checks only turn a vanished file into an empty string.
                return new Result
                {
                    DrawingPath = File.Exists(drawingPath) ? drawingPath : string.Empty,
                    PdfPath = File.Exists(pdfPath) ? pdfPath : string.Empty,
                    DimensionsAdded = dimensionsAdded,
                    Warning = warning
                };
            }
            finally
            {
                // Documents are closed before their COM references are released. The part is
                // closed only when it was opened here, so a part the user already had open stays
                // open.
                CloseDrawing(swApp, drawingModel);
                ClosePartIfOpenedHere(swApp, partModel, partOpenedHere);
                ReleaseCom(drawingModel);
                ReleaseCom(partModel);
            }
        }

        /// <summary>
        /// Reuses a document that is already open at info.FullPath; otherwise opens it silently in
        /// the requested configuration and sets openedHere to true only in that case.
        /// </summary>
        private static ModelDoc2 OpenPartForDrawing(ISldWorks swApp, SheetMetalPartInfo info, out bool openedHere)
        {
            openedHere = false;
            ModelDoc2 part = null;
            try
            {
                // Any exception from the lookup is treated the same as "not open", which leads to
                // opening the file.
                part = swApp.GetOpenDocumentByName(info.FullPath) as ModelDoc2;
            }
            catch
            {
                part = null;
            }

            if (part == null)
            {
                int errors = 0;
                int warnings = 0;
                // A null configuration is passed as an empty string; the error and warning codes
                // filled in here end up in the exception message when opening fails.
                part = swApp.OpenDoc6(info.FullPath, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, info.Configuration ?? string.Empty, ref errors, ref warnings);
                openedHere = part != null;
                if (part == null)
                {
                    throw new InvalidOperationException(string.Format("Part could not be opened for drawing export. err={0}, warn={1}, path={2}", errors, warnings, info.FullPath));
                }
            }

            try
            {
                int activateErrors = 0;
                // Activates the part by its window title with a rebuild; any failure is ignored
                // because the part is still usable for view creation.
                swApp.ActivateDoc3(part.GetTitle(), false, (int)swRebuildOnActivation_e.swRebuildActiveDoc, ref activateErrors);
            }
            catch
            {
            }

            try
            {
                // Switches to the requested configuration and forces a rebuild so the views show
                // that configuration; errors are logged and the part is still returned.
                if (!string.IsNullOrWhiteSpace(info.Configuration))
                {
                    part.ShowConfiguration2(info.Configuration);
                }

                part.ForceRebuild3(false);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing part preparation warning: " + ex.Message);
            }

            return part;
        }

        /// <summary>
        /// A path is valid only when the file exists and its extension is .drwdot or .slddrt in any
        /// letter case, e.g. "A3 Drawing DXF LTD.DRWDOT" passes; .slddrt files are sheet formats
        /// and CreateDrawing handles them separately.
        /// </summary>
        public static bool IsValidTemplatePath(string templatePath)
        {
            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
            {
                return false;
            }

            string extension = Path.GetExtension(templatePath);
            return string.Equals(extension, ".drwdot", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".slddrt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parameterless form always searches for A3; ResolveTemplatePath and
        /// GetPreferredTemplateDirectory use this form.
        /// </summary>
        public static string GetPreferredTemplatePath()
        {
            return GetPreferredTemplatePath("A3");
        }

        /// <summary>
        /// Fixed candidates are tried in order: bundled folder, the flat2dxf subfolder, the
        /// "cyvivio template" subfolder, then A3 names and generic A3 sheet formats. For input " a2
        /// " the first candidate is "&lt;assembly folder&gt;\templates\solidworks\flat2dxf\A2
        /// Drawing DXF LTD.DRWDOT"; for A3 the two bundled A3 entries repeat the first two
        /// candidates.
        /// </summary>
        public static string GetPreferredTemplatePath(string paperSize)
        {
            string paper = NormalizePaperName(paperSize);
            string[] candidates =
            {
                Path.Combine(GetBundledTemplateDirectory(), paper + " Drawing DXF LTD.DRWDOT"),
                Path.Combine(GetBundledTemplateDirectory(), paper + " Drawing FAB DXF LTD.slddrt"),
                Path.Combine(DefaultSheetFormatDirectory, "flat2dxf", paper + " Drawing FAB DXF LTD.slddrt"),
                Path.Combine(DefaultSheetFormatDirectory, "flat2dxf", paper + " Drawing DXF LTD.DRWDOT"),
                Path.Combine(DefaultSheetFormatDirectory, "cyvivio template", paper + " Drawing DXF LTD.DRWDOT"),
                Path.Combine(DefaultSheetFormatDirectory, "cyvivio template", paper + " Drawing DXF LTD.slddrt"),
                Path.Combine(GetBundledTemplateDirectory(), "A3 Drawing DXF LTD.DRWDOT"),
                Path.Combine(GetBundledTemplateDirectory(), "A3 Drawing FAB DXF LTD.slddrt"),
                Path.Combine(DefaultSheetFormatDirectory, "a3 - landscape.slddrt"),
                Path.Combine(DefaultSheetFormatDirectory, "a3 - iso.slddrt")
            };

            // The first candidate that exists with an accepted extension wins; later entries are
            // only reached when earlier files are absent.
            foreach (string candidate in candidates)
            {
                if (IsValidTemplatePath(candidate))
                {
                    return candidate;
                }
            }

            // Last resort: a recursive scan of the sheet-format folder where every .drwdot is
            // preferred over any .slddrt, and the first file returned by the directory listing
            // wins.
            try
            {
                if (Directory.Exists(DefaultSheetFormatDirectory))
                {
                    foreach (string file in Directory.GetFiles(DefaultSheetFormatDirectory, "*.drwdot", SearchOption.AllDirectories))
                    {
                        if (IsValidTemplatePath(file))
                        {
                            return file;
                        }
                    }

                    foreach (string file in Directory.GetFiles(DefaultSheetFormatDirectory, "*.slddrt", SearchOption.AllDirectories))
                    {
                        if (IsValidTemplatePath(file))
                        {
                            return file;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing template search warning: " + ex.Message);
            }

            // An empty string means no template was found; callers test the result with
            // IsValidTemplatePath or IsNullOrWhiteSpace.
            return string.Empty;
        }

        /// <summary>
        /// Returns true for a blank path, for paths inside one of three marked folders, or for a
        /// file name starting with "A1 Drawing " through "A4 Drawing ", e.g. "D:/x/A4 Drawing
        /// custom.drwdot" matches by its file name.
        /// </summary>
        public static bool IsFlat2DxfManagedTemplatePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }

            // Forward slashes are turned into backslashes so the folder markers match paths
            // written either way; the markers need a separator before them, so a relative path
            // starting with "templates\" is only matched by file name.
            string normalized = path.Replace('/', '\\');
            if (normalized.IndexOf("\\templates\\solidworks\\flat2dxf\\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (normalized.IndexOf("\\sheetformat\\flat2dxf\\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (normalized.IndexOf("\\cyvivio template\\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            string fileName = Path.GetFileNameWithoutExtension(path) ?? string.Empty;
            return fileName.StartsWith("A1 Drawing ", StringComparison.OrdinalIgnoreCase)
                || fileName.StartsWith("A2 Drawing ", StringComparison.OrdinalIgnoreCase)
                || fileName.StartsWith("A3 Drawing ", StringComparison.OrdinalIgnoreCase)
                || fileName.StartsWith("A4 Drawing ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims and upper-cases the input; anything other than A1 to A4 becomes A3, so "a2 " gives
        /// "A2" while "A0" and null give "A3".
        /// </summary>
        private static string NormalizePaperName(string paperSize)
        {
            string paper = string.IsNullOrWhiteSpace(paperSize) ? "A3" : paperSize.Trim().ToUpperInvariant();
            if (paper != "A1" && paper != "A2" && paper != "A3" && paper != "A4")
            {
                return "A3";
            }

            return paper;
        }

        public static string GetBundledTemplateDirectory()
        {
            // Resolved relative to the folder this assembly was loaded from, not the current
            // working directory.
            return Path.Combine(Path.GetDirectoryName(typeof(SolidWorksDrawingExporter).Assembly.Location), "templates", "solidworks", "flat2dxf");
        }

        /// <summary>
        /// Returns the folder of the preferred A3 template; without one, the sheet-format folder if
        /// it exists, otherwise the common application data folder.
        /// </summary>
        public static string GetPreferredTemplateDirectory()
        {
            string preferred = GetPreferredTemplatePath();
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return Path.GetDirectoryName(preferred);
            }

            if (!Directory.Exists(DefaultSheetFormatDirectory))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }

            return DefaultSheetFormatDirectory;
        }

        /// <summary>
        /// Fallback order: the requested path, then the SolidWorks default drawing template from
        /// user preferences, then the searched A3 template; each fallback is logged so the chosen
        /// file can be traced.
        /// </summary>
        private static string ResolveTemplatePath(ISldWorks swApp, string requestedTemplatePath)
        {
            if (IsValidTemplatePath(requestedTemplatePath))
            {
                return requestedTemplatePath;
            }

            string defaultTemplate = GetDefaultDrawingTemplate(swApp);
            if (IsValidTemplatePath(defaultTemplate))
            {
                Logger.WriteLine("Drawing template fallback to SolidWorks default: " + defaultTemplate);
                return defaultTemplate;
            }

            string preferred = GetPreferredTemplatePath();
            if (IsValidTemplatePath(preferred))
            {
                Logger.WriteLine("Drawing template fallback to sheetformat folder: " + preferred);
                return preferred;
            }

            // The exception carries the requested path, or an empty string, as its file name even
            // though other locations were also tried.
            throw new FileNotFoundException(LocalizationManager.T("DrawingTemplateMissing"), requestedTemplatePath ?? string.Empty);
        }

        /// <summary>
        /// The sheet size comes from the template's file-name prefix and is passed with the
        /// user-defined paper code. If that fails for a .slddrt sheet format, a document is made
        /// from the SolidWorks default template and the .slddrt is applied to its sheet afterwards.
        /// </summary>
        private static ModelDoc2 CreateDrawing(ISldWorks swApp, string templatePath)
        {
            ModelDoc2 drawing = null;
            double width;
            double height;
            ResolveSheetSizeFromTemplate(templatePath, out width, out height);
            try
            {
                drawing = swApp.NewDocument(templatePath, UserDefinedPaper, width, height) as ModelDoc2;
            }
            catch
            {
                drawing = null;
            }

            // Returns here when creation succeeded, or when it failed for a non-.slddrt template;
            // in that case null is returned and Export turns it into an exception.
            if (drawing != null || !string.Equals(Path.GetExtension(templatePath), ".slddrt", StringComparison.OrdinalIgnoreCase))
            {
                return drawing;
            }

            // The default template comes from user preferences; if it is blank or missing there is
            // no document to attach the sheet format to, so null is returned.
            string defaultTemplate = GetDefaultDrawingTemplate(swApp);
            if (string.IsNullOrWhiteSpace(defaultTemplate) || !File.Exists(defaultTemplate))
            {
                return null;
            }

            // This second NewDocument call is outside any try block, so an exception from it
            // propagates to Export.
            drawing = swApp.NewDocument(defaultTemplate, UserDefinedPaper, width, height) as ModelDoc2;
            if (drawing == null)
            {
                return null;
            }

            // SetupSheet5 applies the .slddrt as a custom sheet format at scale 1:1 with the same
            // size; if it fails, the drawing keeps the default template's format and is still
            // returned.
            try
            {
                ((dynamic)drawing).SetupSheet5("Sheet1", UserDefinedPaper, (int)swDwgTemplates_e.swDwgTemplateCustom, 1d, 1d, true, templatePath, width, height, "Default", false);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing sheet format warning: " + ex.Message);
            }

            return drawing;
        }

        /// <summary>
        /// Returns an empty string for a null application or when reading the preference throws;
        /// callers check the result before using it.
        /// </summary>
        private static string GetDefaultDrawingTemplate(ISldWorks swApp)
        {
            if (swApp == null)
            {
                return string.Empty;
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

        /// <summary>
        /// Positions and boxes are fractions of the current sheet size. On A3 the front view
        /// centers at about (0.126, 0.217) m, right at (0.328, 0.217), top at (0.302, 0.128) and
        /// isometric at (0.126, 0.089).
        /// </summary>
        private static List<object> AddStandardViews(DrawingDoc drawingDoc, ModelDoc2 drawingModel, string partPath, string configuration)
        {
            List<object> views = new List<object>();
            double sheetWidth;
            double sheetHeight;
            GetSheetSize(drawingDoc, out sheetWidth, out sheetHeight);

            double frontX = sheetWidth * 0.3;
            double frontY = sheetHeight * 0.73;
            double rightX = sheetWidth * 0.78;
            double rightY = sheetHeight * 0.73;
            double topX = sheetWidth * 0.72;
            double topY = sheetHeight * 0.43;
            double isometricX = sheetWidth * 0.3;
            double isometricY = sheetHeight * 0.3;
            // Base scale is 0.18 times the smaller size ratio to A3, clamped to 0.05 to 0.22: A3
            // gives 0.18, A4 (0.297 × 0.21) gives about 0.127, A1 gives 0.36, which is clamped to
            // 0.22.
            double scale = Math.Max(0.05, Math.Min(0.22, Math.Min(sheetWidth / A3WidthMeters, sheetHeight / A3HeightMeters) * 0.18));

            AddView(drawingDoc, drawingModel, partPath, "*Front", frontX, frontY, sheetWidth * 0.42, sheetHeight * 0.24, scale, configuration, views);
            AddView(drawingDoc, drawingModel, partPath, "*Right", rightX, rightY, sheetWidth * 0.25, sheetHeight * 0.24, scale, configuration, views);
            AddView(drawingDoc, drawingModel, partPath, "*Top", topX, topY, sheetWidth * 0.34, sheetHeight * 0.2, scale, configuration, views);
            // The isometric view uses 82 % of the base scale, e.g. about 0.148 on A3.
            AddView(drawingDoc, drawingModel, partPath, "*Isometric", isometricX, isometricY, sheetWidth * 0.44, sheetHeight * 0.32, scale * 0.82, configuration, views);

            // Used only when none of the four views could be placed: Create3rdAngleViews2 lays out
            // views itself, and every non-null view found on the drawing's sheets is then
            // collected.
            if (views.Count == 0)
            {
                try
                {
                    if (((dynamic)drawingDoc).Create3rdAngleViews2(partPath))
                    {
                        object[] allViews = TryGetAllDrawingViews(drawingDoc);
                        if (allViews != null)
                        {
                            views.AddRange(allViews);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Drawing 3rd angle fallback warning: " + ex.Message);
                }
            }

            return views;
        }

        /// <summary>
        /// Tries the view name as given, then without its leading "*" (e.g. "*Front" then "Front");
        /// if neither call returns a view, nothing is added and the caller's list is unchanged.
        /// </summary>
        private static void AddView(DrawingDoc drawingDoc, ModelDoc2 drawingModel, string partPath, string viewName, double x, double y, double boxWidth, double boxHeight, double scale, string configuration, List<object> views)
        {
            object view = null;
            try
            {
                view = drawingDoc.CreateDrawViewFromModelView3(partPath, viewName, x, y, 0d);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing view warning: " + viewName + " -> " + ex.Message);
            }

            if (view == null)
            {
                try
                {
                    string alternateName = viewName.StartsWith("*", StringComparison.Ordinal) ? viewName.Substring(1) : viewName;
                    view = drawingDoc.CreateDrawViewFromModelView3(partPath, alternateName, x, y, 0d);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Drawing view alternate warning: " + viewName + " -> " + ex.Message);
                }
            }

            if (view == null)
            {
                return;
            }

            // Configuration and scale are set first and the drawing is rebuilt, so the outline
            // read by TryFitViewToBox reflects the new scale before the view is fitted and
            // centered.
            TrySetViewConfiguration(view, configuration);
            TrySetViewScale(view, scale);
            RebuildDrawing(drawingModel);
            TryFitViewToBox(view, x, y, boxWidth, boxHeight, scale);
            views.Add(view);
        }

        /// <summary>
        /// Labels only the front and isometric views, placed just below them on the active sheet
        /// with a text height of 5 mm; on A3 the front label sits at about (0.134, 0.181) m.
        /// </summary>
        private static void AddReferenceLabels(DrawingDoc drawingDoc)
        {
            double sheetWidth;
            double sheetHeight;
            GetSheetSize(drawingDoc, out sheetWidth, out sheetHeight);
            AddSheetText(drawingDoc, "FRONT VIEW", sheetWidth * 0.32, sheetHeight * 0.61, 0.005);
            AddSheetText(drawingDoc, "ISOMETRIC VIEW", sheetWidth * 0.3, sheetHeight * 0.08, 0.005);
        }

        /// <summary>
        /// Adds a second sheet holding the flat-pattern view. The whole body is wrapped so any
        /// failure only logs and leaves the drawing with its first sheet.
        /// </summary>
        private static void TryCreateFlatPatternSheet(DrawingDoc drawingDoc, ModelDoc2 drawingModel, ModelDoc2 partModel, SheetMetalPartInfo info, string templatePath, List<object> views)
        {
            try
            {
                double sheetWidth;
                double sheetHeight;
                // Read before the new sheet is made, so the flat-pattern sheet gets the same size
                // as the first sheet.
                GetSheetSize(drawingDoc, out sheetWidth, out sheetHeight);
                string sheetFormatPath = TryGetCurrentSheetFormatPath(drawingDoc);
                // Prefers the format file used by the current sheet; when none exists on disk and
                // the template itself is a .slddrt, that file is used instead.
                if (string.IsNullOrWhiteSpace(sheetFormatPath) && string.Equals(Path.GetExtension(templatePath), ".slddrt", StringComparison.OrdinalIgnoreCase))
                {
                    sheetFormatPath = templatePath;
                }

                // Without a sheet-format file, the new sheet is created with no template.
                // Otherwise the custom template code is passed so the format file is applied.
                int templateIn = string.IsNullOrWhiteSpace(sheetFormatPath) ? (int)swDwgTemplates_e.swDwgTemplateNone : (int)swDwgTemplates_e.swDwgTemplateCustom;
                bool created = ((dynamic)drawingDoc).NewSheet4(
                    "Flat Pattern",
                    UserDefinedPaper,
                    templateIn,
                    1d,
                    1d,
                    false,
                    sheetFormatPath ?? string.Empty,
                    sheetWidth,
                    sheetHeight,
                    string.Empty,
                    0.01,
                    0.01,
                    0.01,
                    0.01,
                    6,
                    8);
                // If SolidWorks reports that the sheet was not created, the step ends here and no
                // flat-pattern view is attempted.
                if (!created)
                {
                    Logger.WriteLine("Drawing flat pattern sheet warning: NewSheet4 returned false.");
                    return;
                }

                // The part configuration is shown and rebuilt again and the new sheet is activated
                // by name, so the view and the label below land on the flat-pattern sheet.
                PrepareFlatPatternConfiguration(partModel, info);
                TryActivateSheet(drawingDoc, "Flat Pattern");
                // The view centers at (0.42 W, 0.58 H) in a 0.74 W × 0.54 H box; its scale is 0.16
                // times the width ratio to A3, clamped to 0.05 to 0.2, so A3 gives 0.16 and A1
                // (ratio about 2.0) gives 0.2.
                object flatView = AddFlatPatternView(
                    drawingDoc,
                    drawingModel,
                    info.FullPath,
                    info.Configuration,
                    sheetWidth * 0.42,
                    sheetHeight * 0.58,
                    sheetWidth * 0.74,
                    sheetHeight * 0.54,
                    Math.Max(0.05, Math.Min(0.2, sheetWidth / A3WidthMeters * 0.16)));
                if (flatView != null)
                {
                    views.Add(flatView);
                }

                AddSheetText(drawingDoc, "FLAT PATTERN", sheetWidth * 0.42, sheetHeight * 0.14, 0.005);
                RebuildDrawing(drawingModel);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing flat pattern sheet warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Same preparation as in OpenPartForDrawing, repeated before the flat-pattern view; a null
        /// part is skipped and errors are only logged.
        /// </summary>
        private static void PrepareFlatPatternConfiguration(ModelDoc2 partModel, SheetMetalPartInfo info)
        {
            if (partModel == null)
            {
                return;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(info.Configuration))
                {
                    partModel.ShowConfiguration2(info.Configuration);
                }

                partModel.ForceRebuild3(false);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing flat pattern preparation warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries each configuration name from BuildFlatPatternConfigurationCandidates until
        /// CreateFlatPatternViewFromModelView3 returns a view; an exception for one name is logged
        /// and the next name is tried. The method can return null.
        /// </summary>
        private static object AddFlatPatternView(DrawingDoc drawingDoc, ModelDoc2 drawingModel, string partPath, string configuration, double x, double y, double boxWidth, double boxHeight, double scale)
        {
            object view = null;
            foreach (string candidate in BuildFlatPatternConfigurationCandidates(configuration))
            {
                try
                {
                    view = ((dynamic)drawingDoc).CreateFlatPatternViewFromModelView3(partPath, candidate ?? string.Empty, x, y, 0d, false, false);
                    if (view != null)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Drawing flat pattern warning: " + ex.Message);
                }
            }

            // The fallback first places a plain top view. A palette "Flat Pattern" view, if one is
            // produced, replaces it as the returned view, and the top view is deleted.
            if (view == null)
            {
                List<object> fallbackViews = new List<object>();
                // The fallback top view goes into a separate list so it is never added to the
                // caller's views unless it ends up being the returned view.
                AddView(drawingDoc, drawingModel, partPath, "*Top", x, y, boxWidth, boxHeight, scale, configuration, fallbackViews);
                if (fallbackViews.Count > 0)
                {
                    view = fallbackViews[0];
                }

                try
                {
                    dynamic drawing = drawingDoc;
                    drawing.GenerateViewPaletteViews(partPath);
                    object paletteView = drawing.DropDrawingViewFromPalette2("Flat Pattern", x, y, 0d);
                    if (paletteView != null)
                    {
                        Services.TechnicalDrawingService.DeleteDrawingViewObject(drawingModel, view);
                        view = paletteView;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Drawing flat pattern palette fallback warning: " + ex.Message);
                }
            }

            // With a null view these calls all return early; for the fallback top view they set
            // configuration, scale and fit a second time.
            TrySetViewConfiguration(view, configuration);
            TrySetViewScale(view, scale);
            RebuildDrawing(drawingModel);
            TryFitViewToBox(view, x, y, boxWidth, boxHeight, scale);
            return view;
        }

        /// <summary>
        /// Blank configuration comes first as an empty string, so for null the list is "",
        /// "SM-FLAT-PATTERN", "DefaultSM-FLAT-PATTERN", "Default". For "Default" it is "Default",
        /// "Default-Flat-Pattern", "DefaultSM-FLAT-PATTERN", "Default-SM-FLAT-PATTERN",
        /// "SM-FLAT-PATTERN", "".
        /// </summary>
        private static string[] BuildFlatPatternConfigurationCandidates(string configuration)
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
            return candidates.ToArray();
        }

        /// <summary>
        /// Maps null to an empty string and skips a value already present, ignoring letter case;
        /// the first insertion keeps its position and spelling.
        /// </summary>
        private static void AddUnique(List<string> values, string value)
        {
            value = value ?? string.Empty;
            foreach (string existing in values)
            {
                if (string.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            values.Add(value);
        }

        /// <summary>
        /// Creates a note at the given sheet coordinates on the active sheet and recolors its
        /// annotation; a null note is left as is and failures are logged with the text.
        /// </summary>
        private static void AddSheetText(DrawingDoc drawingDoc, string text, double x, double y, double height)
        {
            try
            {
                object note = ((dynamic)drawingDoc).CreateText2(text, x, y, 0d, height, 0d);
                if (note != null)
                {
                    dynamic annotation = ((dynamic)note).GetAnnotation();
                    annotation.SetColor(11161119);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing text warning: " + text + " -> " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the current sheet's format file only when that path exists on disk; otherwise,
        /// or on any error, an empty string.
        /// </summary>
        private static string TryGetCurrentSheetFormatPath(DrawingDoc drawingDoc)
        {
            try
            {
                object sheet = drawingDoc.GetCurrentSheet();
                string templateName = ((dynamic)sheet).GetTemplateName();
                return File.Exists(templateName) ? templateName : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Flattens the per-sheet arrays from GetViews into one list, skipping entries that are not
        /// arrays and null views. Returns null when GetViews gives no array or throws, and an empty
        /// array when the sheets hold no views.
        /// </summary>
        private static object[] TryGetAllDrawingViews(DrawingDoc drawingDoc)
        {
            try
            {
                object[] sheets = drawingDoc.GetViews() as object[];
                if (sheets != null)
                {
                    List<object> views = new List<object>();
                    foreach (object sheetEntry in sheets)
                    {
                        object[] sheetViews = sheetEntry as object[];
                        if (sheetViews == null)
                        {
                            continue;
                        }

                        foreach (object view in sheetViews)
                        {
                            if (view != null)
                            {
                                views.Add(view);
                            }
                        }
                    }

                    return views.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing view collection warning: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Starts from A3 and takes the current sheet's size only when both sides exceed 0.05 m, so
        /// a zero or tiny reading falls back to A3. Because it reads the current sheet, the result
        /// depends on which sheet is active.
        /// </summary>
        private static void GetSheetSize(DrawingDoc drawingDoc, out double width, out double height)
        {
            width = A3WidthMeters;
            height = A3HeightMeters;
            try
            {
                object sheet = drawingDoc.GetCurrentSheet();
                double sheetWidth = 0d;
                double sheetHeight = 0d;
                ((dynamic)sheet).GetSize(ref sheetWidth, ref sheetHeight);
                if (sheetWidth > 0.05 && sheetHeight > 0.05)
                {
                    width = sheetWidth;
                    height = sheetHeight;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing sheet size warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Landscape ISO sizes in meters chosen by ResolvePaperFromTemplate; anything unrecognized
        /// gets A3.
        /// </summary>
        private static void ResolveSheetSizeFromTemplate(string templatePath, out double width, out double height)
        {
            string paper = ResolvePaperFromTemplate(templatePath);
            if (paper == "A1")
            {
                width = 0.841;
                height = 0.594;
                return;
            }

            if (paper == "A2")
            {
                width = 0.594;
                height = 0.42;
                return;
            }

            if (paper == "A4")
            {
                width = 0.297;
                height = 0.21;
                return;
            }

            width = A3WidthMeters;
            height = A3HeightMeters;
        }

        /// <summary>
        /// Matches an upper-cased prefix with a trailing space: "a4 Drawing DXF LTD" gives A4,
        /// while "A1-Drawing" and a null path give A3.
        /// </summary>
        private static string ResolvePaperFromTemplate(string templatePath)
        {
            string name = Path.GetFileNameWithoutExtension(templatePath ?? string.Empty) ?? string.Empty;
            name = name.Trim().ToUpperInvariant();
            if (name.StartsWith("A1 ", StringComparison.Ordinal))
            {
                return "A1";
            }

            if (name.StartsWith("A2 ", StringComparison.Ordinal))
            {
                return "A2";
            }

            if (name.StartsWith("A4 ", StringComparison.Ordinal))
            {
                return "A4";
            }

            return "A3";
        }

        /// <summary>
        /// A blank configuration leaves the view's own reference untouched; errors from setting the
        /// property are ignored.
        /// </summary>
        private static void TrySetViewConfiguration(object view, string configuration)
        {
            if (view == null || string.IsNullOrWhiteSpace(configuration))
            {
                return;
            }

            try
            {
                ((dynamic)view).ReferencedConfiguration = configuration;
            }
            catch
            {
            }
        }

        /// <summary>
        /// UseParentScale is turned off first so the view keeps its own ScaleDecimal instead of
        /// following the sheet scale; errors are ignored.
        /// </summary>
        private static void TrySetViewScale(object view, double scale)
        {
            if (view == null)
            {
                return;
            }

            try
            {
                dynamic drawingView = view;
                drawingView.UseParentScale = false;
                drawingView.ScaleDecimal = scale;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scales a view down to fit its box with an 8 % margin and then centers it; it never
        /// enlarges a view, and only one pass is made without re-reading the outline.
        /// </summary>
        private static void TryFitViewToBox(object view, double centerX, double centerY, double boxWidth, double boxHeight, double fallbackScale)
        {
            if (view == null || boxWidth <= 0d || boxHeight <= 0d)
            {
                return;
            }

            try
            {
                double[] outline = ToDoubleArray(((dynamic)view).GetOutline());
                if (outline == null || outline.Length < 4)
                {
                    return;
                }

                // Width and height are taken from indices 0/2 and 1/3 with Abs, so the result does
                // not depend on which corner comes first; outlines of 0.1 mm or less skip both
                // scaling and positioning.
                double outlineWidth = Math.Abs(outline[2] - outline[0]);
                double outlineHeight = Math.Abs(outline[3] - outline[1]);
                if (outlineWidth <= 0.0001 || outlineHeight <= 0.0001)
                {
                    return;
                }

                // Example for the A3 front view: box 0.1764 × 0.0713 m and outline 0.25 × 0.05 m
                // give min(0.7056, 1.426) × 0.92 ≈ 0.649, so a scale of 0.18 becomes about 0.117.
                double factor = Math.Min(boxWidth / outlineWidth, boxHeight / outlineHeight) * 0.92;
                // Factors of 0.98 or more leave the scale alone to avoid tiny rescales; the new
                // scale is never set below 0.01.
                if (factor > 0d && factor < 0.98)
                {
                    double currentScale = GetViewScaleDecimal(view, fallbackScale);
                    TrySetViewScale(view, Math.Max(0.01, currentScale * factor));
                }

                TrySetViewPosition(view, centerX, centerY);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing view fit warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the fallback when reading fails or the view reports zero or a negative scale.
        /// </summary>
        private static double GetViewScaleDecimal(object view, double fallbackScale)
        {
            try
            {
                double scale = ((dynamic)view).ScaleDecimal;
                return scale > 0d ? scale : fallbackScale;
            }
            catch
            {
                return fallbackScale;
            }
        }

        /// <summary>
        /// Sets the center through the Position property first and, if that throws, through
        /// SetPosition; if both fail the view stays where it was created.
        /// </summary>
        private static void TrySetViewPosition(object view, double centerX, double centerY)
        {
            try
            {
                ((dynamic)view).Position = new double[] { centerX, centerY };
            }
            catch
            {
                try
                {
                    ((dynamic)view).SetPosition(centerX, centerY);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Accepts the array shapes COM may return: a double array is returned as is, an object
        /// array or other array is converted element by element with the invariant culture.
        /// Anything else gives null; a null element becomes 0, and a value that cannot be converted
        /// throws to the caller.
        /// </summary>
        private static double[] ToDoubleArray(object value)
        {
            double[] doubles = value as double[];
            if (doubles != null)
            {
                return doubles;
            }

            object[] objects = value as object[];
            if (objects != null)
            {
                double[] result = new double[objects.Length];
                for (int i = 0; i < objects.Length; i++)
                {
                    result[i] = Convert.ToDouble(objects[i], CultureInfo.InvariantCulture);
                }

                return result;
            }

            Array array = value as Array;
            if (array != null)
            {
                double[] result = new double[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    result[i] = Convert.ToDouble(array.GetValue(i), CultureInfo.InvariantCulture);
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// For each view: clear the selection, select the view, insert model annotations and then
        /// auto-dimension it. Success on any single view is enough; only when no view succeeds is
        /// one more insertion tried with nothing selected and the third argument set to true.
        /// </summary>
        private static bool TryInsertModelDimensions(ModelDoc2 drawingModel, DrawingDoc drawingDoc, IEnumerable<object> views)
        {
            bool added = false;
            foreach (object view in views ?? new object[0])
            {
                if (view == null)
                {
                    continue;
                }

                try
                {
                    drawingModel.ClearSelection2(true);
                    ((dynamic)view).SelectEntity(false);
                    object annotations = ((dynamic)drawingDoc).InsertModelAnnotations3(0, 753672, false, true, true, true);
                    // Once added is true the || skips HasAnyAnnotation, but
                    // InsertModelAnnotations3 and AutoDimension still run for every later view.
                    added = added || HasAnyAnnotation(annotations);
                    int status = TryAutoDimensionSelectedView(drawingDoc);
                    added = added || status == 0;
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Drawing dimensions view warning: " + ex.Message);
                }
            }

            if (added)
            {
                return true;
            }

            try
            {
                drawingModel.ClearSelection2(true);
                object annotations = ((dynamic)drawingDoc).InsertModelAnnotations3(0, 753672, true, true, true, true);
                added = HasAnyAnnotation(annotations);
                added = added || TryAutoDimensionSelectedView(drawingDoc) == 0;
                return added;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing dimensions warning: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A status of 0 is treated as success by the caller; any other status is logged, and an
        /// exception is logged and turned into -1.
        /// </summary>
        private static int TryAutoDimensionSelectedView(DrawingDoc drawingDoc)
        {
            try
            {
                int status = ((dynamic)drawingDoc).AutoDimension(1, 3, 1, 3, 1);
                if (status != 0)
                {
                    Logger.WriteLine("Drawing autodimension status: " + status.ToString());
                }

                return status;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing autodimension warning: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Null means nothing was inserted and an empty array means the same; any non-array value
        /// counts as success.
        /// </summary>
        private static bool HasAnyAnnotation(object annotations)
        {
            if (annotations == null)
            {
                return false;
            }

            Array array = annotations as Array;
            return array == null || array.Length > 0;
        }

        /// <summary>
        /// ForceRebuild3 with false rebuilds the whole document; the redraw follows it. Called
        /// after each placed view and before saving, and failures are only logged.
        /// </summary>
        private static void RebuildDrawing(ModelDoc2 drawingModel)
        {
            try
            {
                drawingModel.ForceRebuild3(false);
                drawingModel.GraphicsRedraw2();
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing rebuild warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes document-level custom properties, the empty string selecting no configuration,
        /// for the title block. Each property is set through AddOrReplaceProperty, which swallows
        /// its own errors; the outer catch covers getting the manager and building the values, and
        /// an exception there skips all remaining properties.
        /// </summary>
        private static void TryWriteMetadata(ModelDoc2 drawingModel, SheetMetalPartInfo info, ReportOptions options)
        {
            try
            {
                object propertyManager = drawingModel.Extension.get_CustomPropertyManager("");
                string partName = FitTitleBlockText(info.PartName, 28);
                // The part number uses the same base name as the output files, so the drawing
                // number in the title block matches the file names.
                string partNumber = FitTitleBlockText(BuildOutputBaseName(info), 24);
                AddOrReplaceProperty(propertyManager, "PartName", partName);
                AddOrReplaceProperty(propertyManager, "PartNumber", partNumber);
                AddOrReplaceProperty(propertyManager, "Title", partName.ToUpperInvariant());
                AddOrReplaceProperty(propertyManager, "DWG NO.", partNumber);
                AddOrReplaceProperty(propertyManager, "Customer", FitTitleBlockText(options.DisplayCustomerName(), 24));
                AddOrReplaceProperty(propertyManager, "Project", FitTitleBlockText(options.DisplayProjectName(), 24));
                // A blank revision is written as "R0"; thickness is formatted with up to three
                // decimals, e.g. 1.5 gives "1.5 mm" and 2.0 gives "2 mm".
                AddOrReplaceProperty(propertyManager, "Revision", string.IsNullOrWhiteSpace(info.Revision) ? "R0" : info.Revision);
                AddOrReplaceProperty(propertyManager, "Material", FitTitleBlockText(info.Material, 28));
                AddOrReplaceProperty(propertyManager, "Thickness", info.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture) + " mm");
                AddOrReplaceProperty(propertyManager, "Quantity", info.Quantity.ToString(CultureInfo.InvariantCulture));
                // Stamped with the local date at export time, not the part's modification date.
                AddOrReplaceProperty(propertyManager, "Date", DateTime.Now.ToString("yyyy-MM-dd"));
                AddOrReplaceProperty(propertyManager, "LogoPath", options.LogoPath ?? string.Empty);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing metadata warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Blank input becomes "-"; underscores turn into spaces and runs of spaces collapse, so
        /// "Side_Panel__Left" becomes "Side Panel Left".
        /// </summary>
        private static string FitTitleBlockText(string value, int maxLength)
        {
            value = string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
            value = value.Replace("_", " ");
            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            // Longer text keeps maxLength-1 characters, trims trailing spaces and appends "…", so
            // a 30-character name with limit 28 ends up at 28 characters or fewer; limits of 4 or
            // less never truncate.
            if (maxLength <= 4 || value.Length <= maxLength)
            {
                return value;
            }

            return value.Substring(0, maxLength - 1).TrimEnd() + "…";
        }

        /// <summary>
        /// Add3 with the replace option overwrites an existing value; if it throws, Set2 is tried,
        /// and a second failure is ignored, so a property can be silently missing.
        /// </summary>
        private static void AddOrReplaceProperty(object propertyManager, string name, string value)
        {
            try
            {
                ((dynamic)propertyManager).Add3(name, (int)swCustomInfoType_e.swCustomInfoText, value ?? string.Empty, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            }
            catch
            {
                try
                {
                    ((dynamic)propertyManager).Set2(name, value ?? string.Empty);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The file extension decides what SaveAs writes; export data is null except for PDF. A
        /// save counts only if SaveAs returns true and the file exists with a non-zero length,
        /// otherwise it throws with the SolidWorks error and warning codes.
        /// </summary>
        private static void SaveModelAs(ISldWorks swApp, ModelDoc2 model, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int errors = 0;
            int warnings = 0;
            object exportData = CreatePdfExportData(swApp, path);
            if (!model.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, exportData, ref errors, ref warnings)
                || !File.Exists(path)
                || new FileInfo(path).Length <= 0L)
            {
                throw new InvalidOperationException(string.Format("Drawing SaveAs failed. path={0}, err={1}, warn={2}", path, errors, warnings));
            }
        }

        /// <summary>
        /// A free path is returned unchanged; otherwise suffixes _001 to _999 are tried, e.g.
        /// "Part.pdf" becomes "Part_001.pdf". If all are taken, a timestamp suffix is used without
        /// checking whether that file exists.
        /// </summary>
        private static string GetAvailableOutputPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int index = 1; index < 1000; index++)
            {
                string candidate = Path.Combine(directory, name + "_" + index.ToString("000", CultureInfo.InvariantCulture) + extension);
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return Path.Combine(directory, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + extension);
        }

        /// <summary>
        /// Only for .pdf paths: the PDF is not opened after saving, is written as 2D, and contains
        /// only the current sheet. A failure returns null so SaveAs uses its own defaults.
        /// </summary>
        private static object CreatePdfExportData(ISldWorks swApp, string path)
        {
            if (swApp == null || !string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                object exportData = swApp.GetExportFileData((int)swExportDataFileType_e.swExportPdfData);
                dynamic pdfData = exportData;
                pdfData.ViewPdfAfterSaving = false;
                pdfData.ExportAs3D = false;
                pdfData.SheetsOption = (int)swExportDataSheetsToExport_e.swExportData_ExportCurrentSheet;
                return exportData;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing PDF export data warning: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Activates a sheet by name; failure is only logged and later steps act on whichever sheet
        /// is active.
        /// </summary>
        private static void TryActivateSheet(DrawingDoc drawingDoc, string sheetName)
        {
            try
            {
                ((dynamic)drawingDoc).ActivateSheet(sheetName);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Drawing activate sheet warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the DXF file name without its extension, so drawing, PDF and DXF share a base
        /// name; otherwise the part name is used, and the result goes through ReportOptions.Safe.
        /// </summary>
        private static string BuildOutputBaseName(SheetMetalPartInfo info)
        {
            return ReportOptions.Safe(!string.IsNullOrWhiteSpace(info.DxfPath) ? Path.GetFileNameWithoutExtension(info.DxfPath) : info.PartName);
        }

        /// <summary>
        /// Closes the drawing by its title; a null document or application is skipped and errors
        /// are ignored so cleanup never throws.
        /// </summary>
        private static void CloseDrawing(ISldWorks swApp, ModelDoc2 drawingModel)
        {
            if (swApp == null || drawingModel == null)
            {
                return;
            }

            try
            {
                string title = drawingModel.GetTitle();
                if (!string.IsNullOrWhiteSpace(title))
                {
                    swApp.CloseDoc(title);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes the part only when OpenPartForDrawing opened it, so a part the user already had
        /// open is left open; errors are ignored.
        /// </summary>
        private static void ClosePartIfOpenedHere(ISldWorks swApp, ModelDoc2 partModel, bool openedHere)
        {
            if (!openedHere || swApp == null || partModel == null)
            {
                return;
            }

            try
            {
                string title = partModel.GetTitle();
                if (!string.IsNullOrWhiteSpace(title))
                {
                    swApp.CloseDoc(title);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime reference to the COM object, so the object
        /// must not be used afterwards; that is why it runs after the close calls. Non-COM objects
        /// and errors are ignored.
        /// </summary>
        private static void ReleaseCom(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                {
                    Marshal.FinalReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }
    }
}
