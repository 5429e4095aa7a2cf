/*
 * Records a source file's path, the shortcut and text-reference files that point to it, and its
 * reference status.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class SourceReferenceInfo
    {
        public string SourceFilePath { get; set; }
        public string ShortcutPath { get; set; }
        public string TextReferencePath { get; set; }
        public SourceReferenceStatus Status { get; set; }
    }
}
