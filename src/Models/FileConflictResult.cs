/*
 * Records how one output path clash was handled: the strategy chosen, the path finally used, any
 * archived copy's path, and a cancel flag.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class FileConflictResult
    {
        public string OutputPath { get; set; }
        public FileConflictStrategy Action { get; set; }
        public string FinalPath { get; set; }
        public string ArchivedPath { get; set; }
        public bool Cancelled { get; set; }
    }
}
