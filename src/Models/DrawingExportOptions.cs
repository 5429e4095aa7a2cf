/*
 * A plain settings object for a drawing export. It holds view and annotation switches, file paths,
 * title-block text and a few numbers. Most switches default to true, and strings without an
 * initializer default to null. The class checks nothing and does no work, so any validation falls
 * to the code that reads these values.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class DrawingExportOptions
    {
        public bool IncludeFrontView { get; set; } = true;
        public bool IncludeTopView { get; set; } = true;
        public bool IncludeRightView { get; set; } = true;
        public bool IncludeIsometricView { get; set; } = true;
        public bool IncludeFlatPatternView { get; set; } = true;
        public bool CreateSeparateFlatPatternSheet { get; set; } = true;
        /// <summary>
        /// This is the only view switch with no initializer, so it defaults to false while the
        /// other view switches default to true.
        /// </summary>
        public bool IncludeLeftView { get; set; }
        public bool AddAutoDimensions { get; set; } = true;
        public bool AddHoleDimensions { get; set; } = true;
        public bool AddOverallDimensions { get; set; } = true;
        public bool AddBendAnnotations { get; set; } = true;
        public bool ExportPdf { get; set; } = true;
        public bool SaveSlddrw { get; set; } = true;

        /// <summary>
        /// The path properties below have no defaults and stay null until set. Nothing here checks
        /// that the files exist.
        /// </summary>
        public string DrawingTemplatePath { get; set; }
        public string SheetFormatPath { get; set; }
        /// <summary>
        /// Paper size, orientation and projection are free strings. A misspelled value such as
        /// "landscape" is accepted here unchanged.
        /// </summary>
        public string PaperSize { get; set; } = "A3";
        public string Orientation { get; set; } = "Landscape";
        public string ProjectionType { get; set; } = "ThirdAngle";
        public string DxfPath { get; set; }
        public string SolidWorksFlatPatternDxfPath { get; set; }
        public string BendTableCsvPath { get; set; }
        public string BendTableStatus { get; set; }
        /// <summary>
        /// This defaults to 0. The class enforces no range, so zero or negative values pass
        /// through.
        /// </summary>
        public double Scale { get; set; }
        public string CompanyName { get; set; }
        public string DrawingNumber { get; set; }
        public string PartNumber { get; set; }
        public string Revision { get; set; }
        public string Material { get; set; }
        public string Description { get; set; }
        public string DrawnBy { get; set; }
        /// <summary>
        /// This defaults to 0 and is not derived from any other property here.
        /// </summary>
        public double ThicknessMm { get; set; }
        public string Finish { get; set; } = "Raw material, deburr only";
        public string ReleaseStatus { get; set; }
        public string Weight { get; set; }
        public string SurfaceTreatment { get; set; }
        public string DeburrNote { get; set; }
        public string BendRadiusNote { get; set; } = "Internal unless otherwise specified";
        public string UnitNote { get; set; }
        public string CopyrightNote { get; set; }
        /// <summary>
        /// The tolerance, roughness and title-block values are preset text that is shown as
        /// written, not parsed numbers.
        /// </summary>
        public string SurfaceRoughness { get; set; } = "6.4 um";
        public string ManufacturingToleranceLinear { get; set; } = "+/-0.2 mm";
        public string ManufacturingToleranceAngular { get; set; } = "+/-1 DEG";
        public string TitleBlockScale { get; set; } = "AS SHOWN";
        public string TitleBlockFontFamily { get; set; } = "Segoe UI";
        public string CheckedBy { get; set; }
        public string ApprovedBy { get; set; }
        public string DrawingDate { get; set; }
    }
}
