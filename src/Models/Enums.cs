/*
 * Defines the option enums shared by the file-management and packaging models: folder layout,
 * naming, conflict handling, output kinds, and how the source file is kept, linked and checked.
 */
namespace SheetMetalDxfExporter.Models
{
    public enum FileManagementMode
    {
        QuickSave,
        ProjectFolder,
        CustomerProjectStructure
    }

    public enum RevisionFolderMode
    {
        RevisionInFilename,
        RevisionAsFolder
    }

    public enum FileNameMode
    {
        PreserveSourceFilename,
        CustomNamingPattern
    }

    /// <summary>
    /// Ask is value zero, so a ConflictStrategy left unset in ProjectFileSettings means Ask.
    /// </summary>
    public enum FileConflictStrategy
    {
        Ask,
        Overwrite,
        AutoIncrement,
        ArchiveExisting,
        Cancel
    }

    /// <summary>
    /// Used by CustomerPackageFile.Type to say what each packaged file is.
    /// </summary>
    public enum OutputFileType
    {
        Source,
        SourceLink,
        Dxf,
        Pdf,
        Step,
        SolidWorks,
        SheetFormat,
        Preview,
        Report,
        Log,
        Readme,
        Metadata,
        Archive
    }

    /// <summary>
    /// ReferenceOriginal is value zero and is therefore the default SourceMode in both
    /// ProjectFileSettings and ProjectFileContext.
    /// </summary>
    public enum SourceMode
    {
        ReferenceOriginal,
        CopyToProject,
        PackAndGo
    }

    public enum SourceLinkMode
    {
        None,
        CreateShortcut,
        CreateTextReference,
        CreateShortcutAndTextReference
    }

    /// <summary>
    /// Valid is value zero, which is why ProjectFileContext initializes its status to Unknown
    /// explicitly.
    /// </summary>
    public enum SourceReferenceStatus
    {
        Valid,
        Missing,
        Moved,
        Unknown
    }

    public enum PackageMode
    {
        OutputsOnly,
        OutputsWithActiveSource,
        FullPackAndGo
    }
}
