using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    /// <summary>
    /// Lays out the project folders of one exported part (root / customer / project / source name /
    /// revision, then one folder per output kind), names its output files, settles clashes with
    /// existing files and writes the link back to the original source.
    /// </summary>
    public sealed class ProjectFileManager
    {
        public ProjectFileContext BuildContextFromPartInfo(SheetMetalPartInfo info, ReportOptions options)
        {
            string path = info.FullPath ?? string.Empty;
            bool exists = path.Length > 0 && File.Exists(path);
            return new ProjectFileContext
            {
                SourceFilePath = info.FullPath,
                SourceFolderPath = path.Length > 0 ? Path.GetDirectoryName(path) : null,
                SourceFileName = path.Length > 0 ? Path.GetFileName(path) : null,
                // The stem with invalid file name characters replaced, so output names built from it
                // are always valid.
                SourceBaseName = ReportOptions.SourceFileStem(info),
                SourceExtension = path.Length > 0 ? Path.GetExtension(path) : null,
                IsSourceSaved = path.Length > 0,
                SourceReferenceStatus = exists ? SourceReferenceStatus.Valid : SourceReferenceStatus.Missing,
                CustomerName = options?.CustomerName,
                ProjectName = options?.ProjectName,
                PartName = info.PartName,
                Revision = info.Revision,
                Material = info.Material,
                Thickness = ReportOptions.Thickness(info.ThicknessMm),
                CreatedBy = Environment.UserName,
                CreatedAt = DateTime.Now.ToString("s", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// A customer or project level is left out when its name is blank, when its Use*Folder
        /// setting is off, or when the mode does not have it (QuickSave has neither, ProjectFolder
        /// no customer). RevisionFolder is always set: it is the deepest level, and the output
        /// folders sit under it.
        /// </summary>
        public ProjectFolderMap BuildFolderMap(ProjectFileContext context, ProjectFileSettings settings)
        {
            ProjectFolderMap map = new ProjectFolderMap { Root = settings.RootFolderPath };
            string current = map.Root;
            if (settings.Mode == FileManagementMode.CustomerProjectStructure && settings.UseCustomerFolder && !string.IsNullOrWhiteSpace(context.CustomerName))
            {
                current = map.CustomerFolder = Path.Combine(current, CleanName(context.CustomerName, settings));
            }
            if (settings.Mode != FileManagementMode.QuickSave && settings.UseProjectFolder && !string.IsNullOrWhiteSpace(context.ProjectName))
            {
                current = map.ProjectFolder = Path.Combine(current, CleanName(context.ProjectName, settings));
            }
            if (settings.UseSourceBaseNameFolder)
            {
                current = map.SourceBaseNameFolder = Path.Combine(current, CleanName(context.SourceBaseName, settings));
            }
            if (settings.UseRevisionFolder && settings.RevisionFolderMode == RevisionFolderMode.RevisionAsFolder)
            {
                current = Path.Combine(current, CleanName(RevisionOrDefault(context), settings));
            }

            map.RevisionFolder = current;
            map.SourceLink = Path.Combine(current, "00_Source");
            map.SourceCopy = map.SourceLink;
            map.Dxf = Path.Combine(current, "01_DXF");
            map.Pdf = Path.Combine(current, "02_PDF");
            map.SheetFormats = Path.Combine(current, "03_SheetFormats");
            map.Preview = Path.Combine(current, "04_Preview");
            map.Reports = Path.Combine(current, "05_Reports");
            map.Logs = Path.Combine(current, "06_Logs");
            map.Step = Path.Combine(current, "07_STEP");
            map.SolidWorks = Path.Combine(current, "08_SolidWorks");
            map.Archive = Path.Combine(current, "09_Archive");
            return map;
        }

        public void EnsureFolders(ProjectFolderMap map)
        {
            foreach (string folder in new[] { map.RevisionFolder, map.SourceLink, map.SourceCopy, map.Dxf, map.Pdf, map.SheetFormats, map.Preview, map.Reports, map.Logs, map.Step, map.SolidWorks, map.Archive })
            {
                if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Writes an Internet Shortcut (.url) to the source file: a plain-text shortcut that Windows
        /// Explorer opens like any other. Nothing is written when the link mode has no shortcut or
        /// the source file does not exist.
        /// </summary>
        public SourceShortcutResult CreateSourceShortcut(ProjectFileContext context, ProjectFolderMap map)
        {
            SourceShortcutResult result = new SourceShortcutResult();
            if (context.SourceLinkMode != SourceLinkMode.CreateShortcut && context.SourceLinkMode != SourceLinkMode.CreateShortcutAndTextReference)
            {
                return result;
            }
            if (context.SourceReferenceStatus != SourceReferenceStatus.Valid)
            {
                result.Warnings.Add("Source shortcut was not created because the source file was not found");
                return result;
            }

            try
            {
                string path = Path.Combine(map.SourceLink, context.SourceBaseName + ".url");
                File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(context.SourceFilePath).AbsoluteUri + "\r\n", Encoding.ASCII);
                result.ShortcutPath = path;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Source shortcut could not be written (" + ex.Message + ")");
            }
            return result;
        }

        public SourceTextReferenceResult CreateSourceLocationText(ProjectFileContext context, ProjectFolderMap map)
        {
            SourceTextReferenceResult result = new SourceTextReferenceResult();
            if (context.SourceLinkMode != SourceLinkMode.CreateTextReference && context.SourceLinkMode != SourceLinkMode.CreateShortcutAndTextReference)
            {
                return result;
            }

            try
            {
                string path = Path.Combine(map.SourceLink, context.SourceBaseName + "_SOURCE_LOCATION.txt");
                File.WriteAllLines(path, new[]
                {
                    "Flat2DXF Source Location",
                    "SourceFile=" + context.SourceFilePath,
                    "SourceFolder=" + context.SourceFolderPath,
                    "Revision=" + context.Revision,
                    "SourceStatus=" + context.SourceReferenceStatus,
                    "CreatedBy=" + context.CreatedBy,
                    "CreatedAt=" + context.CreatedAt,
                    "The original source file stays in its own folder; it was not moved or copied."
                }, new UTF8Encoding(true));
                result.TextPath = path;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// PreserveSourceFilename keeps the source base name. CustomNamingPattern reads
        /// NamingPatternId as a pattern of {Property} tokens of the context, e.g.
        /// "{PartName}_{Material}_{Thickness}". RevisionInFilename appends "_" and the revision.
        /// The result is cleaned and cut to MaxFileNameLength, extension included.
        /// </summary>
        public string BuildFileName(ProjectFileContext context, OutputFileType type, string extensionWithoutDot, ProjectFileSettings settings)
        {
            string name = context.SourceBaseName;
            if (settings.FileNameMode == FileNameMode.CustomNamingPattern && !string.IsNullOrWhiteSpace(settings.NamingPatternId))
            {
                name = Regex.Replace(settings.NamingPatternId, @"\{(\w+)\}",
                    m => Convert.ToString(typeof(ProjectFileContext).GetProperty(m.Groups[1].Value)?.GetValue(context), CultureInfo.InvariantCulture));
            }
            if (settings.RevisionFolderMode == RevisionFolderMode.RevisionInFilename)
            {
                name += "_" + RevisionOrDefault(context);
            }

            string extension = string.IsNullOrWhiteSpace(extensionWithoutDot) ? string.Empty : "." + extensionWithoutDot.Trim().TrimStart('.');
            name = CleanName(name, settings);
            if (settings.MaxFileNameLength > 0 && name.Length + extension.Length > settings.MaxFileNameLength)
            {
                name = name.Substring(0, Math.Max(1, settings.MaxFileNameLength - extension.Length)).TrimEnd('_', ' ', '.');
            }
            return name + extension;
        }

        public string BuildOutputPath(ProjectFileContext context, ProjectFolderMap map, OutputFileType type, string extensionWithoutDot, ProjectFileSettings settings)
        {
            return Path.Combine(FolderFor(map, type), BuildFileName(context, type, extensionWithoutDot, settings));
        }

        /// <summary>
        /// The export runs without a window, so Ask is answered with AutoIncrement: the existing
        /// file stays and the new one gets the first free "_001" style name. ArchiveExisting moves
        /// the old file into map.Archive and frees the path. Overwrite leaves the path as it is for
        /// the caller to overwrite.
        /// </summary>
        public FileConflictResult ResolveConflict(string outputPath, FileConflictStrategy strategy, ProjectFolderMap map)
        {
            FileConflictStrategy action = strategy == FileConflictStrategy.Ask ? FileConflictStrategy.AutoIncrement : strategy;
            FileConflictResult result = new FileConflictResult { OutputPath = outputPath, FinalPath = outputPath, Action = action };
            if (!File.Exists(outputPath))
            {
                return result;
            }

            switch (action)
            {
                case FileConflictStrategy.Cancel:
                    result.Cancelled = true;
                    break;
                case FileConflictStrategy.AutoIncrement:
                    result.FinalPath = CustomerPackageBuilder.GetAvailableFilePath(outputPath);
                    break;
                case FileConflictStrategy.ArchiveExisting:
                    Directory.CreateDirectory(map.Archive);
                    string stamped = Path.GetFileNameWithoutExtension(outputPath) + "_" +
                                     File.GetLastWriteTime(outputPath).ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) +
                                     Path.GetExtension(outputPath);
                    result.ArchivedPath = CustomerPackageBuilder.GetAvailableFilePath(Path.Combine(map.Archive, stamped));
                    File.Move(outputPath, result.ArchivedPath);
                    break;
            }
            return result;
        }

        public GeneratedOutputFile ToGeneratedFile(OutputFileType type, string path, string revisionFolder)
        {
            return new GeneratedOutputFile { Type = type, Path = path, FileName = Path.GetFileName(path) };
        }

        /// <summary>
        /// Writes flat2dxf_project.json into the revision folder. It goes into the customer package,
        /// so the source is named by file name only and outputs by their path under the revision
        /// folder.
        /// </summary>
        public string WriteProjectMetadata(ProjectFileContext context, ProjectFolderMap map, IList<GeneratedOutputFile> files)
        {
            string path = Path.Combine(map.RevisionFolder, "flat2dxf_project.json");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            CustomerPackageBuilder.JsonLine(sb, "app", "Flat2DXF", true);
            CustomerPackageBuilder.JsonLine(sb, "metadataType", "project_part", true);
            CustomerPackageBuilder.JsonLine(sb, "customerName", context.CustomerName, true);
            CustomerPackageBuilder.JsonLine(sb, "projectName", context.ProjectName, true);
            CustomerPackageBuilder.JsonLine(sb, "sourceFileName", context.SourceFileName, true);
            CustomerPackageBuilder.JsonLine(sb, "sourceBaseName", context.SourceBaseName, true);
            CustomerPackageBuilder.JsonLine(sb, "partName", context.PartName, true);
            CustomerPackageBuilder.JsonLine(sb, "revision", context.Revision, true);
            CustomerPackageBuilder.JsonLine(sb, "material", context.Material, true);
            CustomerPackageBuilder.JsonLine(sb, "thickness", context.Thickness, true);
            CustomerPackageBuilder.JsonLine(sb, "createdBy", context.CreatedBy, true);
            CustomerPackageBuilder.JsonLine(sb, "createdAt", context.CreatedAt, true);
            sb.AppendLine("  \"files\": [");
            string prefix = map.RevisionFolder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            for (int index = 0; index < files.Count; index++)
            {
                string filePath = files[index].Path ?? string.Empty;
                string relative = filePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? filePath.Substring(prefix.Length) : files[index].FileName;
                sb.Append("    { \"type\": ").Append(CustomerPackageBuilder.Json(files[index].Type.ToString()))
                  .Append(", \"path\": ").Append(CustomerPackageBuilder.Json(relative.Replace('\\', '/'))).Append(" }");
                sb.AppendLine(index < files.Count - 1 ? "," : string.Empty);
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }

        private static string FolderFor(ProjectFolderMap map, OutputFileType type)
        {
            switch (type)
            {
                case OutputFileType.Source: return map.SourceCopy;
                case OutputFileType.SourceLink: return map.SourceLink;
                case OutputFileType.Dxf: return map.Dxf;
                case OutputFileType.Pdf: return map.Pdf;
                case OutputFileType.Step: return map.Step;
                case OutputFileType.SolidWorks: return map.SolidWorks;
                case OutputFileType.SheetFormat: return map.SheetFormats;
                case OutputFileType.Preview: return map.Preview;
                case OutputFileType.Report: return map.Reports;
                case OutputFileType.Log: return map.Logs;
                case OutputFileType.Archive: return map.Archive;
                default: return map.RevisionFolder;
            }
        }

        private static string RevisionOrDefault(ProjectFileContext context)
        {
            return string.IsNullOrWhiteSpace(context.Revision) ? "R0" : context.Revision.Trim();
        }

        /// <summary>
        /// Invalid file name characters always become "_"; Turkish letters and spaces follow the
        /// settings. A blank name becomes the localized "Unknown".
        /// </summary>
        private static string CleanName(string value, ProjectFileSettings settings)
        {
            // SourceFileStem trims, replaces invalid characters and falls back to "Unknown".
            string name = ReportOptions.SourceFileStem(new SheetMetalPartInfo { PartName = value });
            if (settings.SanitizeTurkishCharacters) name = WorkPackageBuilder.Ascii(name, int.MaxValue);
            if (settings.ReplaceSpacesWithUnderscore) name = name.Replace(' ', '_');
            return name;
        }
    }
}
