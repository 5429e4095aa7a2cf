/*
 * Builds a SolidWorks drawing for a saved model, fills it with views, and writes the requested
 * SLDDRW and PDF files. The result of every step goes into one DrawingResult.
 * CreateTechnicalDrawing picks one of two paths. A sheet-metal part that asks for a flat pattern
 * gets a fixed three-sheet A3 layout; any other model gets standard views, an optional
 * flat-pattern view and automatic dimensions. The three-sheet path has a required order: place the
 * views, save to disk, close, reopen the saved file, then add labels, dimensions, notes, checks
 * and title-block values. The reopened file has lost its slot-to-view pairing, so each view is
 * matched again to the slot whose center it lies nearest. The PDF is then made from that saved
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        /// <summary>
        /// A3 paper size, width by height, in the same units as the slot centers and box sizes
        /// below; every slot fits inside 0.420 by 0.297.
        /// </summary>
        private const double A3WidthMeters = 0.420;
        private const double A3HeightMeters = 0.297;
        /// <summary>
        /// Sheet names that ActivateSheet is given. In the three-sheet layout, Sheet1 holds the
        /// left, right and isometric views, Sheet2 the bottom view, and Sheet3 the flat-pattern
        /// development.
        /// </summary>
        private const string BendingSheetName = "Sheet1";
        private const string LowerSheetName = "Sheet2";
        private const string DevelopmentSheetName = "Sheet3";
        private const string FormedPartSheetName = "FORMED PART";
        private const string FlatPatternSheetName = "FLAT PATTERN";
        private const int UserDefinedPaper = (int)swDwgPaperSizes_e.swDwgPapersUserDefined;
        private const int CustomTemplate = (int)swDwgTemplates_e.swDwgTemplateCustom;
        private const string Flat2DxfA3SheetFormatPath = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\lang\turkish\sheetformat\flat2dxf\A3 Drawing Contoso Works.slddrt";
        private const string ProvenA3SheetFormatPath = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\lang\turkish\sheetformat\cyvivio template\A3 Drawing Contoso Works.slddrt";
        private const double UsableDrawingCenterX = 0.205;
        /// <summary>
        /// Sheet1 slots as center plus box size. The left box spans x 0.038 to 0.206 and the right
        /// box spans 0.204 to 0.372, both over y 0.147 to 0.243. The isometric box below them spans
        /// x 0.115 to 0.295 and y 0.077 to 0.159.
        /// </summary>
        private const double BendLeftCenterX = 0.122;
        private const double BendLeftCenterY = 0.195;
        private const double BendLeftBoxW = 0.168;
        private const double BendLeftBoxH = 0.096;
        private const double BendRightCenterX = 0.288;
        private const double BendRightCenterY = 0.195;
        private const double BendRightBoxW = 0.168;
        private const double BendRightBoxH = 0.096;
        private const double BendIsoCenterX = 0.205;
        private const double BendIsoCenterY = 0.118;
        private const double BendIsoBoxW = 0.180;
        private const double BendIsoBoxH = 0.082;
        /// <summary>
        /// The single Sheet2 slot spans x 0.045 to 0.365 and y 0.0725 to 0.2575, which is most of
        /// the sheet.
        /// </summary>
        private const double LowerCenterX = 0.205;
        private const double LowerCenterY = 0.165;
        private const double LowerBoxW = 0.320;
        private const double LowerBoxH = 0.185;
        /// <summary>
        /// The Sheet3 development slot, slightly wider and shorter than the Sheet2 slot: x 0.040 to
        /// 0.370, y 0.075 to 0.255.
        /// </summary>
        private const double DevelopmentCenterX = 0.205;
        private const double DevelopmentCenterY = 0.165;
        private const double DevelopmentBoxW = 0.330;
        private const double DevelopmentBoxH = 0.180;
        /// <summary>
        /// Small flat-pattern reference slots that CreateFlatReferenceSlot chooses by sheet name.
        /// The Sheet1 box spans x 0.2835 to 0.3885, and the Sheet2 box sits in the upper left, x
        /// 0.015 to 0.133.
        /// </summary>
        private const double Sheet1FlatReferenceCenterX = 0.336;
        private const double Sheet1FlatReferenceCenterY = 0.122;
        private const double Sheet1FlatReferenceBoxW = 0.105;
        private const double Sheet1FlatReferenceBoxH = 0.044;
        private const double Sheet2FlatReferenceCenterX = 0.074;
        private const double Sheet2FlatReferenceCenterY = 0.246;
        private const double Sheet2FlatReferenceBoxW = 0.118;
        private const double Sheet2FlatReferenceBoxH = 0.044;
        private const double ViewLabelGapBelow = 0.014;
        private const double ViewLabelGapAbove = 0.010;
        private const double MinViewLabelY = 0.050;
        private const double FormedFrontCenterX = 0.145;
        private const double FormedFrontCenterY = 0.205;
        private const double FormedFrontBoxW = 0.185;
        private const double FormedFrontBoxH = 0.090;
        private const double FormedRightCenterX = 0.312;
        private const double FormedRightCenterY = 0.205;
        private const double FormedRightBoxW = 0.105;
        private const double FormedRightBoxH = 0.090;
        private const double FormedTopCenterX = 0.300;
        private const double FormedTopCenterY = 0.110;
        private const double FormedTopBoxW = 0.160;
        private const double FormedTopBoxH = 0.072;
        private const double FormedIsoCenterX = 0.135;
        private const double FormedIsoCenterY = 0.090;
        private const double FormedIsoBoxW = 0.175;
        private const double FormedIsoBoxH = 0.105;
        private const double FlatSheetCenterX = 0.205;
        private const double FlatSheetCenterY = 0.170;
        private const double FlatSheetBoxW = 0.345;
        private const double FlatSheetBoxH = 0.175;
        /// <summary>
        /// Collaborators shared by both drawing paths. The flat-pattern service is built around the
        /// same layout instance, so both use one layout object.
        /// </summary>
        private readonly DrawingViewLayoutService _layout;
        private readonly DrawingDimensionService _dimensions;
        private readonly FlatPatternDrawingService _flatPattern;
        /// <summary>
        /// Passing null for the dimension and flat-pattern services makes the main constructor
        /// create default ones.
        /// </summary>
        public TechnicalDrawingService() : this(new DrawingViewLayoutService(), null, null)
        {
        }
        public TechnicalDrawingService(DrawingViewLayoutService layout, DrawingDimensionService dimensions, FlatPatternDrawingService flatPattern)
        {
            // _layout is assigned first because the default FlatPatternDrawingService two lines
            // down is constructed with it.
            _layout = layout ?? new DrawingViewLayoutService();
            _dimensions = dimensions ?? new DrawingDimensionService();
            _flatPattern = flatPattern ?? new FlatPatternDrawingService(_layout);
        }
        /// <summary>
        /// Convenience overload that looks up the application object through the model. It reports
        /// a missing model before trying that lookup, then hands everything to the overload below.
        /// </summary>
        public DrawingResult CreateTechnicalDrawing(ModelDoc2 modelDoc, string outputFolder, DrawingExportOptions options)
        {
            DrawingResult result = new DrawingResult();
            if (modelDoc == null)
            {
                return Fail(result, "Active model is not available.");
            }
            ISldWorks swApp = GetSolidWorksApp(modelDoc);
            if (swApp == null)
            {
                return Fail(result, "SolidWorks application object could not be resolved.");
            }
            return CreateTechnicalDrawing(swApp, modelDoc, outputFolder, options);
        }
        public DrawingResult CreateTechnicalDrawing(ISldWorks swApp, ModelDoc2 modelDoc, string outputFolder, DrawingExportOptions options)
        {
            DrawingResult result = new DrawingResult();
            // From here on options is never null, so the option reads below need no null checks.
            options = options ?? new DrawingExportOptions();
            if (swApp == null)
            {
                return Fail(result, "SolidWorks application object could not be resolved.");
            }
            if (modelDoc == null)
            {
                return Fail(result, "Active model is not available.");
            }
            // SafeCall turns any exception from GetPathName into an empty string. The path must
            // name a file that exists, because every model view below is created from modelPath.
            string modelPath = SafeCall(delegate { return modelDoc.GetPathName(); }, string.Empty);
            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            {
                return Fail(result, "The model must be saved before creating a technical drawing.");
            }
            // With no output folder given, files go next to the model. CreateDirectory does
            // nothing when the folder already exists.
            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                outputFolder = Path.GetDirectoryName(modelPath);
            }
            Directory.CreateDirectory(outputFolder);
            // Declared outside the try so the finally block can close and release whatever drawing
            // was created, on every return.
            ModelDoc2 drawingModel = null;
            try
            {
                Logger.WriteLine("Technical drawing: creating drawing for " + modelPath);
                string template = ResolveDrawingTemplate(swApp, options, result);
                drawingModel = CreateDrawing(swApp, template, options, result);
                if (drawingModel == null)
                {
                    return Fail(result, "Drawing document could not be created.");
                }
                DrawingDoc drawingDoc = drawingModel as DrawingDoc;
                if (drawingDoc == null)
                {
                    return Fail(result, "The selected template did not create a drawing document.");
                }
                // Any failure to switch the model to the resolved configuration is ignored; the
                // views still receive the configuration name one by one later.
                string activeConfiguration = ResolveFormedConfiguration(modelDoc, GetActiveConfigurationName(modelDoc));
                if (!string.IsNullOrWhiteSpace(activeConfiguration))
                {
                    try { modelDoc.ShowConfiguration2(activeConfiguration); }
                    catch { }
                }
                TryPrepareModel(modelDoc, activeConfiguration, result);
                ActivateDrawingDocument(swApp, drawingModel, result);
                // Sheet-metal detection and IncludeFlatPatternView together choose the layout. A
                // sheet-metal part with no flat pattern requested takes the standard path.
                bool sheetMetal = _flatPattern.IsSheetMetal(modelDoc);
                ApplySheetMetalReleaseValidation(modelDoc, options, sheetMetal, result);
                ApplyMetadata(drawingModel, modelDoc, options, modelPath, result);
                Logger.WriteLine("Technical drawing: sheet metal detected=" + sheetMetal + ", config='" + activeConfiguration + "'");
                bool useThreeSheetLayout = options.IncludeFlatPatternView && sheetMetal;
                List<DrawingViewInfo> created;
                if (useThreeSheetLayout)
                {
                    created = AddSheetMetalThreeSheetViews(swApp, drawingDoc, drawingModel, modelDoc, modelPath, activeConfiguration, options, result);
                }
                else
                {
                    created = AddStandardViews(drawingDoc, drawingModel, modelPath, activeConfiguration, options, result);
                    if (options.IncludeFlatPatternView)
                    {
                        // When a separate flat-pattern sheet is requested, no slot is passed;
                        // otherwise FindFlatSlot chooses one among the standard views.
                        DrawingViewInfo flatSlot = options.CreateSeparateFlatPatternSheet ? null : FindFlatSlot(created);
                        DrawingViewInfo flat = _flatPattern.AddFlatPatternView(drawingDoc, drawingModel, modelDoc, modelPath, activeConfiguration, options, result, flatSlot);
                        // The flat view is added only when it is not already in the list, so it is
                        // not counted or dimensioned twice.
                        if (flat != null && !created.Contains(flat))
                        {
                            created.Add(flat);
                        }
                    }
                }
                // Returning here still runs the finally block, so the empty drawing is closed
                // unsaved.
                if (created.Count == 0)
                {
                    return Fail(result, "SolidWorks did not create any drawing views.");
                }
                // Because of short-circuit evaluation, the three-sheet path never calls
                // AddDimensions here; it dimensions views during post-processing. The warning is
                // raised only when dimensioning failed and auto-dimensions were asked for.
                if (!useThreeSheetLayout && !_dimensions.AddDimensions(drawingModel, drawingDoc, created, options, result) && options.AddAutoDimensions)
                {
                    result.AddWarning("Automatic dimensions were not added. The drawing was still created.");
                }
                Rebuild(drawingModel);
                string outputBaseName = BuildOutputBaseName(modelPath, options);
                bool slddrwSaved = true;
                // The three-sheet path adds its labels, dimensions and notes to a saved file, so its
                // PDF needs the SLDDRW saved even when none was asked for; that file is deleted after.
                bool saveSlddrw = options.SaveSlddrw || (useThreeSheetLayout && options.ExportPdf);
                if (saveSlddrw)
                {
                    // The SLDDRW path is built from the folder, the base name and the extension,
                    // and then passed through GetAvailableOutputPath before saving.
                    result.SlddrwPath = GetAvailableOutputPath(Path.Combine(outputFolder, outputBaseName + ".slddrw"));
                    try
                    {
                        SaveNativeDrawing(drawingModel, result.SlddrwPath);
                        // The sheet-metal drawing is closed and released before the saved file is
                        // reopened for post-processing, so the same file is not open twice.
                        // drawingModel is set to null so the finally block does not close it a
                        // second time.
                        if (useThreeSheetLayout)
                        {
                            CloseDrawing(swApp, drawingModel);
                            ReleaseCom(drawingModel);
                            drawingModel = null;
                            FlushComAfterClose();
                            PostProcessSavedSheetMetalDrawing(swApp, result.SlddrwPath, options, result);
                        }
                    }
                    catch (Exception saveEx)
                    {
                        // On failure the partial file is deleted and the path cleared. The PDF
                        // step then sees no saved file and exports from drawingModel instead.
                        slddrwSaved = false;
                        result.AddError("SLDDRW save failed: " + saveEx.Message);
                        Logger.WriteLine("Technical drawing SLDDRW save error: " + saveEx);
                        TryDeleteFile(result.SlddrwPath);
                        result.SlddrwPath = string.Empty;
                    }
                }
                if (options.ExportPdf)
                {
                    // A PDF failure is only a warning: the partial PDF is removed and the path
                    // cleared, but Success can still end up true.
                    result.PdfPath = GetAvailableOutputPath(Path.Combine(outputFolder, outputBaseName + ".pdf"));
                    try
                    {
                        // For the three-sheet path the live document is already closed, so the PDF
                        // is made from the saved, post-processed file. If the save failed, the PDF
                        // falls back to drawingModel, which is still open in that case.
                        if (useThreeSheetLayout && !string.IsNullOrWhiteSpace(result.SlddrwPath) && File.Exists(result.SlddrwPath))
                        {
                            SaveDrawingFileAsPdf(swApp, result.SlddrwPath, result.PdfPath);
                        }
                        else
                        {
                            SaveModelAs(swApp, drawingModel, result.PdfPath);
                        }
                    }
                    catch (Exception pdfEx)
                    {
                        result.AddWarning("PDF export failed: " + pdfEx.Message);
                        Logger.WriteLine("Technical drawing PDF export error: " + pdfEx);
                        TryDeleteFile(result.PdfPath);
                        result.PdfPath = string.Empty;
                    }
                }
                // A file saved only to produce the three-sheet PDF is removed here. For example,
                // with SaveSlddrw false, ExportPdf true and the three-sheet layout, the file is
                // saved, post-processed, exported to PDF and then deleted.
                if (!options.SaveSlddrw && !string.IsNullOrWhiteSpace(result.SlddrwPath))
                {
                    TryDeleteFile(result.SlddrwPath);
                    result.SlddrwPath = string.Empty;
                }
                // The run fails only when a save was needed and did not succeed; errors recorded
                // earlier do not by themselves clear Success.
                if (saveSlddrw && !slddrwSaved)
                {
                    result.Success = false;
                    result.Message = "Technical drawing created but SLDDRW save failed.";
                    return result;
                }
                result.Success = true;
                result.Message = "Technical drawing created.";
                return result;
            }
            catch (Exception ex)
            {
                // Any exception not handled above, including one from the view or save helpers,
                // becomes a failed result with the message kept as an error.
                result.AddError(ex.Message);
                result.Success = false;
                result.Message = "Technical drawing export failed.";
                Logger.WriteLine("Technical drawing error: " + ex);
                return result;
            }
            finally
            {
                // Runs on every exit path. By this point drawingModel is null if it was already
                // closed after saving.
                CloseDrawing(swApp, drawingModel);
                ReleaseCom(drawingModel);
            }
        }
        /// <summary>
        /// Fills the three prepared sheets in order: Sheet1 bend views at one common scale, Sheet2
        /// one bottom view, Sheet3 the flat-pattern development. It returns only the views it wants
        /// kept; labels, dimensions and most notes are added later by
        /// PostProcessSavedSheetMetalDrawing on the saved file. A failed preparation or sheet
        /// activation is logged or warned, not fatal, so later sheets are still attempted.
        /// </summary>
        private List<DrawingViewInfo> AddSheetMetalThreeSheetViews(ISldWorks swApp, DrawingDoc drawingDoc, ModelDoc2 drawingModel, ModelDoc2 sourceModel, string modelPath, string configuration, DrawingExportOptions options, DrawingResult result)
        {
            List<DrawingViewInfo> created = new List<DrawingViewInfo>();
            ActivateDrawingDocument(swApp, drawingModel, result);
            if (!PrepareThreeSheetDrawing(drawingDoc, drawingModel, options, result))
            {
                result?.AddWarning("Sheet-metal three-sheet drawing could not be fully prepared; continuing with available sheets.");
            }
            if (!ActivateSheet(drawingDoc, BendingSheetName, result))
            {
                Logger.WriteLine("Technical drawing: Sheet1 activation failed before view creation.");
            }
            Rebuild(drawingModel);
            LogActiveSheetState(drawingDoc, "before Sheet1 views");
            // Slots carry each view's title, target center and box. Their centers are also what
            // AssignViewsFromSheet matches against after reopening.
            DrawingViewInfo left = CreateSlot(BendingSheetName, "LEFT VIEW", "*Left", BendLeftCenterX, BendLeftCenterY, BendLeftBoxW, BendLeftBoxH, options);
            DrawingViewInfo right = CreateSlot(BendingSheetName, "RIGHT VIEW", "*Right", BendRightCenterX, BendRightCenterY, BendRightBoxW, BendRightBoxH, options);
            DrawingViewInfo isometric = CreateSlot(BendingSheetName, "ISOMETRIC VIEW", "*Isometric", BendIsoCenterX, BendIsoCenterY, BendIsoBoxW, BendIsoBoxH, options);
            // Sheet1 is activated again before each insertion, so each CreateModelViewWithFallback
            // call starts with Sheet1 as the active sheet.
            ActivateSheet(drawingDoc, BendingSheetName, null);
            left.View = CreateModelViewWithFallback(drawingDoc, modelPath, "LEFT", left.CenterX, left.CenterY, result);
            ActivateSheet(drawingDoc, BendingSheetName, null);
            right.View = CreateModelViewWithFallback(drawingDoc, modelPath, "RIGHT", right.CenterX, right.CenterY, result);
            ActivateSheet(drawingDoc, BendingSheetName, null);
            isometric.View = CreateModelViewWithFallback(drawingDoc, modelPath, "ISOMETRIC", isometric.CenterX, isometric.CenterY, result);

            // The configuration is applied after creation, so the fit scales below measure the
            // geometry of that configuration.
            TrySetViewConfiguration(left.View, configuration);
            TrySetViewConfiguration(right.View, configuration);
            TrySetViewConfiguration(isometric.View, configuration);
            // Left and right views are fitted to their boxes separately, then share one sheetScale
            // from SmallerPositiveScale and the dimension-clearance adjustment, so the two side
            // views are drawn at the same scale.
            double leftFit = GetDetailedFitScaleForView(left.View, left.BoxWidth, left.BoxHeight);
            double rightFit = GetDetailedFitScaleForView(right.View, right.BoxWidth, right.BoxHeight);
            double sheetScale = SmallerPositiveScale(leftFit, rightFit);
            sheetScale = ApplyDimensionClearanceScale(sheetScale);
            ApplyViewScaleAndCenter(left.View, sheetScale, left.CenterX, left.CenterY);
            ApplyViewScaleAndCenter(right.View, sheetScale, right.CenterX, right.CenterY);
            // The isometric view is fitted on its own. ApplyIsometricClearanceScale then adjusts
            // that fit with sheetScale as a second input before the view is rescaled and
            // recentered.
            double isoScale = AutoFitViewToBox(isometric.View, isometric.CenterX, isometric.CenterY, isometric.BoxWidth, isometric.BoxHeight);
            isoScale = ApplyIsometricClearanceScale(isoScale, sheetScale);
            ApplyViewScaleAndCenter(isometric.View, isoScale, isometric.CenterX, isometric.CenterY);
            // Scales are kept on the slots; the post-process step reads scales back from the
            // reopened views rather than from these fields.
            left.Scale = sheetScale;
            right.Scale = sheetScale;
            isometric.Scale = isoScale;
            Logger.WriteLine("Technical drawing scale Sheet1: left=" + leftFit.ToString("0.###", CultureInfo.InvariantCulture) + ", right=" + rightFit.ToString("0.###", CultureInfo.InvariantCulture) + ", common=" + sheetScale.ToString("0.###", CultureInfo.InvariantCulture) + ", iso=" + isoScale.ToString("0.###", CultureInfo.InvariantCulture));
            // A slot enters created only through AddIfViewExists; the caller fails the whole run
            // if created ends up empty.
            AddIfViewExists(created, left);
            AddIfViewExists(created, right);
            AddIfViewExists(created, isometric);
            // The flat-pattern configuration is looked up once, before leaving Sheet1, and used
            // later for the Sheet3 view.
            string flatConfiguration = DiscoverFlatPatternConfiguration(sourceModel, configuration, result);
            Rebuild(drawingModel);
            if (ActivateSheet(drawingDoc, LowerSheetName, result))
            {
                Rebuild(drawingModel);
                LogActiveSheetState(drawingDoc, "before Sheet2 lower view");
                DrawingViewInfo bottom = CreateSlot(LowerSheetName, "BOTTOM VIEW", "*Bottom", LowerCenterX, LowerCenterY, LowerBoxW, LowerBoxH, options);
                ActivateSheet(drawingDoc, LowerSheetName, null);
                // BOTTOM is tried with a null result so its failure is not reported. Only the TOP
                // fallback reports problems into result.
                bottom.View = CreateModelViewWithFallback(drawingDoc, modelPath, "BOTTOM", bottom.CenterX, bottom.CenterY, null);
                if (bottom.View == null)
                {
                    ActivateSheet(drawingDoc, LowerSheetName, null);
                    bottom.View = CreateModelViewWithFallback(drawingDoc, modelPath, "TOP", bottom.CenterX, bottom.CenterY, result);
                }
                TrySetViewConfiguration(bottom.View, configuration);
                double lowerScale = AutoFitViewToBoxDetailed(bottom.View, bottom.CenterX, bottom.CenterY, bottom.BoxWidth, bottom.BoxHeight);
                bottom.Scale = lowerScale;
                Logger.WriteLine("Technical drawing scale Sheet2: lower=" + lowerScale.ToString("0.###", CultureInfo.InvariantCulture));
                AddIfViewExists(created, bottom);
            }
            Rebuild(drawingModel);
            if (ActivateSheet(drawingDoc, DevelopmentSheetName, result))
            {
                Rebuild(drawingModel);
                LogActiveSheetState(drawingDoc, "before flat pattern creation");
                // Marked as flat pattern so later steps treat the development slot differently
                // from the model views.
                DrawingViewInfo development = CreateSlot(DevelopmentSheetName, "DEVELOPMENT VIEW", "Flat Pattern", DevelopmentCenterX, DevelopmentCenterY, DevelopmentBoxW, DevelopmentBoxH, options);
                development.IsFlatPattern = true;
                ActivateSheet(drawingDoc, DevelopmentSheetName, null);
                // The DXF path is fetched and the drawing document re-activated before insertion;
                // the final true argument and dxfPath are both passed to CreateFlatPatternView.
                string dxfPath = GetSolidWorksFlatPatternDxfPath(options);
                ActivateDrawingDocument(swApp, drawingModel, result);
                ActivateSheet(drawingDoc, DevelopmentSheetName, null);
                development.View = CreateFlatPatternView(drawingDoc, drawingModel, sourceModel, modelPath, flatConfiguration, configuration, dxfPath, development, result, true);
                bool nativeView = development.View != null;
                if (development.View == null)
                {
                    Logger.WriteLine("Technical drawing: native SolidWorks flat pattern view could not be created. DXF sketch fallback is disabled for production drawings.");
                }
                if (development.View != null)
                {
                    // The returned object may be a DXF sketch view, a sketch picture or a real
                    // drawing view. The scale comes from the DXF view itself, from an estimate
                    // based on the DXF file, or from fitting the view to the box, in that order of
                    // checks.
                    bool drawingSketchPicture = IsSketchPictureObject(development.View);
                    bool dxfSketchFlatPattern = IsDxfSketchFlatPatternObject(development.View);
                    double devScale;
                    if (dxfSketchFlatPattern)
                    {
                        DxfSketchFlatPatternView dxfView = (DxfSketchFlatPatternView)development.View;
                        devScale = dxfView.Scale;
                    }
                    else if (drawingSketchPicture)
                    {
                        devScale = EstimateDxfImportScale(dxfPath, development.BoxWidth, development.BoxHeight);
                    }
                    else
                    {
                        // Bend information is shown before fitting, so the fit measures the view
                        // as it will be drawn.
                        TryShowFlatPatternBendInformation(drawingModel, development.View);
                        devScale = AutoFitViewToBoxDetailed(development.View, development.CenterX, development.CenterY, development.BoxWidth, development.BoxHeight);
                    }
                    development.Scale = devScale;
                    Logger.WriteLine("Technical drawing scale Sheet3: development=" + devScale.ToString("0.###", CultureInfo.InvariantCulture));
                    // Only a real drawing view goes into created and is dimensioned later. For
                    // either sketch-based form the sheet-metal notes are added now, with no view
                    // active.
                    if (!drawingSketchPicture && !dxfSketchFlatPattern)
                    {
                        AddIfViewExists(created, development);
                    }
                    else if (drawingSketchPicture || dxfSketchFlatPattern)
                    {
                        DeactivateDrawingView(drawingDoc);
                        AddSheetMetalNotes(drawingModel, options, true, result);
                    }
                    Logger.WriteLine(nativeView ? "Technical drawing: SolidWorks native flat pattern view created on Sheet3." : "Technical drawing: Sheet3 flat pattern created from SolidWorks raw flat DXF fallback.");
                }
                else
                {
                    // With no view, the reason from ExplainFlatPatternFailure is logged and
                    // written into the drawing as a note, and the DXF is named as the controlling
                    // file.
                    string failureNote = ExplainFlatPatternFailure(sourceModel, flatConfiguration, configuration);
                    string warningReason = "Flat pattern view not generated; DXF flat pattern remains the controlling manufacturing file.";
                    result?.AddWarning(warningReason);
                    Logger.WriteLine("Technical drawing flat pattern fail: " + warningReason + " " + failureNote);
                    InsertFlatPatternFallbackNote(drawingModel, failureNote, result);
                }
            }
            else
            {
                // Sheet3 could not be activated, so only the warning is recorded and no note is
                // placed on the drawing.
                result?.AddWarning("Flat pattern view not generated; DXF flat pattern remains the controlling manufacturing file.");
                Logger.WriteLine("Technical drawing: Sheet3 activation failed.");
            }
            Rebuild(drawingModel);
            return created;
        }
        /// <summary>
        /// Places a small flat-pattern reference view on Sheet1 or Sheet2 and adds it to
        /// createdViews when it is a real drawing view. Every failure, including exceptions, only
        /// goes to the log; nothing is recorded in result.
        /// </summary>
        private static void AddFlatPatternReferenceView(ISldWorks swApp, DrawingDoc drawingDoc, ModelDoc2 drawingModel, ModelDoc2 sourceModel, string modelPath, string flatConfiguration, string activeConfiguration, string sheetName, DrawingExportOptions options, DrawingResult result, List<DrawingViewInfo> createdViews)
        {
            if (drawingDoc == null || drawingModel == null || string.IsNullOrWhiteSpace(sheetName))
            {
                return;
            }
            try
            {
                if (!ActivateSheet(drawingDoc, sheetName, null))
                {
                    Logger.WriteLine("Technical drawing: flat pattern reference skipped because sheet activation failed for " + sheetName + ".");
                    return;
                }
                DrawingViewInfo reference = CreateFlatReferenceSlot(sheetName, options);
                if (reference == null)
                {
                    return;
                }
                string dxfPath = GetSolidWorksFlatPatternDxfPath(options);
                ActivateDrawingDocument(swApp, drawingModel, result);
                ActivateSheet(drawingDoc, sheetName, null);
                // A null DXF path and null result are passed, so a failed reference view adds no
                // warnings, and false is passed where the development view passes true.
                reference.View = CreateFlatPatternView(drawingDoc, drawingModel, sourceModel, modelPath, flatConfiguration, activeConfiguration, null, reference, null, false);
                bool nativeView = reference.View != null;
                if (reference.View == null)
                {
                    Logger.WriteLine("Technical drawing: native SolidWorks flat pattern reference view could not be created on " + sheetName + ". DXF sketch fallback is disabled.");
                }
                if (reference.View == null)
                {
                    Logger.WriteLine("Technical drawing: flat pattern reference view could not be created on " + sheetName + ".");
                    return;
                }
                bool drawingSketchPicture = IsSketchPictureObject(reference.View);
                bool dxfSketchFlatPattern = IsDxfSketchFlatPatternObject(reference.View);
                double referenceScale;
                if (dxfSketchFlatPattern)
                {
                    DxfSketchFlatPatternView dxfView = (DxfSketchFlatPatternView)reference.View;
                    referenceScale = dxfView.Scale;
                }
                else if (drawingSketchPicture)
                {
                    // For a sketch-picture form the scale is estimated from the DXF file and box
                    // size instead of being read from a view.
                    referenceScale = EstimateDxfImportScale(dxfPath, reference.BoxWidth, reference.BoxHeight);
                }
                else
                {
                    TryShowFlatPatternBendInformation(drawingModel, reference.View);
                    referenceScale = AutoFitViewToBoxDetailed(reference.View, reference.CenterX, reference.CenterY, reference.BoxWidth, reference.BoxHeight);
                }
                reference.Scale = referenceScale;
                if (!drawingSketchPicture && !dxfSketchFlatPattern)
                {
                    AddIfViewExists(createdViews, reference);
                }
                Logger.WriteLine("Technical drawing: flat pattern reference view added on " + sheetName + " scale=" + referenceScale.ToString("0.###", CultureInfo.InvariantCulture) + (nativeView ? " from SolidWorks native flat pattern." : " from SolidWorks raw flat DXF fallback."));
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing flat pattern reference warning (" + sheetName + "): " + ex.Message);
            }
        }
        /// <summary>
        /// Sheet names are compared case-insensitively; any sheet other than Sheet1 or Sheet2 gives
        /// null, and the caller then skips the reference view.
        /// </summary>
        private static DrawingViewInfo CreateFlatReferenceSlot(string sheetName, DrawingExportOptions options)
        {
            if (string.Equals(sheetName, BendingSheetName, StringComparison.OrdinalIgnoreCase))
            {
                DrawingViewInfo slot = CreateSlot(sheetName, "FLAT PATTERN REF", "Flat Pattern", Sheet1FlatReferenceCenterX, Sheet1FlatReferenceCenterY, Sheet1FlatReferenceBoxW, Sheet1FlatReferenceBoxH, options);
                slot.IsFlatPattern = true;
                return slot;
            }
            if (string.Equals(sheetName, LowerSheetName, StringComparison.OrdinalIgnoreCase))
            {
                DrawingViewInfo slot = CreateSlot(sheetName, "FLAT PATTERN REF", "Flat Pattern", Sheet2FlatReferenceCenterX, Sheet2FlatReferenceCenterY, Sheet2FlatReferenceBoxW, Sheet2FlatReferenceBoxH, options);
                slot.IsFlatPattern = true;
                return slot;
            }
            return null;
        }
        /// <summary>
        /// Reopens the saved three-sheet drawing without prompts and adds what needs final view
        /// placement. Each view is matched back to its slot by position, then gets a scale label
        /// and dimensions, and each sheet gets its notes. Quality checks follow, then title-block
        /// values, and the file is saved in place. Every failure becomes a warning, and the
        /// document is always closed, so the PDF step can open the file.
        /// </summary>
        private void PostProcessSavedSheetMetalDrawing(ISldWorks swApp, string drawingPath, DrawingExportOptions options, DrawingResult result)
        {
            if (swApp == null || string.IsNullOrWhiteSpace(drawingPath) || !File.Exists(drawingPath))
            {
                return;
            }
            ModelDoc2 drawingModel = null;
            try
            {
                int errors = 0;
                int warnings = 0;
                // errors and warnings receive the open status codes, which appear in the warning
                // when opening fails.
                drawingModel = swApp.OpenDoc6(drawingPath, (int)swDocumentTypes_e.swDocDRAWING, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref errors, ref warnings);
                if (drawingModel == null)
                {
                    result?.AddWarning("Technical drawing post-process skipped; saved drawing could not be reopened. err=" + errors + " warn=" + warnings);
                    return;
                }
                DrawingDoc drawingDoc = drawingModel as DrawingDoc;
                if (drawingDoc == null)
                {
                    result?.AddWarning("Technical drawing post-process skipped; reopened document is not a drawing.");
                    return;
                }
                ActivateDrawingDocument(swApp, drawingModel, result);
                Logger.WriteLine("Technical drawing post-process: reopened saved drawing " + drawingPath);
                // The slots repeat the constants used at creation, so their centers match where
                // the views were placed.
                DrawingViewInfo left = CreateSlot(BendingSheetName, "LEFT VIEW", "*Left", BendLeftCenterX, BendLeftCenterY, BendLeftBoxW, BendLeftBoxH, options);
                DrawingViewInfo right = CreateSlot(BendingSheetName, "RIGHT VIEW", "*Right", BendRightCenterX, BendRightCenterY, BendRightBoxW, BendRightBoxH, options);
                DrawingViewInfo isometric = CreateSlot(BendingSheetName, "ISOMETRIC VIEW", "*Isometric", BendIsoCenterX, BendIsoCenterY, BendIsoBoxW, BendIsoBoxH, options);
                AssignViewsFromSheet(drawingDoc, BendingSheetName, left, right, isometric);
                if (left.View != null || right.View != null || isometric.View != null)
                {
                    // Labels show the scale read back from the reopened views. Left and right are
                    // labeled with the shared value so their labels agree.
                    double commonBendScale = SmallerPositiveScale(GetViewScale(left.View), GetViewScale(right.View));
                    double isoScaleKnown = GetViewScale(isometric.View);
                    AddViewLabelAtSlot(drawingDoc, drawingModel, left, StandardScaleLabel(commonBendScale), false, result);
                    AddViewLabelAtSlot(drawingDoc, drawingModel, right, StandardScaleLabel(commonBendScale), false, result);
                    AddViewLabelAtSlot(drawingDoc, drawingModel, isometric, StandardScaleLabel(isoScaleKnown), false, result);
                    _dimensions.AddDimensionsForView(drawingModel, drawingDoc, left, options, result);
                    _dimensions.AddDimensionsForView(drawingModel, drawingDoc, right, options, result);
                    ActivateSheet(drawingDoc, BendingSheetName, null);
                    // No drawing view is left active before the sheet-level notes are added.
                    DeactivateDrawingView(drawingDoc);
                    AddSheetMetalNotes(drawingModel, options, false, result);
                }
                DrawingViewInfo bottom = CreateSlot(LowerSheetName, "BOTTOM VIEW", "*Bottom", LowerCenterX, LowerCenterY, LowerBoxW, LowerBoxH, options);
                AssignViewsFromSheet(drawingDoc, LowerSheetName, bottom);
                if (bottom.View != null)
                {
                    AddViewLabelAtSlot(drawingDoc, drawingModel, bottom, StandardScaleLabel(GetViewScale(bottom.View)), false, result);
                    _dimensions.AddDimensionsForView(drawingModel, drawingDoc, bottom, options, result);
                }
                DrawingViewInfo development = CreateSlot(DevelopmentSheetName, "DEVELOPMENT VIEW", "Flat Pattern", DevelopmentCenterX, DevelopmentCenterY, DevelopmentBoxW, DevelopmentBoxH, options);
                development.IsFlatPattern = true;
                AssignViewsFromSheet(drawingDoc, DevelopmentSheetName, development);
                if (development.View != null)
                {
                    TryShowFlatPatternBendInformation(drawingModel, development.View);
                    // true marks the flat-pattern slot for AddViewLabelAtSlot, unlike the false
                    // passed for the other slots.
                    AddViewLabelAtSlot(drawingDoc, drawingModel, development, StandardScaleLabel(GetViewScale(development.View)), true, result);
                    _dimensions.AddDimensionsForView(drawingModel, drawingDoc, development, options, result);
                    ActivateSheet(drawingDoc, DevelopmentSheetName, null);
                    DeactivateDrawingView(drawingDoc);
                    AddSheetMetalNotes(drawingModel, options, true, result);
                }
                else
                {
                    // Goes into the drawing-check warnings, not the general ones, because the
                    // development view was expected to exist in the saved file.
                    result?.AddDrawingCheckWarning("Sheet3 native SolidWorks flat pattern view was not found after drawing reopen.");
                }
                // All five slots are checked, including any left with a null View because no view
                // was found for it.
                ValidateDrawingQuality(drawingDoc, options, result, left, right, isometric, bottom, development);
                if (result != null && result.RequiresManualVerification)
                {
                    // The check-required note is added only when validation or an earlier step set
                    // RequiresManualVerification.
                    InsertDrawingCheckRequiredNote(drawingDoc, drawingModel, result);
                }
                PatchTitleBlockAnnotations(drawingDoc, drawingModel, options, result);
                Rebuild(drawingModel);
                // Saved after the title-block patch and rebuild, so the file on disk holds every
                // post-process change.
                SaveOpenDrawing(drawingModel, result);
            }
            catch (Exception ex)
            {
                result?.AddWarning("Technical drawing post-process warning: " + ex.Message);
                Logger.WriteLine("Technical drawing post-process warning: " + ex);
            }
            finally
            {
                // Runs even when the reopen failed, so drawingModel may still be null here.
                CloseDrawing(swApp, drawingModel);
                ReleaseCom(drawingModel);
            }
        }
        /// <summary>
        /// Matches the views on one sheet to the given slots by position. The list of views is
        /// shared across the slots and each view is removed once taken, so no two slots receive the
        /// same view. Earlier slots choose first: with three slots and two views, the third slot
        /// keeps a null View. If the sheet cannot be activated, every slot is left unchanged.
        /// </summary>
        private static void AssignViewsFromSheet(DrawingDoc drawingDoc, string sheetName, params DrawingViewInfo[] slots)
        {
            if (drawingDoc == null || slots == null || slots.Length == 0)
            {
                return;
            }
            if (!ActivateSheet(drawingDoc, sheetName, null))
            {
                return;
            }
            List<object> views = GetDrawingViewsOnActiveSheet(drawingDoc);
            foreach (DrawingViewInfo slot in slots)
            {
                if (slot == null)
                {
                    continue;
                }
                object nearest = TakeNearestView(views, slot.CenterX, slot.CenterY);
                if (nearest != null)
                {
                    slot.View = nearest;
                }
            }
        }
        /// <summary>
        /// Removes and returns the view whose center is closest to the target. It compares squared
        /// distances, which give the same order without a square root. Views whose center cannot be
        /// read are skipped, and on equal distances the earlier view wins. For a target of 0.122,
        /// 0.195, a view at 0.120, 0.190 scores 0.000029 and one at 0.290, 0.200 scores 0.028249,
        /// so the first is taken.
        /// </summary>
        private static object TakeNearestView(List<object> views, double targetX, double targetY)
        {
            if (views == null || views.Count == 0)
            {
                return null;
            }
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < views.Count; i++)
            {
                double x, y;
                if (!TryGetViewCenter(views[i], out x, out y))
                {
                    continue;
                }
                double dx = x - targetX;
                double dy = y - targetY;
                double distance = dx * dx + dy * dy;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            // Reached when the list holds views but none has a readable center; the list is then
            // left unchanged.
            if (best < 0)
            {
                return null;
            }
            object nearest = views[best];
            views.RemoveAt(best);
            return nearest;
        }
    }
}
