using System;
using System.Collections.Generic;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    public sealed class ProjectFileManager
    {
        public ProjectFileContext BuildContextFromPartInfo(SheetMetalPartInfo info, ReportOptions options) { throw new NotImplementedException("SKELETON"); }
        public ProjectFolderMap BuildFolderMap(ProjectFileContext context, ProjectFileSettings settings) { throw new NotImplementedException("SKELETON"); }
        public void EnsureFolders(ProjectFolderMap map) { throw new NotImplementedException("SKELETON"); }
        public SourceShortcutResult CreateSourceShortcut(ProjectFileContext context, ProjectFolderMap map) { throw new NotImplementedException("SKELETON"); }
        public SourceTextReferenceResult CreateSourceLocationText(ProjectFileContext context, ProjectFolderMap map) { throw new NotImplementedException("SKELETON"); }
        public string BuildFileName(ProjectFileContext context, OutputFileType type, string extensionWithoutDot, ProjectFileSettings settings) { throw new NotImplementedException("SKELETON"); }
        public string BuildOutputPath(ProjectFileContext context, ProjectFolderMap map, OutputFileType type, string extensionWithoutDot, ProjectFileSettings settings) { throw new NotImplementedException("SKELETON"); }
        public FileConflictResult ResolveConflict(string outputPath, FileConflictStrategy strategy, ProjectFolderMap map) { throw new NotImplementedException("SKELETON"); }
        public GeneratedOutputFile ToGeneratedFile(OutputFileType type, string path, string revisionFolder) { throw new NotImplementedException("SKELETON"); }
        public string WriteProjectMetadata(ProjectFileContext context, ProjectFolderMap map, IList<GeneratedOutputFile> files) { throw new NotImplementedException("SKELETON"); }
    }
}
