/*
 * Gathers what is known about one export job: where the source file is and its name parts, whether
 * it is saved and should be copied, how it is linked, and the customer, project, part, revision
 * and material details.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class ProjectFileContext
    {
        public SourceMode SourceMode { get; set; }
        public string SourceFilePath { get; set; }
        public string SourceFolderPath { get; set; }
        public string SourceFileName { get; set; }
        public string SourceBaseName { get; set; }
        public string SourceExtension { get; set; }
        public bool IsSourceSaved { get; set; }
        public bool ShouldCopySourceToProject { get; set; }
        /// <summary>
        /// Defaults to both a shortcut and a text reference, the same default ProjectFileSettings
        /// uses.
        /// </summary>
        public SourceLinkMode SourceLinkMode { get; set; } = SourceLinkMode.CreateShortcutAndTextReference;
        /// <summary>
        /// Set to Unknown explicitly, since Valid is the enum's zero value and would otherwise be
        /// the default.
        /// </summary>
        public SourceReferenceStatus SourceReferenceStatus { get; set; } = SourceReferenceStatus.Unknown;

        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public string ProjectCode { get; set; }
        public string ProjectName { get; set; }
        public string DrawingNumber { get; set; }
        public string PartName { get; set; }
        public string Revision { get; set; }
        public string Material { get; set; }
        /// <summary>
        /// Thickness and CreatedAt are strings, so no unit, number or date format is enforced here.
        /// </summary>
        public string Thickness { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; }
    }
}
