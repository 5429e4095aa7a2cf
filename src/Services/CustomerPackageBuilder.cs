/*
 * Plans and writes a customer or archive ZIP package for one source file. GeneratePackagePlan
 * decides which files go in and under which folder inside the archive: an optional copied source
 * file, the generated outputs filtered by the settings' include flags, and a README and JSON
 * metadata file that it writes to the revision folder while planning. CreateZipPackage then takes
 * that plan, picks a ZIP path that does not overwrite an existing file, adds each file that exists
 * and has an accepted entry name, and merges the plan's warnings and errors into its result.
 * Planning must come first, because the README and metadata only exist on disk after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    public sealed class CustomerPackageBuilder
    {
        public CustomerPackagePlan GeneratePackagePlan(
            ProjectFileContext context,
            ProjectFolderMap folderMap,
            IEnumerable<GeneratedOutputFile> outputs,
            CustomerPackageSettings settings)
        {
            // context and folderMap are required. Null settings fall back to a default settings
            // object, and null outputs to an empty list.
            if (context == null) throw new ArgumentNullException("context");
            if (folderMap == null) throw new ArgumentNullException("folderMap");
            if (settings == null) settings = new CustomerPackageSettings();

            CustomerPackagePlan plan = new CustomerPackagePlan();
            plan.PackageMode = settings.PackageMode;

            // A blank revision becomes "R0" for the ZIP name, while the README and metadata read
            // context.Revision themselves.
            string revision = string.IsNullOrWhiteSpace(context.Revision) ? "R0" : context.Revision.Trim();
            string zipFileName = BuildZipFileName(context, revision, settings);
            plan.ZipOutputPath = Path.Combine(folderMap.Archive, zipFileName);

            // Full Pack and Go only adds a warning, and packaging continues as in the other modes.
            if (settings.PackageMode == PackageMode.FullPackAndGo)
            {
                plan.Warnings.Add("Full Pack and Go packaging is a Pro feature placeholder. Active source packaging is used when enabled.");
            }

            // The source file is the only entry marked Required, so a missing source makes
            // CreateZipPackage report an error rather than a warning.
            if (settings.IncludeActiveSourceFile || settings.PackageMode == PackageMode.OutputsWithActiveSource)
            {
                plan.Warnings.Add("This package includes a copied SOLIDWORKS source file. Share CAD source files only when intended.");
                AddFile(plan, OutputFileType.Source, context.SourceFilePath, "00_Source/" + context.SourceFileName, true);
            }

            // Outputs with no path, or whose type is switched off or has no folder, are dropped
            // here without a warning.
            foreach (GeneratedOutputFile output in outputs ?? new GeneratedOutputFile[0])
            {
                if (output == null || string.IsNullOrWhiteSpace(output.Path))
                {
                    continue;
                }

                string relative = BuildZipRelativePath(output, settings);
                if (string.IsNullOrWhiteSpace(relative))
                {
                    continue;
                }

                AddFile(plan, output.Type, output.Path, relative, false);
            }

            // The README and metadata are written to disk now, during planning, not when the ZIP
            // is created.
            if (settings.IncludeReadme)
            {
                string readmePath = WriteReadme(context, folderMap);
                AddFile(plan, OutputFileType.Readme, readmePath, "README.txt", false);
            }

            // Added last so the metadata file can list every entry planned before it.
            if (settings.IncludeMetadata)
            {
                string metadataPath = WritePackageMetadata(context, folderMap, plan);
                AddFile(plan, OutputFileType.Metadata, metadataPath, "flat2dxf_package.json", false);
            }

            return plan;
        }

        public CustomerPackageResult CreateZipPackage(CustomerPackagePlan plan)
        {
            // Success stays false unless it is set at the end, so each early exit or caught
            // exception reports failure.
            CustomerPackageResult result = new CustomerPackageResult();
            if (plan == null || string.IsNullOrWhiteSpace(plan.ZipOutputPath))
            {
                result.Errors.Add("ZIP package plan is missing.");
                return result;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(plan.ZipOutputPath));
                // If the planned name is taken, a numbered variant is used and the caller learns
                // of it through a warning. The comparison ignores case.
                string zipPath = GetAvailableFilePath(plan.ZipOutputPath);
                if (!string.Equals(zipPath, plan.ZipOutputPath, StringComparison.OrdinalIgnoreCase))
                {
                    result.Warnings.Add("ZIP package already existed. New package path was used: " + zipPath);
                }

                using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (CustomerPackageFile file in plan.Files)
                    {
                        if (file == null || string.IsNullOrWhiteSpace(file.SourcePath))
                        {
                            continue;
                        }
                        // Existence is checked again because the plan's Exists flag was captured
                        // at planning time. A missing required file counts as an error and any
                        // other as a warning, and either way the entry is skipped.
                        if (!File.Exists(file.SourcePath))
                        {
                            string warning = "Package file is missing: " + file.SourcePath;
                            if (file.Required)
                            {
                                result.Errors.Add(warning);
                            }
                            else
                            {
                                result.Warnings.Add(warning);
                            }
                            continue;
                        }

                        // Rooted names, "." or ".." segments and invalid characters are refused
                        // here, so they never become archive entries.
                        string entryName = NormalizeZipPath(file.ZipRelativePath);
                        if (!IsSafeZipEntryName(entryName))
                        {
                            string warning = "Unsafe package entry path was skipped: " + file.ZipRelativePath;
                            if (file.Required)
                            {
                                result.Errors.Add(warning);
                            }
                            else
                            {
                                result.Warnings.Add(warning);
                            }
                            continue;
                        }

                        archive.CreateEntryFromFile(file.SourcePath, entryName, CompressionLevel.Optimal);
                        result.FilesIncluded++;
                    }
                }

                // Plan messages are appended after the file messages, so an error recorded in the
                // plan also makes Success false.
                foreach (string warning in plan.Warnings)
                {
                    result.Warnings.Add(warning);
                }
                foreach (string error in plan.Errors)
                {
                    result.Errors.Add(error);
                }

                // Success also requires the ZIP to exist on disk after the archive has been
                // closed.
                result.Success = result.Errors.Count == 0 && File.Exists(zipPath);
                result.ZipPath = zipPath;
            }
            catch (Exception ex)
            {
                // ZipPath is left unset when an exception occurs.
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Exists records the state at planning time only; CreateZipPackage checks the disk again.
        /// </summary>
        private static void AddFile(CustomerPackagePlan plan, OutputFileType type, string sourcePath, string zipRelativePath, bool required)
        {
            plan.Files.Add(new CustomerPackageFile
            {
                Type = type,
                SourcePath = sourcePath,
                ZipRelativePath = NormalizeZipPath(zipRelativePath),
                FileName = Path.GetFileName(sourcePath),
                Required = required,
                Exists = !string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath)
            });
        }

        /// <summary>
        /// Returns the path unchanged when it is blank or not yet used. Otherwise it tries numbered
        /// names, so "Pack.zip" becomes "Pack_001.zip", then "Pack_002.zip", up to "_999". After
        /// that it falls back to a local date-time suffix in the form yyyyMMdd_HHmmss.
        /// </summary>
        internal static string GetAvailableFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(path);
            string baseName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int index = 1; index < 1000; index++)
            {
                string candidate = Path.Combine(directory, baseName + "_" + index.ToString("000", CultureInfo.InvariantCulture) + extension);
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return Path.Combine(directory, baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + extension);
        }

        /// <summary>
        /// Maps each output type to its folder inside the ZIP, or to null to leave it out, and the
        /// README and metadata go at the archive root. Source and unknown types return null, so the
        /// source file only enters through the active-source step of GeneratePackagePlan.
        /// </summary>
        private static string BuildZipRelativePath(GeneratedOutputFile output, CustomerPackageSettings settings)
        {
            switch (output.Type)
            {
                case OutputFileType.Dxf:
                    return settings.IncludeDxf ? "01_DXF/" + output.FileName : null;
                case OutputFileType.Pdf:
                    return settings.IncludePdf ? "02_PDF/" + output.FileName : null;
                case OutputFileType.SheetFormat:
                    return settings.IncludeSheetFormat ? "03_SheetFormats/" + output.FileName : null;
                case OutputFileType.Preview:
                    return settings.IncludePreview ? "04_Preview/" + output.FileName : null;
                case OutputFileType.Report:
                    return settings.IncludeReports ? "05_Reports/" + output.FileName : null;
                case OutputFileType.Metadata:
                    return settings.IncludeMetadata ? output.FileName : null;
                case OutputFileType.Readme:
                    return settings.IncludeReadme ? output.FileName : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// With the default pattern, SourceBaseName "Bracket A" and revision "R1" give
        /// "Bracket_A_R1_Package.zip". ".zip" is appended before the extension is stripped, so a
        /// pattern like "{SourceBaseName}.v2" keeps ".v2" as part of the name. The result is
        /// sanitized again to replace invalid characters the pattern added, and any directory part
        /// is dropped.
        /// </summary>
        private static string BuildZipFileName(ProjectFileContext context, string revision, CustomerPackageSettings settings)
        {
            string sourceBase = SafeFileName(context.SourceBaseName);
            string pattern = settings.ZipFileNamePattern ?? "{SourceBaseName}_{Revision}_Package.zip";
            string fileName = pattern
                .Replace("{SourceBaseName}", sourceBase)
                .Replace("{Revision}", SafeFileName(revision));
            if (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".zip";
            }
            return SafeFileName(Path.GetFileNameWithoutExtension(fileName)) + ".zip";
        }

        /// <summary>
        /// Writes README.txt into the revision folder, replacing any earlier one, and returns its
        /// path for the plan.
        /// </summary>
        private static string WriteReadme(ProjectFileContext context, ProjectFolderMap folderMap)
        {
            string path = Path.Combine(folderMap.RevisionFolder, "README.txt");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Flat2DXF Customer / Archive Package");
            sb.AppendLine();
            sb.AppendLine("Source file:");
            sb.AppendLine(context.SourceFileName ?? string.Empty);
            sb.AppendLine();
            sb.AppendLine("Revision:");
            sb.AppendLine(context.Revision ?? "R0");
            sb.AppendLine();
            sb.AppendLine("Included outputs:");
            sb.AppendLine("- DXF: 01_DXF/" + context.SourceBaseName + ".dxf");
            sb.AppendLine("- PDF: 02_PDF/" + context.SourceBaseName + ".pdf");
            sb.AppendLine("- Sheet Format: 03_SheetFormats/" + context.SourceBaseName + ".slddrt");
            sb.AppendLine();
            sb.AppendLine("Note:");
            sb.AppendLine("If this package includes a SOLIDWORKS source file, it is a copied file.");
            sb.AppendLine("The original source file remains in the user's original SOLIDWORKS project folder.");
            sb.AppendLine();
            sb.AppendLine("For SOLIDWORKS Sheet Format usage:");
            sb.AppendLine("1. Open SOLIDWORKS.");
            sb.AppendLine("2. Create or open a drawing.");
            sb.AppendLine("3. Go to Sheet Properties.");
            sb.AppendLine("4. Browse and select the .slddrt file from 03_SheetFormats.");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Builds the JSON by hand. Files holds every entry planned before the metadata, each
        /// followed by a comma, and the metadata file's own name closes the array so no trailing
        /// comma remains. createdAt uses the sortable "s" format in local time.
        /// </summary>
        private static string WritePackageMetadata(ProjectFileContext context, ProjectFolderMap folderMap, CustomerPackagePlan plan)
        {
            string path = Path.Combine(folderMap.RevisionFolder, "flat2dxf_package.json");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            JsonLine(sb, "app", "Flat2DXF", true);
            JsonLine(sb, "packageType", "customer_archive", true);
            JsonLine(sb, "packageMode", plan.PackageMode.ToString(), true);
            JsonLine(sb, "sourceFileName", context.SourceFileName, true);
            JsonLine(sb, "sourceBaseName", context.SourceBaseName, true);
            JsonLine(sb, "revision", context.Revision, true);
            sb.AppendLine("  \"files\": [");
            for (int index = 0; index < plan.Files.Count; index++)
            {
                sb.Append("    ").Append(Json(plan.Files[index].ZipRelativePath));
                sb.AppendLine(",");
            }
            sb.AppendLine("    \"flat2dxf_package.json\"");
            sb.AppendLine("  ],");
            JsonLine(sb, "createdAt", DateTime.Now.ToString("s", CultureInfo.InvariantCulture), false);
            sb.AppendLine("}");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Writes one property with a two-space indent; pass comma false for the last property of
        /// the object.
        /// </summary>
        internal static void JsonLine(StringBuilder sb, string name, string value, bool comma)
        {
            sb.Append("  ").Append(Json(name)).Append(": ").Append(Json(value));
            sb.AppendLine(comma ? "," : string.Empty);
        }

        /// <summary>
        /// null becomes the bare literal null. Backslashes are escaped first so the ones added for
        /// quotes, CR and LF are not doubled, which turns C:\x"y into "C:\\x\"y".
        /// </summary>
        internal static string Json(string value)
        {
            if (value == null)
            {
                return "null";
            }
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        /// <summary>
        /// Converts backslashes so ZIP entries use forward slashes. null yields an empty string.
        /// </summary>
        private static string NormalizeZipPath(string path)
        {
            return (path ?? string.Empty).Replace('\\', '/').Trim();
        }

        /// <summary>
        /// Rejects blank names, rooted paths such as "/a", and empty segments from "a//b" or a
        /// trailing slash. It also rejects "." and ".." segments and segments containing characters
        /// invalid in file names, so "01_DXF/../x.dxf" is refused.
        /// </summary>
        private static bool IsSafeZipEntryName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            if (Path.IsPathRooted(path) || path.StartsWith("/", StringComparison.Ordinal))
            {
                return false;
            }
            string[] parts = path.Split(new char[] { '/' });
            foreach (string part in parts)
            {
                if (string.IsNullOrWhiteSpace(part) || part == "." || part == "..")
                {
                    return false;
                }
                if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Blank input becomes "Package", and invalid file-name characters and spaces become
        /// underscores, so "Rev A/1" turns into "Rev_A_1".
        /// </summary>
        private static string SafeFileName(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value) ? "Package" : value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                normalized = normalized.Replace(invalid, '_');
            }
            return normalized.Replace(' ', '_');
        }
    }
}
