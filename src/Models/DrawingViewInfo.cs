/*
 * Describes one placed drawing view: its names, position, box size, scale, sheet and flat-pattern
 * flag.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class DrawingViewInfo
    {
        public string Name { get; set; }
        public string SolidWorksViewName { get; set; }
        /// <summary>
        /// Typed as object, so readers must cast it before use.
        /// </summary>
        public object View { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double BoxWidth { get; set; }
        public double BoxHeight { get; set; }
        public double Scale { get; set; }
        public bool IsFlatPattern { get; set; }
        public string SheetName { get; set; }
    }
}
