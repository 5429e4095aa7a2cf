/*
 * Holds the user options for where and how export files are written: the root folder, which folder
 * levels to build, naming and character cleanup rules, conflict handling and path length limits.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class ProjectFileSettings
    {
        public string RootFolderPath { get; set; }
        /// <summary>
        /// Initializers make the full customer and project structure with a revision folder the
        /// default; SourceMode, FileNameMode and ConflictStrategy have none, so they start as
        /// ReferenceOriginal, PreserveSourceFilename and Ask.
        /// </summary>
        public FileManagementMode Mode { get; set; } = FileManagementMode.CustomerProjectStructure;
        public RevisionFolderMode RevisionFolderMode { get; set; } = RevisionFolderMode.RevisionAsFolder;
        public SourceMode SourceMode { get; set; }
        public SourceLinkMode SourceLinkMode { get; set; } = SourceLinkMode.CreateShortcutAndTextReference;
        public FileNameMode FileNameMode { get; set; }
        public FileConflictStrategy ConflictStrategy { get; set; }
        public bool UseCustomerFolder { get; set; } = true;
        public bool UseProjectFolder { get; set; } = true;
        public bool UseSourceBaseNameFolder { get; set; } = true;
        public bool UseRevisionFolder { get; set; } = true;
        public bool SanitizeTurkishCharacters { get; set; } = true;
        public bool ReplaceSpacesWithUnderscore { get; set; } = true;
        /// <summary>
        /// Defaults to 120 characters; nothing here checks that the value is positive.
        /// </summary>
        public int MaxFileNameLength { get; set; } = 120;
        public bool WarnWhenPathTooLong { get; set; } = true;
        public string NamingPatternId { get; set; }
    }
}
