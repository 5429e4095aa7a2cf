/*
 * Describes one file for a customer zip: its output type, where it is read from, its path inside
 * the archive, and whether it is required and present.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class CustomerPackageFile
    {
        public OutputFileType Type { get; set; }
        public string SourcePath { get; set; }
        public string ZipRelativePath { get; set; }
        public string FileName { get; set; }
        public bool Required { get; set; }
        public bool Exists { get; set; }
    }
}
