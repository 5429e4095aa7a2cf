namespace SheetMetalDxfExporter
{
    /// <summary>
    /// One exported row: a part file in one configuration, with its quantity in the assembly and
    /// the paths of everything written for it. A plain holder; ExportManager fills it.
    /// </summary>
    public sealed class SheetMetalPartInfo
    {
        public string FullPath { get; set; }
        public string Configuration { get; set; }
        public string PartName { get; set; }
        public int Quantity { get; set; }
        public string Material { get; set; }
        public string Revision { get; set; }
        public double ThicknessMm { get; set; }
        public string DxfPath { get; set; }
        public string ImagePath { get; set; }
        public string DxfPreviewPath { get; set; }
        public string SolidWorksFlatDxfPath { get; set; }
        public string QualityStatus { get; set; }
        public string QualityNotes { get; set; }
        public string DrawingPath { get; set; }
        public string DrawingPdfPath { get; set; }
    }
}
