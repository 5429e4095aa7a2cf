/*
 * Runs a batch flat-pattern export from the active SolidWorks document. It gathers sheet metal
 * parts: the visible, unsuppressed part components of an assembly with their instance counts, or
 * the active part alone. For each part it lays out project folders, writes a DXF through
 * PartDoc.ExportToDWG2 and inspects it. It then adds a manifest, log and metadata, and optionally
 * a drawing, previews and a package. Each part runs in its own try block, so one failure is
 * recorded and the loop continues. Warnings and failures gather in two lists that become a
 * de-duplicated error report after the run-wide reports are written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using SheetMetalDxfExporter.Localization;
using SheetMetalDxfExporter.Models;
using SheetMetalDxfExporter.Services;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter
{
    /// <summary>
    /// SolidWorks assembly/part dokümanındaki sheet metal parçaları tarar,
    /// numaraları okur ve DXF'e export eder.
    /// </summary>
    public sealed class ExportManager
    {
        /// <summary>
        /// The SolidWorks session that every document lookup, open, activation and close goes
        /// through. The constructor rejects null, so no other member checks it again.
        /// </summary>
        private readonly ISldWorks _swApp;

        /// <summary>
        /// Bit flags that are combined into the int sheetMetalOptions argument of ExportToDWG2.
        /// Only Geometry and BendLines are combined in this class. Geometry alone gives 1 for the
        /// clean export. Geometry | BendLines gives 1 | 4 = 5 for the bend reference, default and
        /// fallback exports.
        /// </summary>
        [Flags]
        private enum SheetMetalDxfOptions
        {
            Geometry         = 0x00000001,
            HiddenEdges     = 0x00000002,
            BendLines       = 0x00000004,
            Sketches        = 0x00000008,
            MergeCoplanar   = 0x00000010,
            LibraryFeatures = 0x00000020,
            FormingTools    = 0x00000040,
            BoundingBox     = 0x00000800,
        }

        /// <summary>Export sonuç modeli.</summary>
        public sealed class ExportResult
        {
            /// <summary>
            /// Counts are per unique part entry, not per instance: three copies of one part in one
            /// configuration count as TotalParts 1. When a run completes, every part either
            /// increments SuccessCount or adds a failure, so SuccessCount + FailureCount equals
            /// TotalParts.
            /// </summary>
            public int    TotalParts    { get; set; }
            public int    SuccessCount  { get; set; }
            public int    FailureCount  { get; set; }
            /// <summary>
            /// Paths hold string.Empty when the matching output was not produced. The early return
            /// for zero parts sets only BomPath, ErrorReportPath and OutputFolder, so CsvPath,
            /// PdfPath, ZipPath and QualityReportPath stay null in that case.
            /// </summary>
            public string BomPath       { get; set; }
            public string CsvPath       { get; set; }
            public string PdfPath       { get; set; }
            public string ZipPath       { get; set; }
            public string QualityReportPath { get; set; }
            public string ErrorReportPath { get; set; }
            public string OutputFolder  { get; set; }
        }

        /// <summary>
        /// Notch size in millimetres, clamped to zero or more by the constructor. A zero width or
        /// depth disables notching, because both the export branch and the manifest mode check
        /// require both values to be above zero.
        /// </summary>
        private readonly double _bendNotchWidthMm;
        private readonly double _bendNotchDepthMm;
        private readonly DxfBendNotchProcessor.NotchShape _bendNotchShape;

        /// <summary>
        /// Shared with the writers and builders that Export calls. Export writes AssemblyName and
        /// PreparedBy into it at the start of every run, and AssemblyImagePath when the image is
        /// saved, before any report writer receives it.
        /// </summary>
        private readonly ReportOptions _reportOptions;

        /// <summary>
        /// Shape names are matched ignoring case, so "round" and "ROUND" both give Round. Null or
        /// unrecognised names fall through to Triangle. Negative sizes become 0, a null
        /// reportOptions becomes a default instance, and a null swApp throws ArgumentNullException.
        /// </summary>
        public ExportManager(ISldWorks swApp, double bendNotchWidthMm, double bendNotchDepthMm, string bendNotchShape, ReportOptions reportOptions)
        {
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _reportOptions = reportOptions ?? new ReportOptions();
            _bendNotchWidthMm = Math.Max(0.0, bendNotchWidthMm);
            _bendNotchDepthMm = Math.Max(0.0, bendNotchDepthMm);

            if (string.Equals(bendNotchShape, "Line", StringComparison.OrdinalIgnoreCase)) _bendNotchShape = DxfBendNotchProcessor.NotchShape.Line;
            else if (string.Equals(bendNotchShape, "Round", StringComparison.OrdinalIgnoreCase)) _bendNotchShape = DxfBendNotchProcessor.NotchShape.Round;
            else if (string.Equals(bendNotchShape, "Rectangle", StringComparison.OrdinalIgnoreCase)) _bendNotchShape = DxfBendNotchProcessor.NotchShape.Rectangle;
            else _bendNotchShape = DxfBendNotchProcessor.NotchShape.Triangle;
        }


        /// <summary>
        /// Writes one flat-pattern DXF through ExportToDWG2 in sheet metal mode using the given
        /// option bits, then checks the file. The open, warning and activation codes and targetPath
        /// are used only to build the error text, so a failure names the source, configuration,
        /// temp file and final destination together. Every failure surfaces as an exception, which
        /// callers rely on to switch to a fallback or to fail the part.
        /// </summary>
        private static void ExportSheetMetalDxf(
            PartDoc partDoc,
            SheetMetalPartInfo info,
            string outputPath,
            int sheetMetalOptions,
            string label,
            int openErrors,
            int openWarnings,
            int activateErrors,
            string targetPath)
        {
            if (partDoc == null)
            {
                throw new ArgumentNullException(nameof(partDoc));
            }

            // ExportToDWG2 takes no configuration argument. It exports whatever configuration the
            // part currently shows, which ExportFlatPatternDxf sets and rebuilds before it calls
            // this method.
            bool ok = partDoc.ExportToDWG2(
                outputPath,
                info.FullPath,
                (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal,
                true,
                null,
                false,
                false,
                sheetMetalOptions,
                null);

            if (!ok)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "{0} ExportToDWG2 returned false. OpenDoc6 err={1}, warn={2}, activateErrors={3}, path={4}, config={5}, target={6}",
                        label,
                        openErrors,
                        openWarnings,
                        activateErrors,
                        info.FullPath,
                        info.Configuration,
                        targetPath));
            }

            VerifyDxfFile(outputPath, label, targetPath);
        }

        /// <summary>
        /// A true return from ExportToDWG2 is not taken as proof of output. The file must exist and
        /// hold at least one byte; otherwise an InvalidOperationException naming both the temp path
        /// and the target path is thrown.
        /// </summary>
        private static void VerifyDxfFile(string path, string label, string targetPath)
        {
            if (!File.Exists(path))
            {
                throw new InvalidOperationException(
                    label + " ExportToDWG2 returned true but the DXF file was not created. " +
                    "temp=" + path + ", target=" + targetPath);
            }

            FileInfo info = new FileInfo(path);
            if (info.Length <= 0)
            {
                throw new InvalidOperationException(
                    label + " ExportToDWG2 created an empty DXF file. " +
                    "temp=" + path + ", target=" + targetPath);
            }
        }

        /// <summary>
        /// Moves a finished temp DXF into place. Conflict resolution has already chosen the target,
        /// so a file still standing there is one the user chose to overwrite, and it is replaced.
        /// </summary>
        private static void MoveReplacing(string sourcePath, string targetPath)
        {
            // A blank or missing source throws FileNotFoundException before anything at the target
            // is touched. The target directory is created if needed. File.Move in this form throws
            // when the destination exists, which is why an existing target is deleted first.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Source DXF file was not found.", sourcePath);
            }

            string dir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            File.Move(sourcePath, targetPath);
        }

        /// <summary>
        /// Aktif montaj veya parçadaki sheet metal parçaları DXF olarak
        /// export eder; çizim, manifest ve raporları üretir.
        /// </summary>
        public ExportResult Export(
            string targetFolder,
            IProgress<ProgressReport> progress,
            CancellationToken token)
        {
            // The root target folder must already exist; Export does not create the root itself
            // and throws ArgumentException with localized text otherwise.
            if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
            {
                throw new ArgumentException(LocalizationManager.T("TargetFolderEmpty"), nameof(targetFolder));
            }

            ModelDoc2 activeDoc = (ModelDoc2)_swApp.ActiveDoc;
            if (activeDoc == null)
            {
                throw new InvalidOperationException(LocalizationManager.T("NoActiveDoc"));
            }

            // The type, title and key of the host document are captured once here. Later steps
            // activate other documents, so ActiveDoc cannot be read again to find the host.
            // hostDocumentKey is how ExportFlatPatternDxf recognises the host part and keeps it
            // open.
            int activeDocType = activeDoc.GetType();
            string hostDocumentTitle = activeDoc.GetTitle();
            string hostDocumentKey = GetDocumentKey(activeDoc);
            // Only assembly runs force processed component documents to close. In a part run the
            // single processed document is the host, and the host is never closed.
            bool closeComponentDocumentsAfterExport = activeDocType == (int)swDocumentTypes_e.swDocASSEMBLY;
            _reportOptions.AssemblyName = activeDoc.GetTitle();
            _reportOptions.PreparedBy = Environment.UserName;
            string imagesFolder = Path.Combine(targetFolder, LocalizationManager.T("ImagesFolderName"));
            // When images are enabled, the images folder from an earlier run is deleted
            // recursively. Any delete failure, such as a locked file, is swallowed and the
            // existing folder is reused as it is.
            if (_reportOptions.GenerateImages && Directory.Exists(imagesFolder))
            {
                try { Directory.Delete(imagesFolder, true); } catch { }
            }

            List<SheetMetalPartInfo> parts;
            if (_reportOptions.GenerateImages)
            {
                Directory.CreateDirectory(imagesFolder);

                string assemblyImagePath = Path.Combine(imagesFolder, LocalizationManager.T("AssemblyImageFileName"));
                // AssemblyImagePath is set only when the isometric PNG of the active document is
                // saved successfully. In a part run, this image is of the host part.
                if (SolidWorksImageExporter.TrySaveIsometricPng(activeDoc, assemblyImagePath, _swApp))
                {
                    _reportOptions.AssemblyImagePath = assemblyImagePath;
                }
            }

            if (activeDocType == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                AssemblyDoc assemblyDoc = (AssemblyDoc)activeDoc;
                Report(progress, 0, 0, LocalizationManager.T("ScanningAssembly"),
                       "Active assembly: " + activeDoc.GetTitle());
                // Assembly runs collect every qualifying component along with its quantity. Part
                // runs produce at most one entry, and an unsaved active sheet metal part throws
                // before any per-part output is written. Any other document type, such as a
                // drawing, throws here.
                parts = CollectSheetMetalParts(assemblyDoc, progress, token);
            }
            else if (activeDocType == (int)swDocumentTypes_e.swDocPART)
            {
                Report(progress, 0, 0, LocalizationManager.T("ScanningAssembly"),
                       "Active part: " + activeDoc.GetTitle());
                parts = CollectActiveSheetMetalPart(activeDoc);
            }
            else
            {
                throw new InvalidOperationException(
                    "Aktif doküman bir montaj (.sldasm) veya parça (.sldprt) değil.");
            }

            // With no sheet metal parts, no per-part folders, DXFs, reports or error report are
            // written. The images folder and host image may already exist at this point.
            if (parts.Count == 0)
            {
                Report(progress, 0, 0, LocalizationManager.T("NoSheetMetalFound"),
                       LocalizationManager.T("NoSheetMetalFound"));
                return new ExportResult
                {
                    TotalParts = 0,
                    BomPath = string.Empty,
                    ErrorReportPath = string.Empty,
                    OutputFolder = targetFolder
                };
            }

            // The error report path is fixed for the run, but the file is written only at the end
            // and only if there is at least one failure or warning.
            string errorReportPath = Path.Combine(targetFolder, LocalizationManager.T("ErrorReportFileName"));
            string bomPath = string.Empty;
            string csvPath = string.Empty;
            string pdfPath = string.Empty;
            string zipPath = string.Empty;
            List<string> failures = new List<string>();
            List<string> warnings = new List<string>();
            int success = 0;
            int total = parts.Count;
            int processed = 0;

            // The snapshot of open documents is taken before any part is opened.
            // ExportFlatPatternDxf compares against it to decide which documents it may close.
            // ConflictStrategy.Ask sends every existing DXF and sheet format target through
            // ResolveConflict.
            HashSet<string> initiallyOpenDocuments = CaptureOpenDocumentKeys();
            ProjectFileManager projectFileManager = new ProjectFileManager();
            ProjectFileSettings projectSettings = new ProjectFileSettings
            {
                RootFolderPath = targetFolder,
                ConflictStrategy = FileConflictStrategy.Ask
            };

            // The operational flat geometry comes from PartDoc.ExportToDWG2; notch drawing is controlled by ReportOptions.
            foreach (SheetMetalPartInfo info in parts)
            {
                // Cancellation is checked outside the per-part try, so a cancelled token escapes
                // Export as OperationCanceledException and no final reports are written. An
                // OperationCanceledException raised inside the try, such as a declined file
                // conflict, is caught instead and counted as that part's failure.
                token.ThrowIfCancellationRequested();
                processed++;

                Report(progress, processed, total,
                       LocalizationManager.T("Processing", processed, total, info.PartName),
                       string.Format("-> {0}  | {1}  | {2} mm  | x{3}",
                                     info.PartName, info.Material, info.ThicknessMm, info.Quantity));

                try
                {
                    // Material is resolved from the part's own property first, then from the title
                    // block template. info.Material is overwritten only when the title block
                    // supplies a value the part lacked. Because the same info object is later
                    // passed to ProductionReportWriter, the reports show the filled-in material.
                    string productionMaterial = ResolveProductionMaterial(info);
                    if (!SheetMetalReleaseStatusResolver.IsMissingProductionValue(productionMaterial) &&
                        SheetMetalReleaseStatusResolver.IsMissingProductionValue(info.Material))
                    {
                        Logger.WriteLine("Export material fallback: using title block material '" + productionMaterial + "' for " + info.PartName + ".");
                        info.Material = productionMaterial;
                    }

                    // context.Material is replaced with the resolved material before
                    // BuildFolderMap reads the context, so the folder layout is computed from the
                    // resolved value.
                    ProjectFileContext context = projectFileManager.BuildContextFromPartInfo(info, _reportOptions);
                    context.Material = productionMaterial;
                    ProjectFolderMap folderMap = projectFileManager.BuildFolderMap(context, projectSettings);
                    projectFileManager.EnsureFolders(folderMap);

                    // Shortcut and source-location failures add warnings but never fail the part.
                    // A failure that reports no warning or error text adds nothing at all.
                    SourceShortcutResult sourceShortcut = projectFileManager.CreateSourceShortcut(context, folderMap);
                    if (!sourceShortcut.Success && sourceShortcut.Warnings.Count > 0)
                    {
                        warnings.Add(string.Join(" ", sourceShortcut.Warnings) + ": " + info.PartName);
                    }

                    SourceTextReferenceResult sourceTextReference = projectFileManager.CreateSourceLocationText(context, folderMap);
                    if (!sourceTextReference.Success && sourceTextReference.Errors.Count > 0)
                    {
                        warnings.Add("Source location text could not be written: " +
                                      string.Join(" ", sourceTextReference.Errors) + ": " + info.PartName);
                    }

                    string revisionFolder = folderMap.RevisionFolder;
                    string fileBaseName = context.SourceBaseName;
                    // Everything after this point uses FinalPath from ResolveConflict rather than
                    // the name built here. A Cancelled result aborts only this part.
                    string dxfFileName = projectFileManager.BuildFileName(context, OutputFileType.Dxf, "dxf", projectSettings);
                    string dxfPath = Path.Combine(folderMap.Dxf, dxfFileName);
                    FileConflictResult dxfConflict = projectFileManager.ResolveConflict(dxfPath, projectSettings.ConflictStrategy, folderMap);
                    if (dxfConflict.Cancelled)
                    {
                        throw new OperationCanceledException("DXF export was cancelled because the output file already exists.");
                    }

                    dxfPath = dxfConflict.FinalPath;
                    // info.DxfPath is set before the export runs so that BuildExportErrorMessage
                    // shows the intended target if the export fails. A non-empty ImagePath is what
                    // tells ExportFlatPatternDxf to save the part's isometric PNG while the part
                    // is active.
                    info.DxfPath = dxfPath;
                    if (_reportOptions.GenerateImages)
                    {
                        info.ImagePath = Path.Combine(folderMap.Preview, fileBaseName + "_isometric.png");
                        info.DxfPreviewPath = Path.Combine(folderMap.Preview, fileBaseName + "_preview.png");
                    }

                    // The production DXF is exported through the active part
                    // document via PartDoc.ExportToDWG2/swExportToDWG_ExportSheetMetal.
                    ExportFlatPatternDxf(info, dxfPath, initiallyOpenDocuments, closeComponentDocumentsAfterExport, hostDocumentTitle, hostDocumentKey);
                    // Loaded again for each part inside the loop; it is used only by the manifest.
                    SheetMetalStandardProfile standardProfile = SheetMetalStandardProfile.LoadOrDefault();

                    // Example: UseNotchedDxf true with width 3 and depth 0 gives useNotched false
                    // and the mode SOLIDWORKS_EXPORT_TO_DWG2, which matches the plain export taken
                    // inside ExportFlatPatternDxf for the same settings.
                    bool useNotched = _reportOptions.UseNotchedDxf() && _bendNotchShape != DxfBendNotchProcessor.NotchShape.None && _bendNotchWidthMm > 0 && _bendNotchDepthMm > 0;
                    string productionDxfMode = useNotched ? "NOTCHED_REVIEW_REQUIRED" : "SOLIDWORKS_EXPORT_TO_DWG2";
                    List<string> referenceDxfFiles = new List<string>();
                    // Only the file name of the SolidWorks reference copy goes into the manifest,
                    // and only when that copy exists on disk.
                    if (!string.IsNullOrWhiteSpace(info.SolidWorksFlatDxfPath) && File.Exists(info.SolidWorksFlatDxfPath))
                    {
                        referenceDxfFiles.Add(Path.GetFileName(info.SolidWorksFlatDxfPath));
                    }

                    if (useNotched)
                    {
                        warnings.Add("Notched DXF output is marked NOTCHED / REVIEW REQUIRED: " + info.PartName);
                    }
                    else
                    {
                        Logger.WriteLine("Production DXF preserved as native SolidWorks ExportToDWG2 output: " + dxfPath);
                    }

                    // The quality status and notes are stored on info, so the report writers
                    // receive them. The Ok flag also feeds the release status resolver and sets
                    // the manifest QaStatus to PASS or WARN.
                    DxfQualityInspector.Result dxfQuality = DxfQualityInspector.Inspect(dxfPath);
                    info.QualityStatus = dxfQuality.Status;
                    info.QualityNotes = dxfQuality.Notes;
                    SheetMetalReleaseStatusResolver.Result releaseStatus = SheetMetalReleaseStatusResolver.Resolve(productionMaterial, info.ThicknessMm, info.Revision, info.PartName, dxfQuality.Ok);
                    if (releaseStatus.HasMissingProductionData)
                    {
                        warnings.Add("Sheet metal output is marked '" + releaseStatus.Status +
                                      "' because required production data is missing: " +
                                      string.Join(", ", releaseStatus.MissingFields) + ": " + info.PartName);
                    }

                    // ExportFlatPatternDxf has already tried to render this preview. This second
                    // attempt runs only when that attempt left no file.
                    if (_reportOptions.GenerateImages && !File.Exists(info.DxfPreviewPath))
                    {
                        DxfPreviewRenderer.TryRender(dxfPath, info.DxfPreviewPath, 2400, 1700);
                    }

                    // Bend table failures are only logged and never fail the part. In that case an
                    // empty CSV path and NOT_AVAILABLE pass on to the drawing options and the
                    // manifest.
                    string bendTableCsvPath = string.Empty;
                    string bendTableStatus = "NOT_AVAILABLE";
                    try
                    {
                        BendTableService.Result bendTableResult = BendTableService.BuildFromDxf(dxfPath, folderMap.Reports, fileBaseName);
                        bendTableCsvPath = bendTableResult.CsvPath;
                        bendTableStatus = bendTableResult.Status;
                    }
                    catch (Exception bendEx)
                    {
                        Logger.WriteLine("Bend table generation warning: " + bendEx.Message);
                    }

                    // The drawing comes after the bend table so the table's path and status can go
                    // into the drawing options. A null result, which means drawings are disabled,
                    // leaves the status unchanged. A failed drawing, or one that needs manual
                    // verification, lowers the status to FOR REVIEW only when no production data
                    // was missing. Otherwise the resolver's status is kept, and only the warning
                    // is added.
                    DrawingResult drawingResult = TryExportTechnicalDrawing(info, folderMap.Pdf, warnings, releaseStatus.Status, bendTableCsvPath, bendTableStatus);
                    string effectiveReleaseStatus = releaseStatus.Status;
                    if (drawingResult != null && (!drawingResult.Success || drawingResult.RequiresManualVerification))
                    {
                        if (!releaseStatus.HasMissingProductionData)
                        {
                            effectiveReleaseStatus = "FOR REVIEW";
                        }
                        warnings.Add("Technical drawing requires review; release status reduced to '" + effectiveReleaseStatus + "': " + info.PartName);
                    }

                    // The copied sheet format path ends up only in the generated file list; the
                    // manifest input has no field for it.
                    string copiedSheetFormatPath = TryCopySheetFormatForProject(context, folderMap, projectSettings, warnings);
                    try
                    {
                        // Manifest failures are only logged. Revision falls back to R0 when blank.
                        // Projection is FirstAngle only when DxfOutputMode equals FirstAngle
                        // ignoring case; every other value, null included, gives ThirdAngle. The
                        // modified-DXF flag simply mirrors useNotched.
                        ReleaseManifestWriter.Write(new ReleaseManifestWriter.Input
                        {
                            PartNumber = info.PartName,
                            Revision = string.IsNullOrWhiteSpace(info.Revision) ? "R0" : info.Revision,
                            ReleaseStatus = effectiveReleaseStatus,
                            Material = productionMaterial,
                            ThicknessMm = info.ThicknessMm,
                            Finish = "Raw material, deburr only",
                            Projection = string.Equals(_reportOptions.DxfOutputMode, "FirstAngle", StringComparison.OrdinalIgnoreCase) ? "FirstAngle" : "ThirdAngle",
                            Units = "mm",
                            SourceModelPath = info.FullPath,
                            DxfPath = info.DxfPath,
                            DrawingPdfPath = info.DrawingPdfPath,
                            SlddrwPath = info.DrawingPath,
                            BendTableCsvPath = bendTableCsvPath,
                            BendTableStatus = bendTableStatus,
                            ProductionDxfMode = productionDxfMode,
                            ProductionDxfModifiedByFlat2Dxf = useNotched,
                            ReferenceDxfFiles = referenceDxfFiles,
                            QaStatus = dxfQuality.Ok ? "PASS" : "WARN",
                            GeneratedBy = Environment.UserName,
                            Profile = standardProfile
                        }, folderMap.Reports, fileBaseName);
                    }
                    catch (Exception manifestEx)
                    {
                        Logger.WriteLine("Release manifest warning: " + manifestEx.Message);
                    }

                    // The list always starts with the DXF. The PDF, sheet format and preview are
                    // added when they have a path; the manifest and bend table are added only when
                    // their file exists.
                    List<GeneratedOutputFile> generatedFiles = new List<GeneratedOutputFile>
                    {
                        projectFileManager.ToGeneratedFile(OutputFileType.Dxf, info.DxfPath, folderMap.RevisionFolder)
                    };
                    if (!string.IsNullOrWhiteSpace(info.DrawingPdfPath))
                    {
                        generatedFiles.Add(projectFileManager.ToGeneratedFile(OutputFileType.Pdf, info.DrawingPdfPath, folderMap.RevisionFolder));
                    }
                    if (!string.IsNullOrWhiteSpace(copiedSheetFormatPath))
                    {
                        generatedFiles.Add(projectFileManager.ToGeneratedFile(OutputFileType.SheetFormat, copiedSheetFormatPath, folderMap.RevisionFolder));
                    }
                    if (!string.IsNullOrWhiteSpace(info.DxfPreviewPath))
                    {
                        generatedFiles.Add(projectFileManager.ToGeneratedFile(OutputFileType.Preview, info.DxfPreviewPath, folderMap.RevisionFolder));
                    }
                    string manifestPath = Path.Combine(folderMap.Reports, fileBaseName + "_MANIFEST.json");
                    // The manifest is looked up under fileBaseName + _MANIFEST.json in the reports
                    // folder and listed only when a file is found there.
                    if (File.Exists(manifestPath))
                    {
                        generatedFiles.Add(projectFileManager.ToGeneratedFile(OutputFileType.Report, manifestPath, folderMap.RevisionFolder));
                    }
                    if (!string.IsNullOrWhiteSpace(bendTableCsvPath) && File.Exists(bendTableCsvPath))
                    {
                        generatedFiles.Add(projectFileManager.ToGeneratedFile(OutputFileType.Report, bendTableCsvPath, folderMap.RevisionFolder));
                    }
                    // The part log is always written and listed. The metadata is then written from
                    // the list built so far and appended to it afterwards, so it does not list
                    // itself. An IO error in either step reaches the part catch and fails the
                    // part, even though its DXF is already in place.
                    string projectLogPath = WriteProjectPartLog(context, folderMap, effectiveReleaseStatus, dxfQuality.Status, bendTableStatus, sourceShortcut, sourceTextReference);
                    generatedFiles.Add(projectFileManager.ToGeneratedFile(OutputFileType.Log, projectLogPath, folderMap.RevisionFolder));
                    string metadataPath = projectFileManager.WriteProjectMetadata(context, folderMap, generatedFiles);
                    generatedFiles.Add(projectFileManager.ToGeneratedFile(OutputFileType.Metadata, metadataPath, folderMap.RevisionFolder));

                    // The per-part customer ZIP holds outputs only and never the source model. Its
                    // failures become warnings or log lines and never fail the part. It is
                    // separate from the run-wide work package built after the loop under the same
                    // GenerateZip flag.
                    if (_reportOptions.GenerateZip)
                    {
                        try
                        {
                            var packageBuilder = new CustomerPackageBuilder();
                            var packageSettings = new CustomerPackageSettings
                            {
                                Enabled = true,
                                PackageMode = PackageMode.OutputsOnly,
                                IncludeActiveSourceFile = false
                            };
                            var packagePlan = packageBuilder.GeneratePackagePlan(context, folderMap, generatedFiles, packageSettings);
                            var packageResult = packageBuilder.CreateZipPackage(packagePlan);
                            if (!packageResult.Success)
                            {
                                warnings.Add("Customer package could not be created: " + string.Join(" ", packageResult.Errors) + ": " + info.PartName);
                            }
                        }
                        catch (Exception packageEx)
                        {
                            Logger.WriteLine("Customer package warning: " + packageEx.Message);
                        }
                    }

                    // Reached only when nothing above threw. Warnings, a failed drawing or a
                    // failed package still count as a success.
                    success++;
                }
                catch (Exception ex)
                {
                    // The failure entry is a multi-line block with the part data and the full
                    // exception text. It goes to the error report and the log, while progress
                    // shows only the exception message.
                    string detailedMessage = BuildExportErrorMessage(info, ex);
                    failures.Add(detailedMessage);
                    Logger.WriteLine(detailedMessage);
                    Report(progress, processed, total, null,
                           "  ! ERROR: " + ex.Message);
                }
            }

            // Reports cover every collected part, failed ones included, using whatever fields each
            // info object had reached before its failure.
            ProductionReportWriter.Result reportResult = ProductionReportWriter.Write(targetFolder, parts, _reportOptions);
            bomPath = reportResult.XlsxPath;
            csvPath = reportResult.CsvPath;
            pdfPath = reportResult.PdfPath;
            // Failures are listed before warnings. The file is written with a UTF-8 byte order
            // mark and replaces any earlier file of the same name.
            List<string> errorReportLines = BuildErrorReportLines(failures, warnings);
            if (errorReportLines.Count > 0)
            {
                File.WriteAllLines(errorReportPath, errorReportLines, new UTF8Encoding(true));
            }

            WorkPackageBuilder.Result workPackageResult = null;
            if (_reportOptions.GenerateZip)
            {
                // The work package receives the three report paths, plus the error report path
                // only when that file was written in this run.
                workPackageResult = WorkPackageBuilder.Build(targetFolder, parts, _reportOptions, new[] { bomPath, csvPath, pdfPath }, errorReportLines.Count > 0 ? errorReportPath : string.Empty);
            }
            return new ExportResult
            {
                TotalParts   = total,
                SuccessCount = success,
                FailureCount = failures.Count,
                BomPath      = bomPath,
                CsvPath      = csvPath,
                PdfPath      = pdfPath,
                ZipPath      = workPackageResult?.ZipPath ?? string.Empty,
                QualityReportPath = workPackageResult?.QualityReportPath ?? string.Empty,
                ErrorReportPath = errorReportLines.Count > 0 ? errorReportPath : string.Empty,
                OutputFolder = targetFolder
            };
        }

        /// <summary>
        /// Copies the first sheet format template found into the part's project folders and returns
        /// the path of the copy. It returns string.Empty when no source exists, the conflict is
        /// cancelled, or anything throws. Only the missing-source and exception cases add a
        /// warning; a cancelled conflict is silent.
        /// </summary>
        private string TryCopySheetFormatForProject(
            ProjectFileContext context,
            ProjectFolderMap folderMap,
            ProjectFileSettings settings,
            List<string> warnings)
        {
            try
            {
                string sourcePath = ResolveProjectSheetFormatSource();
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    warnings?.Add("Sheet format source file was not found: " + (context?.PartName ?? string.Empty));
                    return string.Empty;
                }

                ProjectFileManager manager = new ProjectFileManager();
                string output = manager.BuildOutputPath(context, folderMap, OutputFileType.SheetFormat, "slddrt", settings);
                FileConflictResult conflict = manager.ResolveConflict(output, settings.ConflictStrategy, folderMap);
                if (conflict.Cancelled)
                {
                    return string.Empty;
                }

                output = conflict.FinalPath;
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // Overwrite is passed only when conflict resolution chose Overwrite. For any other
                // action, an existing file at FinalPath makes File.Copy throw, and the catch turns
                // that into a warning.
                File.Copy(sourcePath, output, conflict.Action == FileConflictStrategy.Overwrite);
                return output;
            }
            catch (Exception ex)
            {
                warnings?.Add("Sheet format copy warning: " + ex.Message + ": " + (context?.PartName ?? string.Empty));
                Logger.WriteLine("Sheet format copy warning: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries the configured DrawingTemplatePath, then the bundled template directory, then two
        /// fixed install-wide folders, in that order. It returns the first path that is non-blank,
        /// ends in .slddrt in any case and exists. A configured template with any other extension
        /// is skipped, and the remaining candidates are tried.
        /// </summary>
        private string ResolveProjectSheetFormatSource()
        {
            string[] candidates = {
                _reportOptions?.DrawingTemplatePath,
                Path.Combine(SolidWorksDrawingExporter.GetBundledTemplateDirectory(), "A3 Drawing FAB DXF LTD.slddrt"),
                @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\lang\turkish\sheetformat\flat2dxf\A3 Drawing FAB DXF LTD.slddrt",
                @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2022\lang\turkish\sheetformat\cyvivio template\A3 Drawing FAB DXF LTD.slddrt"
            };
            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate) &&
                    string.Equals(Path.GetExtension(candidate), ".slddrt", StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes a key=value log for one part into the Logs folder, named after the source base
        /// name, and returns its path; an existing log of that name is replaced. CreatedAt uses
        /// local time in a fixed invariant format. The source path is reduced to its file name, so
        /// only bracket.sldprt appears. Exceptions propagate to the part catch in Export.
        /// </summary>
        private string WriteProjectPartLog(ProjectFileContext context, ProjectFolderMap folderMap, string releaseStatus, string qaStatus, string bendTableStatus, SourceShortcutResult shortcut, SourceTextReferenceResult textReference)
        {
            string path = Path.Combine(folderMap.Logs, context.SourceBaseName + "_export_log.txt");
            Directory.CreateDirectory(folderMap.Logs);
            List<string> lines = new List<string>
            {
                "Flat2DXF Export Log",
                "CreatedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                "SourceFile=" + RedactPathForPackageLog(context.SourceFilePath),
                "SourceBaseName=" + (context.SourceBaseName ?? string.Empty),
                "Revision=" + (context.Revision ?? string.Empty),
                "ReleaseStatus=" + (releaseStatus ?? string.Empty),
                "DxfQaStatus=" + (qaStatus ?? string.Empty),
                "BendTableStatus=" + (bendTableStatus ?? string.Empty),
                "SourceShortcut=" + (shortcut != null && shortcut.Success ? shortcut.ShortcutPath : "not created"),
                "SourceLocationText=" + (textReference != null && textReference.Success ? textReference.TextPath : "not created"),
                "OriginalSourceMovedOrCopied=false"
            };
            File.WriteAllLines(path, lines, new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Returns null when drawings are disabled; otherwise it always returns a DrawingResult.
        /// Exceptions become a failed result carrying the logged message, so the caller lowers the
        /// release status instead of failing the part. An already open part document is reused and
        /// left open. On success, the SLDDRW and PDF paths are written onto info for the manifest
        /// and the generated file list.
        /// </summary>
        private DrawingResult TryExportTechnicalDrawing(
            SheetMetalPartInfo info,
            string targetFolder,
            List<string> warnings,
            string releaseStatus,
            string bendTableCsvPath,
            string bendTableStatus)
        {
            if (!_reportOptions.GenerateDrw)
            {
                return null;
            }

            ModelDoc2 partModel = null;
            bool openedByUs = false;

            try
            {
                // If the part is already open, use it directly and avoid closing user-owned docs.
                partModel = _swApp.GetOpenDocumentByName(info.FullPath) as ModelDoc2;

                if (partModel == null)
                {
                    int openErrors = 0;
                    int openWarnings = 0;

                    // Opened silently in the recorded configuration, or with an empty
                    // configuration name when none is recorded.
                    partModel = (ModelDoc2)_swApp.OpenDoc6(
                        info.FullPath,
                        (int)swDocumentTypes_e.swDocPART,
                        (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                        info.Configuration ?? string.Empty,
                        ref openErrors,
                        ref openWarnings);

                    openedByUs = partModel != null;
                    if (partModel == null)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                "Part could not be opened for technical drawing export. err={0}, warn={1}",
                                openErrors,
                                openWarnings));
                    }
                }

                // The configuration is shown and the model rebuilt even when the document was
                // already open, so the drawing is made from the same configuration as the DXF.
                if (!string.IsNullOrWhiteSpace(info.Configuration))
                {
                    partModel.ShowConfiguration2(info.Configuration);
                }
                partModel.ForceRebuild3(false);

                Directory.CreateDirectory(targetFolder);

                TechnicalDrawingService drawingService = new TechnicalDrawingService();
                DrawingResult drawingResult = drawingService.CreateTechnicalDrawing(
                    _swApp,
                    partModel,
                    targetFolder,
                    BuildDrawingOptions(info, releaseStatus, bendTableCsvPath, bendTableStatus));

                info.DrawingPath = drawingResult.SlddrwPath;
                info.DrawingPdfPath = drawingResult.PdfPath;

                // Each service warning gets the part name appended after ": ".
                // NormalizeWarningForReport later reads that suffix to rewrite and de-duplicate
                // the line.
                foreach (string warning in drawingResult.Warnings)
                {
                    string logged = warning + ": " + info.PartName;
                    warnings.Add(logged);
                    Logger.WriteLine(logged);
                }

                if (!drawingResult.Success)
                {
                    string logged = LocalizationManager.T("DrawingExportFailed") + ": " + info.PartName + " - " + drawingResult.Message;
                    warnings.Add(logged);
                    Logger.WriteLine(logged);
                }

                return drawingResult;
            }
            catch (Exception ex)
            {
                string logged = LocalizationManager.T("DrawingExportFailed") + ": " + (info?.PartName ?? string.Empty) + " - " + ex.Message;
                warnings.Add(logged);
                Logger.WriteLine(logged);
                return new DrawingResult
                {
                    Success = false,
                    Message = logged
                };
            }
            finally
            {
                // Only a document opened by this method is closed, by its title. A close error is
                // logged and does not replace the value already returned.
                if (openedByUs && partModel != null)
                {
                    try
                    {
                        string title = partModel.GetTitle();
                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            _swApp.CloseDoc(title);
                        }
                    }
                    catch (Exception closeEx)
                    {
                        Logger.WriteLine("Technical drawing part close warning: " + closeEx.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the file name: D:\jobs\bracket.sldprt becomes bracket.sldprt, and blank input
        /// gives string.Empty.
        /// </summary>
        private static string RedactPathForPackageLog(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileName(path);
        }

        /// <summary>
        /// Null info gives string.Empty. A part value that the resolver does not treat as missing
        /// is returned as it is. Otherwise the title block built for the source file name is tried.
        /// If the title block also has no value, or throws (which is logged), the original and
        /// possibly missing part value is returned unchanged.
        /// </summary>
        private string ResolveProductionMaterial(SheetMetalPartInfo info)
        {
            if (info == null) return string.Empty;
            if (!SheetMetalReleaseStatusResolver.IsMissingProductionValue(info.Material)) return info.Material;
            try
            {
                TitleBlockTemplateManager templateManager = new TitleBlockTemplateManager();
                TitleBlockFields fields = templateManager.BuildForActiveSource(AppSettings.Load(), Path.GetFileNameWithoutExtension(info.FullPath));
                if (!SheetMetalReleaseStatusResolver.IsMissingProductionValue(fields.Material)) return fields.Material;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Material fallback warning: " + ex.Message);
            }
            return info.Material;
        }

        /// <summary>
        /// Title block fields win wherever they are non-blank. The fallbacks are the file name for
        /// the drawing number, the part name for the title, A3 and Landscape for the sheet, and the
        /// part revision or R0. SheetFormatPath is filled only when the template path ends in
        /// .slddrt. Settings are reloaded from AppSettings on every call.
        /// </summary>
        private DrawingExportOptions BuildDrawingOptions(
            SheetMetalPartInfo info,
            string releaseStatus,
            string bendTableCsvPath,
            string bendTableStatus)
        {
            AppSettings settings = AppSettings.Load();
            TitleBlockTemplateManager templateManager = new TitleBlockTemplateManager();
            TitleBlockFields fields = templateManager.BuildForActiveSource(settings, Path.GetFileNameWithoutExtension(info.FullPath));
            // Example: with a blank title block drawing number and FullPath ending in
            // bracket.sldprt, DrawingNumber becomes bracket.
            string drawingNumber = string.IsNullOrWhiteSpace(fields.DrawingNumber)
                ? Path.GetFileNameWithoutExtension(info.FullPath)
                : fields.DrawingNumber;
            string drawingTitle = string.IsNullOrWhiteSpace(fields.DrawingTitle)
                ? info.PartName
                : fields.DrawingTitle;

            return new DrawingExportOptions
            {
                IncludeFrontView = true,
                IncludeTopView = true,
                IncludeRightView = true,
                IncludeLeftView = false,
                IncludeIsometricView = true,
                IncludeFlatPatternView = true,
                CreateSeparateFlatPatternSheet = true,
                AddAutoDimensions = true,
                AddHoleDimensions = true,
                AddOverallDimensions = true,
                AddBendAnnotations = true,
                ExportPdf = true,
                SaveSlddrw = true,
                DrawingTemplatePath = _reportOptions.DrawingTemplatePath,
                SheetFormatPath = string.Equals(Path.GetExtension(_reportOptions.DrawingTemplatePath), ".slddrt", StringComparison.OrdinalIgnoreCase)
                    ? _reportOptions.DrawingTemplatePath
                    : string.Empty,
                DxfPath = info.DxfPath,
                SolidWorksFlatPatternDxfPath = info.SolidWorksFlatDxfPath,
                BendTableCsvPath = bendTableCsvPath,
                BendTableStatus = bendTableStatus,
                PaperSize = string.IsNullOrWhiteSpace(fields.PaperSize) ? "A3" : fields.PaperSize,
                Orientation = string.IsNullOrWhiteSpace(fields.Orientation) ? "Landscape" : fields.Orientation,
                Scale = 0.0,
                ProjectionType = "ThirdAngle",
                CompanyName = string.IsNullOrWhiteSpace(fields.CompanyName) ? "flat2dxf" : fields.CompanyName,
                DrawingNumber = drawingNumber,
                PartNumber = info.PartName,
                Revision = string.IsNullOrWhiteSpace(fields.Revision) ? (string.IsNullOrWhiteSpace(info.Revision) ? "R0" : info.Revision) : fields.Revision,
                Material = string.IsNullOrWhiteSpace(fields.Material) ? info.Material : fields.Material,
                Description = drawingTitle,
                ThicknessMm = info.ThicknessMm,
                Finish = string.IsNullOrWhiteSpace(fields.SurfaceTreatment) ? "Raw material, deburr only" : fields.SurfaceTreatment,
                BendRadiusNote = "Internal unless otherwise specified",
                ReleaseStatus = releaseStatus,
                Weight = fields.Weight,
                SurfaceTreatment = fields.SurfaceTreatment,
                SurfaceRoughness = fields.SurfaceRoughness,
                ManufacturingToleranceLinear = fields.ManufacturingToleranceLinear,
                ManufacturingToleranceAngular = fields.ManufacturingToleranceAngular,
                DeburrNote = fields.DeburrNote,
                UnitNote = fields.UnitNote,
                CopyrightNote = fields.CopyrightNote,
                DrawnBy = fields.DrawnBy,
                CheckedBy = fields.CheckedBy,
                ApprovedBy = fields.ApprovedBy,
                DrawingDate = fields.DrawingDate,
                TitleBlockScale = fields.Scale,
                TitleBlockFontFamily = fields.FontFamily
            };
        }

        /// <summary>
        /// Assembly içindeki visible + not-suppressed bileşenleri tarar,
        /// her birinin GetModelDoc2()'sinde Sheet Metal featureı arar.
        /// </summary>
        private List<SheetMetalPartInfo> CollectSheetMetalParts(
            AssemblyDoc assemblyDoc,
            IProgress<ProgressReport> progress,
            CancellationToken token)
        {
            // Entries are keyed by full path plus referenced configuration, compared ignoring
            // case, so each part and configuration pair becomes one entry whose Quantity counts
            // its instances. Example: three visible instances of bracket.sldprt in Default and one
            // in Long give two entries, with quantities 3 and 1.
            Dictionary<string, SheetMetalPartInfo> partsByKey =
                new Dictionary<string, SheetMetalPartInfo>(StringComparer.OrdinalIgnoreCase);

            // GetComponents(false) returns components at every level rather than top level only.
            // Sub-assembly components are then dropped by the part-type check, while the parts
            // inside them are counted.
            object rawComps = assemblyDoc.GetComponents(false);
            if (rawComps == null) return new List<SheetMetalPartInfo>();
            object[] components = (object[])rawComps;

            foreach (Component2 comp in components)
            {
                token.ThrowIfCancellationRequested();
                if (comp == null) continue;
                // Suppressed and hidden components are skipped before any model access, so they
                // never add to a quantity.
                if (comp.IsSuppressed()) continue;
                if (comp.Visible == (int)swComponentVisibilityState_e.swComponentHidden) continue;

                ModelDoc2 mdl;
                try
                {
                    mdl = (ModelDoc2)comp.GetModelDoc2();
                }
                catch { continue; }
                // A null model means the component is not resolved. The code asks SolidWorks to
                // resolve it, and skips the component if the suppression change is refused or
                // still yields no model.
                if (mdl == null)
                {
                    if (comp.SetSuppression2((int)swComponentSuppressionState_e.swComponentResolved) != (int)swSuppressionError_e.swSuppressionChangeOk)
                        continue;
                    mdl = (ModelDoc2)comp.GetModelDoc2();
                    if (mdl == null)
                        continue;
                }
                if (mdl.GetType() != (int)swDocumentTypes_e.swDocPART) continue;

                string fullPath   = mdl.GetPathName();
                // A component without a referenced configuration is keyed and exported under the
                // name Default.
                string config     = comp.ReferencedConfiguration ?? "Default";
                string uniqueKey  = fullPath + "|" + config;

                // The duplicate check runs before the sheet metal test, so only the first instance
                // of a stored part walks the feature tree. Parts that are not sheet metal are
                // never stored, so each of their instances is tested again.
                if (partsByKey.TryGetValue(uniqueKey, out SheetMetalPartInfo existing))
                {
                    existing.Quantity++;
                    continue;
                }

                if (!IsSheetMetalPart(mdl)) continue;

                SheetMetalPartInfo info = new SheetMetalPartInfo
                {
                    FullPath      = fullPath,
                    Configuration = config,
                    PartName      = Path.GetFileNameWithoutExtension(fullPath),
                    Quantity      = 1,
                    Material      = ReadCustomProperty(mdl, config, "Material")
                                    ?? LocalizationManager.T("Unknown"),
                    Revision      = ReadRevision(mdl, config),
                    ThicknessMm   = ReadSheetMetalThicknessMm(mdl)
                };

                // A Thickness custom property overrides the feature thickness when it parses to a
                // positive number. Everything except digits, dots and commas is stripped, and
                // commas become dots, so "2,5 mm" gives 2.5. "1,000.5" becomes "1.000.5", which
                // fails to parse, so the feature thickness is kept.
                string thkStr = ReadCustomProperty(mdl, config, "Thickness");
                if (!string.IsNullOrWhiteSpace(thkStr) &&
                    double.TryParse(
                        System.Text.RegularExpressions.Regex.Replace(thkStr, @"[^0-9.,]", "").Replace(",", "."),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double providedThk)
                    && providedThk > 0.0)
                {
                    info.ThicknessMm = providedThk;
                }

                partsByKey[uniqueKey] = info;
                Report(progress, 0, 0, null, string.Format("   + {0}  ({1}, {2} mm)",
                       info.PartName, info.Material, info.ThicknessMm));
            }

            return partsByKey.Values.ToList();
        }

        /// <summary>
        /// A non-sheet-metal active part yields an empty list, and the caller then returns with
        /// zero parts. An unsaved sheet metal part throws, because the export and every file name
        /// need a path. Quantity is 1, and the configuration is the active one, or Default when it
        /// cannot be read.
        /// </summary>
        private List<SheetMetalPartInfo> CollectActiveSheetMetalPart(ModelDoc2 partModel)
        {
            if (!IsSheetMetalPart(partModel))
            {
                return new List<SheetMetalPartInfo>();
            }

            string fullPath = partModel.GetPathName();
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                throw new InvalidOperationException(
                    "Aktif parça dosyası kaydedilmemiş. DXF export için önce .sldprt olarak kaydedin.");
            }

            string config = partModel.ConfigurationManager?.ActiveConfiguration?.Name ?? "Default";
            SheetMetalPartInfo info = CreatePartInfo(partModel, fullPath, config, 1);
            return new List<SheetMetalPartInfo> { info };
        }

        /// <summary>
        /// Builds one entry the same way the assembly scan does. Material comes from the custom
        /// property or the localized Unknown text, and the revision from ReadRevision. Thickness
        /// comes from the sheet metal feature and is then replaced by a positive Thickness property
        /// when one parses.
        /// </summary>
        private SheetMetalPartInfo CreatePartInfo(
            ModelDoc2 model,
            string fullPath,
            string config,
            int quantity)
        {
            SheetMetalPartInfo info = new SheetMetalPartInfo
            {
                FullPath      = fullPath,
                Configuration = config,
                PartName      = Path.GetFileNameWithoutExtension(fullPath),
                Quantity      = quantity,
                Material      = ReadCustomProperty(model, config, "Material") ?? LocalizationManager.T("Unknown"),
                Revision      = ReadRevision(model, config),
                ThicknessMm   = ReadSheetMetalThicknessMm(model)
            };

            string thkStr = ReadCustomProperty(model, config, "Thickness");
            if (!string.IsNullOrWhiteSpace(thkStr) &&
                double.TryParse(
                    System.Text.RegularExpressions.Regex.Replace(thkStr, @"[^0-9.,]", "").Replace(",", "."),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double providedThk)
                && providedThk > 0.0)
            {
                info.ThicknessMm = providedThk;
            }

            return info;
        }

        /// <summary>
        /// Walks the feature tree from the first feature and returns true at the first feature
        /// typed SheetMetal, SMBaseFlange or FlatPattern. Any COM or cast error is logged and
        /// treated as not sheet metal, so that part is left out of the export.
        /// </summary>
        private static bool IsSheetMetalPart(ModelDoc2 model)
        {
            try
            {
                Feature f = (Feature)model.FirstFeature();
                while (f != null)
                {
                    string typeName = f.GetTypeName2();
                    if (typeName == "SheetMetal" || typeName == "SMBaseFlange" || typeName == "FlatPattern")
                        return true;
                    f = (Feature)f.GetNextFeature();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("IsSheetMetalPart hatası: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Uses the first SheetMetal feature whose definition is a SheetMetalFeatureData. Thickness
        /// is read in metres and scaled, so 0.0015 becomes 1.5 mm, rounded to three decimals.
        /// Returns 0 when no such feature exists or anything throws. A 0 stays in the part data
        /// unless a Thickness property replaces it.
        /// </summary>
        private static double ReadSheetMetalThicknessMm(ModelDoc2 model)
        {
            try
            {
                Feature f = (Feature)model.FirstFeature();
                while (f != null)
                {
                    if (f.GetTypeName2() == "SheetMetal")
                    {
                        var data = f.GetDefinition() as SheetMetalFeatureData;
                        if (data != null)
                        {
                            try
                            {
                                // Paired with ReleaseSelectionAccess below. Errors from either
                                // call are swallowed, so a problem with selection access never
                                // hides the thickness value already read.
                                data.AccessSelections(model, null);
                            }
                            catch
                            {
                            }

                            double thkMeters = data.Thickness;

                            try
                            {
                                data.ReleaseSelectionAccess();
                            }
                            catch
                            {
                                // Ignore cleanup-only failures.
                            }

                            return Math.Round(thkMeters * 1000.0, 3);
                        }
                    }
                    f = (Feature)f.GetNextFeature();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("ReadSheetMetalThicknessMm hatası: " + ex.Message);
            }
            return 0.0;
        }

        /// <summary>
        /// Reads the resolved value from the configuration's property manager first. It falls back
        /// to the file-level manager, under the empty configuration name, when that value is blank.
        /// Returns the trimmed value, or null when both are blank or anything throws (which is
        /// logged), so callers can chain ?? defaults.
        /// </summary>
        private static string ReadCustomProperty(ModelDoc2 model, string config, string propName)
        {
            try
            {
                ModelDocExtension ext = model.Extension;
                string resolved;
                bool wasResolved;
                ext.CustomPropertyManager[config].Get5(
                    propName, false, out _, out resolved, out wasResolved);
                if (string.IsNullOrWhiteSpace(resolved))
                {
                    ext.CustomPropertyManager[""].Get5(
                        propName, false, out _, out resolved, out wasResolved);
                }
                return string.IsNullOrWhiteSpace(resolved) ? null : resolved.Trim();
            }
            catch (Exception ex)
            {
                Logger.WriteLine("ReadCustomProperty(" + propName + ") hatası: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries several property names in a fixed order and returns the first non-blank value.
        /// With none found the part gets R0, so a revision from this method is never blank.
        /// </summary>
        private static string ReadRevision(ModelDoc2 model, string config)
        {
            string[] candidates = { "Revision", "Rev", "Revizyon", "REV", "REVISION" };
            foreach (string candidate in candidates)
            {
                string value = ReadCustomProperty(model, config, candidate);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return "R0";
        }




        /// <summary>
        /// Returns the keys of every document open at the time of the call, compared ignoring case.
        /// If enumeration fails the set may be partial or empty. Any document missing from it
        /// counts as not initially open and can therefore be closed after its export.
        /// </summary>
        private HashSet<string> CaptureOpenDocumentKeys()
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object[] docs = _swApp.GetDocuments() as object[];
                if (docs != null)
                {
                    foreach (object rawDoc in docs)
                    {
                        ModelDoc2 doc = rawDoc as ModelDoc2;
                        if (doc == null) continue;
                        string key = GetDocumentKey(doc);
                        if (!string.IsNullOrEmpty(key)) keys.Add(key);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("CaptureOpenDocumentKeys warning: " + ex.Message);
            }
            Logger.WriteLine("Export başlangıcında açık doküman sayısı: " + keys.Count);
            return keys;
        }

        /// <summary>
        /// Prefers the trimmed full path. An unsaved document has no path, so it is keyed by TITLE:
        /// plus its title, for example TITLE:Part3. Null input, or both reads blank or failing,
        /// gives string.Empty. These keys are what the host check and the open-document snapshot
        /// compare.
        /// </summary>
        private static string GetDocumentKey(ModelDoc2 doc)
        {
            if (doc == null) return string.Empty;
            try
            {
                string path = doc.GetPathName();
                if (!string.IsNullOrWhiteSpace(path)) return path.Trim();
            }
            catch { }
            try
            {
                string title = doc.GetTitle();
                return string.IsNullOrWhiteSpace(title) ? string.Empty : ("TITLE:" + title.Trim());
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Parçayı açar ve PartDoc.ExportToDWG2 (swExportToDWG_ExportSheetMetal) ile
        /// düz açınımı DXF olarak export eder; seçenek açıksa bükme çentikleri eklenir.
        /// </summary>
        private void ExportFlatPatternDxf(
            SheetMetalPartInfo info,
            string dxfPath,
            HashSet<string> initiallyOpenDocuments,
            bool closeComponentDocumentsAfterExport,
            string hostDocumentTitle,
            string hostDocumentKey)
        {
            // The error codes start at 0 and change only if this method opens or activates the
            // part; they feed only the ExportSheetMetalDxf error text. The three temp paths stay
            // null until a file is created, which is how the finally block knows what to delete.
            int openErrors = 0;
            int openWarnings = 0;
            int activateErrors = 0;
            string tempCleanDxf = null;
            string tempSwDxf = null;
            string tempBendReferenceDxf = null;
            ModelDoc2 partModel = null;

            // A failed lookup counts as not open. justOpenedHere is decided before OpenDoc6, so it
            // records whether the document was already open before this call.
            try { partModel = _swApp.GetOpenDocumentByName(info.FullPath) as ModelDoc2; } catch { }
            bool justOpenedHere = partModel == null;
            partModel = partModel ?? (ModelDoc2)_swApp.OpenDoc6(
                info.FullPath,
                (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                info.Configuration,
                ref openErrors,
                ref openWarnings);

            if (partModel == null)
            {
                throw new InvalidOperationException(
                    $"Parça açılamadı (err={openErrors}, warn={openWarnings}): {info.FullPath}");
            }

            string openedDocumentKey = GetDocumentKey(partModel);
            // The host document is never closed. Any other document is closed when the run is an
            // assembly run, when this method opened it, or when it was missing from the start
            // snapshot. Example: exporting from an open part makes that part the host, so it stays
            // open. In an assembly run every processed component document is closed, even one the
            // user had open beforehand.
            bool isHostDocument =
                !string.IsNullOrWhiteSpace(hostDocumentKey) &&
                string.Equals(openedDocumentKey, hostDocumentKey, StringComparison.OrdinalIgnoreCase);
            bool closeProcessedDocumentAfterExport =
                !isHostDocument && (
                    closeComponentDocumentsAfterExport ||
                    justOpenedHere ||
                    !initiallyOpenDocuments.Contains(openedDocumentKey));
            try
            {
            activateErrors = 0;
            // Activation with a rebuild makes the part the active document before the
            // configuration switch and export. Its error code is kept only for messages, so a
            // failed activation does not stop the export.
            _swApp.ActivateDoc3(
                partModel.GetTitle(),
                false,
                (int)swRebuildOnActivation_e.swRebuildActiveDoc,
                ref activateErrors);

            if (!string.IsNullOrWhiteSpace(info.Configuration))
            {
                // If the requested configuration cannot be shown, the export continues in the
                // active configuration, and info.Configuration is overwritten with it. Later error
                // messages then name the configuration that was actually exported.
                bool shown = partModel.ShowConfiguration2(info.Configuration);
                if (!shown)
                {
                    string activeConfig = partModel.ConfigurationManager?.ActiveConfiguration?.Name ?? "";
                    Logger.WriteLine("Configuration fallback: " + info.PartName +
                                     ", requested=" + info.Configuration +
                                     ", active=" + activeConfig);
                    info.Configuration = activeConfig;
                }
            }
            // Passing false rebuilds the whole model rather than the top level only, after any
            // configuration change, so the flat pattern matches that configuration.
            partModel.ForceRebuild3(false);

            if (!string.IsNullOrWhiteSpace(info.ImagePath))
            {
                // The isometric image is taken while the part is active and rebuilt; its result is
                // not checked.
                SolidWorksImageExporter.TrySaveIsometricPng(partModel, info.ImagePath, _swApp);
            }

            PartDoc partDoc = (PartDoc)partModel;
            // The clean export carries geometry only, option value 1. The bend reference adds bend
            // lines, value 5. The plain and fallback exports also use value 5, so a non-notched
            // production DXF contains bend lines.
            int cleanOptions = (int)SheetMetalDxfOptions.Geometry;
            int bendReferenceOptions =
                (int)SheetMetalDxfOptions.Geometry |
                (int)SheetMetalDxfOptions.BendLines;

            // This condition must stay identical to useNotched in Export. The manifest's
            // ProductionDxfMode is computed from that copy, not from what actually happened here,
            // so a notch fallback is still reported as notched.
            if (_reportOptions.UseNotchedDxf() && _bendNotchShape != DxfBendNotchProcessor.NotchShape.None && _bendNotchWidthMm > 0 && _bendNotchDepthMm > 0)
            {
                // Any failure in the notched path, including a failed temp export, lands in the
                // catch, which replaces the output with the plain SolidWorks export.
                try
                {
                    // GUID-based temp names keep parts and runs from clashing. Both temp files
                    // exist before notching because the processor reads the clean file and the
                    // bend reference together.
                    tempCleanDxf = Path.Combine(Path.GetTempPath(), "flat2dxf_clean_" + Guid.NewGuid().ToString("N") + ".dxf");
                    tempBendReferenceDxf = Path.Combine(Path.GetTempPath(), "flat2dxf_bendref_" + Guid.NewGuid().ToString("N") + ".dxf");
                    ExportSheetMetalDxf(partDoc, info, tempCleanDxf, cleanOptions, "clean geometry", openErrors, openWarnings, activateErrors, dxfPath);
                    ExportSheetMetalDxf(partDoc, info, tempBendReferenceDxf, bendReferenceOptions, "bend reference", openErrors, openWarnings, activateErrors, dxfPath);
                    // The SolidWorks reference copy is made from the bend reference before
                    // notching, into the _preview folder beside the production DXF.
                    info.SolidWorksFlatDxfPath = TryCopySolidWorksFlatReferenceDxf(tempBendReferenceDxf, dxfPath);

                    DxfBendNotchProcessor.Result notchResult = DxfBendNotchProcessor.ApplyNotchesFromBendReference(
                        tempCleanDxf,
                        tempBendReferenceDxf,
                        _bendNotchWidthMm,
                        _bendNotchDepthMm,
                        _bendNotchShape);
                    // Zero notches is treated as an error, so the catch replaces the output with
                    // the plain SolidWorks export instead of moving an un-notched clean file into
                    // place.
                    if (notchResult.NotchesWritten <= 0)
                    {
                        throw new InvalidOperationException("Notch processor did not insert any notch geometry.");
                    }

                    // MoveReplacing replaces a file at the target only because conflict resolution
                    // in Export chose to overwrite it.
                    MoveReplacing(tempCleanDxf, dxfPath);
                    // Clearing the variable marks the file as moved, so the finally block skips
                    // it.
                    tempCleanDxf = null;
                    Logger.WriteLine(string.Format(
                        "DXF notched export: part={0}, shape={1}, widthMm={2:0.###}, depthMm={3:0.###}, bendLines={4}, notches={5}, target={6}",
                        info.PartName,
                        _bendNotchShape,
                        _bendNotchWidthMm,
                        _bendNotchDepthMm,
                        notchResult.BendLinesFound,
                        notchResult.NotchesWritten,
                        dxfPath));
                }
                catch (Exception notchEx)
                {
                    Logger.WriteLine(
                        "DXF notch fallback to SolidWorks default: part=" + info.PartName +
                        ", reason=" + notchEx.Message + ", target=" + dxfPath);

                    // The fallback takes a fresh export with bend lines, copies another reference
                    // and moves the export into place. If the first reference copy was already
                    // made, GetAvailableOutputPath names this one bracket_solidworks-flat_001.dxf.
                    // An exception here is not caught and fails the part.
                    string defaultFallbackDxf = Path.Combine(Path.GetTempPath(), "flat2dxf_sw_" + Guid.NewGuid().ToString("N") + ".dxf");
                    tempSwDxf = defaultFallbackDxf;
                    ExportSheetMetalDxf(partDoc, info, defaultFallbackDxf, bendReferenceOptions, "SolidWorks default fallback", openErrors, openWarnings, activateErrors, dxfPath);
                    info.SolidWorksFlatDxfPath = TryCopySolidWorksFlatReferenceDxf(defaultFallbackDxf, dxfPath);
                    MoveReplacing(defaultFallbackDxf, dxfPath);
                    tempSwDxf = null;
                }
            }
            else
            {
                // The plain path makes one export with geometry and bend lines, copies that same
                // file as the reference, then moves it to the target.
                string defaultDxf = Path.Combine(
                    Path.GetTempPath(),
                    "flat2dxf_sw_" + Guid.NewGuid().ToString("N") + ".dxf");
                tempSwDxf = defaultDxf;

                ExportSheetMetalDxf(partDoc, info, defaultDxf, bendReferenceOptions, "SolidWorks default", openErrors, openWarnings, activateErrors, dxfPath);
                info.SolidWorksFlatDxfPath = TryCopySolidWorksFlatReferenceDxf(defaultDxf, dxfPath);

                MoveReplacing(defaultDxf, dxfPath);
                tempSwDxf = null;
                Logger.WriteLine(string.Format(
                    "DXF SolidWorks default export: part={0}, sheetMetalOptions={1}, target={2}",
                    info.PartName,
                    bendReferenceOptions,
                    dxfPath));
            }

            // Checked again after the move, because the file at dxfPath is what every later step
            // reads.
            if (!File.Exists(dxfPath) || new FileInfo(dxfPath).Length <= 0)
            {
                throw new InvalidOperationException("DXF verification failed. target=" + dxfPath);
            }

            // Previews are written as separate files with closed-contour joining.
            // Do not modify or replace the production DXF used for CAM/machining.
            TryWriteJoinedContourPreview(dxfPath, info.PartName);
            // This render is the first attempt; Export tries again only when it left no file.
            if (!string.IsNullOrWhiteSpace(info.DxfPreviewPath))
            {
                DxfPreviewRenderer.TryRender(dxfPath, info.DxfPreviewPath, 2400, 1700);
            }

            }
            finally
            {
                // Cleanup runs even when the export threw. Leftover temp files are deleted with
                // errors ignored, then the document is closed if the close rule allows it.
                if (!string.IsNullOrEmpty(tempSwDxf) && File.Exists(tempSwDxf))
                {
                    try { File.Delete(tempSwDxf); } catch { }
                }
                if (!string.IsNullOrEmpty(tempCleanDxf) && File.Exists(tempCleanDxf))
                {
                    try { File.Delete(tempCleanDxf); } catch { }
                }
                if (!string.IsNullOrEmpty(tempBendReferenceDxf) && File.Exists(tempBendReferenceDxf))
                {
                    try { File.Delete(tempBendReferenceDxf); } catch { }
                }

                if (closeProcessedDocumentAfterExport)
                {
                    CloseProcessedPartDocument(partModel, info, hostDocumentTitle);
                }
                if (closeProcessedDocumentAfterExport && partModel != null)
                {
                    // The COM reference is released, and the collection passes run, only for
                    // documents that were closed.
                    try { Marshal.ReleaseComObject(partModel); } catch { }
                    ForceComCleanup();
                }
            }
        }


        /// <summary>
        /// Writes a joined-contour copy to a _preview folder beside the production DXF, so
        /// Dxf\bracket.dxf gives Dxf\_preview\bracket_joined.dxf. Success and skip are both only
        /// logged, and any exception is logged, so the production export is never affected by this
        /// step.
        /// </summary>
        private static void TryWriteJoinedContourPreview(string dxfPath, string partName)
        {
            try
            {
                string productionFolder = Path.GetDirectoryName(dxfPath);
                string fileBaseName = Path.GetFileNameWithoutExtension(dxfPath);
                if (string.IsNullOrWhiteSpace(productionFolder) || string.IsNullOrWhiteSpace(fileBaseName)) return;

                string previewFolder = Path.Combine(productionFolder, "_preview");
                Directory.CreateDirectory(previewFolder);
                string joinedPath = Path.Combine(previewFolder, fileBaseName + "_joined.dxf");

                DxfClosedContourJoiner.Result joinResult;
                string skipReason;
                if (DxfClosedContourJoiner.TryWriteJoinedCopy(dxfPath, joinedPath, out joinResult, out skipReason))
                {
                    Logger.WriteLine(string.Format(
                        "DXF joined contour preview: part={0}, sourceEntities={1}, contours={2}, joinedEntities={3}, target={4}",
                        partName,
                        joinResult.SourceEntities,
                        joinResult.ClosedContours,
                        joinResult.JoinedEntities,
                        joinedPath));
                }
                else
                {
                    Logger.WriteLine("DXF joined contour preview skipped: part=" + partName + ", reason=" + skipReason + ", source=" + dxfPath);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("DXF joined contour preview warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies a raw SolidWorks export into _preview as name_solidworks-flat.dxf, using a
        /// numbered name if that file exists, and returns the new path. A missing source, no folder
        /// or base name, or a copy error returns string.Empty, which callers store as having no
        /// reference. Overwrite is false because GetAvailableOutputPath has already picked a free
        /// name.
        /// </summary>
        private static string TryCopySolidWorksFlatReferenceDxf(string sourceDxfPath, string productionDxfPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceDxfPath) || !File.Exists(sourceDxfPath))
                {
                    return string.Empty;
                }

                string productionFolder = Path.GetDirectoryName(productionDxfPath);
                string fileBaseName = Path.GetFileNameWithoutExtension(productionDxfPath);
                if (string.IsNullOrWhiteSpace(productionFolder) || string.IsNullOrWhiteSpace(fileBaseName))
                {
                    return string.Empty;
                }

                string previewFolder = Path.Combine(productionFolder, "_preview");
                Directory.CreateDirectory(previewFolder);
                string targetPath = Path.Combine(previewFolder, fileBaseName + "_solidworks-flat.dxf");
                targetPath = GetAvailableOutputPath(targetPath);

                File.Copy(sourceDxfPath, targetPath, false);
                Logger.WriteLine("Technical drawing SolidWorks flat reference DXF: " + targetPath);
                return targetPath;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("SolidWorks flat reference DXF copy warning: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the path unchanged when it is blank or free. Otherwise it appends _001 to _999
        /// and takes the first free name, so a.dxf is followed by a_001.dxf. With all 999 taken, it
        /// appends a local timestamp instead.
        /// </summary>
        private static string GetAvailableOutputPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(path);
            string baseName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int index = 1; index < 1000; index++)
            {
                string candidate = Path.Combine(directory, baseName + "_" + index.ToString("000", CultureInfo.InvariantCulture) + extension);
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return Path.Combine(directory, baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + extension);
        }

        /// <summary>
        /// Closes the document by title, or by file name when no title is available. It then asks
        /// SolidWorks whether the full path is still open and closes again by file name if so. Each
        /// step logs its own errors, so one failure does not skip the next. Finally the host is
        /// activated by title so the user's document is active again; errors there are swallowed.
        /// </summary>
        private void CloseProcessedPartDocument(ModelDoc2 partModel, SheetMetalPartInfo info, string hostDocumentTitle)
        {
            if (partModel == null) return;
            string title = string.Empty;
            try { title = partModel.GetTitle(); } catch { }
            try
            {
                if (!string.IsNullOrWhiteSpace(title))
                {
                    _swApp.CloseDoc(title);
                }
                else if (!string.IsNullOrWhiteSpace(info.FullPath))
                {
                    _swApp.CloseDoc(Path.GetFileName(info.FullPath));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("CloseDoc warning: " + info.FullPath + " -> " + ex.Message);
            }
            try
            {
                if (!string.IsNullOrWhiteSpace(info.FullPath) && _swApp.GetOpenDocumentByName(info.FullPath) != null)
                {
                    _swApp.CloseDoc(Path.GetFileName(info.FullPath));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("CloseDoc verification warning: " + info.FullPath + " -> " + ex.Message);
            }
            try
            {
                int errors = 0;
                if (!string.IsNullOrWhiteSpace(hostDocumentTitle))
                {
                    _swApp.ActivateDoc3(hostDocumentTitle, false, (int)swRebuildOnActivation_e.swUserDecision, ref errors);
                }
            }
            catch { }
            Logger.WriteLine("Processed part document closed: " + (string.IsNullOrWhiteSpace(title) ? info.FullPath : title));
        }

        /// <summary>
        /// Two collect-and-wait passes: objects whose finalizers run in the first pass become
        /// collectable only in the second, so released COM wrappers are freed before the next part
        /// is opened.
        /// </summary>
        private static void ForceComCleanup()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Writes a semicolon-separated list under a localized header, sorted by material, then
        /// thickness, then part name. Thickness uses invariant format, so 1.5 is written, not 1,5.
        /// Text fields go through EscapeCsv. On an IOException the same content goes to a
        /// timestamped sibling file, and the path actually written is returned.
        /// </summary>
        private static string WriteBom(string path, List<SheetMetalPartInfo> parts)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(LocalizationManager.T("BomHeader"));

            foreach (SheetMetalPartInfo p in parts
                .OrderBy(x => x.Material)
                .ThenBy(x => x.ThicknessMm)
                .ThenBy(x => x.PartName))
            {
                sb.Append(EscapeCsv(p.PartName)).Append(';');
                sb.Append(EscapeCsv(p.Material)).Append(';');
                sb.Append(p.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
                sb.Append(p.Quantity).Append(';');
                sb.AppendLine(EscapeCsv(p.DxfPath ?? string.Empty));
            }

            try
            {
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                return path;
            }
            catch (IOException ex)
            {
                // Excel may keep the BOM workbook locked while the tool is running.
                // Keep the export flowing instead of failing all progress at the end.
                string dir = Path.GetDirectoryName(path);
                string name = Path.GetFileNameWithoutExtension(path);
                string ext = Path.GetExtension(path);
                string fallbackPath = Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ext);
                Logger.WriteLine("BOM file is locked, writing fallback BOM: " + fallbackPath + " Error: " + ex.Message);
                File.WriteAllText(fallbackPath, sb.ToString(), new UTF8Encoding(true));
                return fallbackPath;
            }
        }


        /// <summary>
        /// Failures come first, then the normalised warnings. AddReportLine trims each line and
        /// drops blanks and case-insensitive duplicates. The same issue on one part collapses to
        /// one line, while the same issue on two parts stays as two lines because the part-name
        /// suffix differs.
        /// </summary>
        private static List<string> BuildErrorReportLines(List<string> errors, List<string> warnings)
        {
            List<string> lines = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string error in errors ?? Enumerable.Empty<string>())
            {
                AddReportLine(lines, seen, error);
            }

            foreach (string warning in warnings ?? Enumerable.Empty<string>())
            {
                AddReportLine(lines, seen, NormalizeWarningForReport(warning));
            }

            return lines;
        }

        /// <summary>
        /// Maps known warning families to one fixed sentence each and keeps the trailing part name
        /// as a ": name" suffix; unknown warnings pass through unchanged. The first matching test
        /// wins, so order matters: a warning mentioning both Hole callout and Sheet format is
        /// reported as a hole callout warning.
        /// </summary>
        private static string NormalizeWarningForReport(string warning)
        {
            if (string.IsNullOrWhiteSpace(warning))
            {
                return string.Empty;
            }

            string partName = ExtractTrailingPartName(warning);
            string suffix = string.IsNullOrWhiteSpace(partName) ? string.Empty : ": " + partName;

            if (warning.IndexOf("Sheet metal drawing is marked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                warning.IndexOf("Sheet metal output is marked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Example: "Sheet metal output is marked 'X' because required production data is
                // missing: Material, Revision: P-01" yields part P-01. Stripping ": P-01" and
                // reading after "missing:" gives "missing Material, Revision", so the result ends
                // "because missing Material, Revision.: P-01". The status printed is always the
                // fixed FOR REVIEW text, whatever the original said.
                string coreWarning = warning;
                if (!string.IsNullOrWhiteSpace(partName) && coreWarning.EndsWith(": " + partName, StringComparison.OrdinalIgnoreCase))
                {
                    coreWarning = coreWarning.Substring(0, coreWarning.Length - partName.Length - 2);
                }

                string missingText = "required production data";
                int missingIndex = coreWarning.IndexOf("missing:", StringComparison.OrdinalIgnoreCase);
                if (missingIndex >= 0)
                {
                    missingText = "missing " + coreWarning.Substring(missingIndex + "missing:".Length).Trim().TrimEnd('.');
                }

                return "Sheet metal output is marked 'FOR REVIEW - NOT RELEASED FOR MANUFACTURING' because " + missingText + "." + suffix;
            }

            if (warning.IndexOf("Flat pattern view not generated", StringComparison.OrdinalIgnoreCase) >= 0 ||
                warning.IndexOf("DXF flat pattern remains the controlling manufacturing file", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Flat pattern view not generated; DXF flat pattern remains the controlling manufacturing file." + suffix;
            }

            if (warning.IndexOf("Automatic dimensions were not added", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Automatic dimensions were not added. The drawing was still created." + suffix;
            }

            if (warning.IndexOf("Model dimension import", StringComparison.OrdinalIgnoreCase) >= 0 ||
                warning.IndexOf("InsertModelAnnotations", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Automatic model dimension import unavailable. The drawing was still created." + suffix;
            }

            if (warning.IndexOf("Center mark", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Center mark insertion unavailable. The drawing was still created." + suffix;
            }

            if (warning.IndexOf("Hole callout", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Hole callout insertion unavailable. The drawing was still created." + suffix;
            }

            if (warning.IndexOf("DISP_E_BADINDEX", StringComparison.OrdinalIgnoreCase) >= 0 ||
                warning.IndexOf("Sheet activation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                warning.IndexOf("Sheet format", StringComparison.OrdinalIgnoreCase) >= 0 ||
                warning.IndexOf("NewSheet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                warning.IndexOf("requested sheet", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Technical drawing sheet setup warning. The drawing was still created." + suffix;
            }

            if (warning.IndexOf("Sheet metal note insertion", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Technical drawing note insertion warning. The drawing was still created." + suffix;
            }

            return warning;
        }

        /// <summary>
        /// Takes the trimmed text after the last ": " as the part name. It is rejected when nothing
        /// follows, when it exceeds 120 characters, or when it holds a line break. A warning
        /// without a part suffix but with an inner ": " still yields its tail, so "x: y" gives "y".
        /// </summary>
        private static string ExtractTrailingPartName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            int index = value.LastIndexOf(": ", StringComparison.Ordinal);
            if (index < 0 || index + 2 >= value.Length)
            {
                return string.Empty;
            }

            string suffix = value.Substring(index + 2).Trim();
            if (suffix.Length > 120 || suffix.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                return string.Empty;
            }

            return suffix;
        }

        /// <summary>
        /// Blank lines are dropped. Otherwise the trimmed line is added only the first time the
        /// caller's set accepts it, and that set's comparer decides what counts as a duplicate.
        /// </summary>
        private static void AddReportLine(List<string> lines, HashSet<string> seen, string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            string normalized = line.Trim();
            if (seen.Add(normalized))
            {
                lines.Add(normalized);
            }
        }

        /// <summary>
        /// The first line is the localized summary with part name and message, followed by indented
        /// part data. The last line is ex.ToString(), so inner exceptions and the stack trace are
        /// included. The trailing newline is trimmed so the entry joins cleanly into the report.
        /// </summary>
        private static string BuildExportErrorMessage(SheetMetalPartInfo info, Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(LocalizationManager.T("PartExportFailed", info.PartName, ex.Message));
            sb.AppendLine("  PartName: " + info.PartName);
            sb.AppendLine("  FullPath: " + info.FullPath);
            sb.AppendLine("  Configuration: " + info.Configuration);
            sb.AppendLine("  Material: " + info.Material);
            sb.AppendLine("  ThicknessMm: " + info.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("  Quantity: " + info.Quantity);
            sb.AppendLine("  DxfPath: " + info.DxfPath);
            sb.AppendLine("  Error: " + ex);
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore, trims, then replaces
        /// spaces, so " Part A/B " gives "Part_A_B". Blank input gives the localized Unknown text.
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return LocalizationManager.T("Unknown");
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Trim().Replace(' ', '_');
        }

        /// <summary>
        /// Zero or negative thickness gives 0mm. Otherwise it uses up to three decimals in
        /// invariant culture with no trailing zeros: 2.0 gives 2mm, 1.5 gives 1.5mm and 0.12345
        /// gives 0.123mm.
        /// </summary>
        private static string FormatThickness(double mm)
        {
            if (mm <= 0.0) return "0mm";
            return mm.ToString("0.###", CultureInfo.InvariantCulture) + "mm";
        }

        /// <summary>
        /// Quotes a field only when it contains the semicolon separator, a quote or a line break,
        /// and doubles any inner quotes, so a"b becomes "a""b". Null and empty give string.Empty.
        /// Commas are left alone because the separator is a semicolon.
        /// </summary>
        internal static string EscapeCsv(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            if (s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        private static void Report(
            IProgress<ProgressReport> progress,
            int current, int total, string status, string log)
        {
            // A null progress makes every report a no-op, so callers may pass null. A null status
            // is used for log-only updates, and 0 of 0 marks scanning before any part count is
            // known.
            if (progress == null) return;
            progress.Report(new ProgressReport
            {
                CurrentStep = current,
                TotalSteps  = total,
                StatusText  = status,
                LogLine     = log
            });
        }
    }
}
