/*
 * Moves title-block values between the application settings and a TitleBlockFields object, and
 * stores field sets as JSON files in a TitleBlockTemplates folder under the settings folder.
 * FromSettings and BuildForActiveSource fill fields from settings with fallbacks. ApplyToSettings
 * writes edited fields back and may swap the drawing template to match the paper size. SaveDraft,
 * SaveTemplate and LoadTemplate persist and read the same type with DataContractJsonSerializer,
 * and BuildTemplatePath yields the same file name SaveTemplate writes.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    public sealed class TitleBlockTemplateManager
    {
        public static string FolderPath
        {
            get { return Path.Combine(AppSettings.FolderPath, "TitleBlockTemplates"); }
        }

        /// <summary>
        /// Fixed file that SaveDraft overwrites on every call.
        /// </summary>
        public static string DraftPath
        {
            get { return Path.Combine(FolderPath, "draft.json"); }
        }

        /// <summary>
        /// The same path that SaveTemplate and BuildTemplatePath produce for a blank or "default"
        /// name.
        /// </summary>
        public static string DefaultTemplatePath
        {
            get { return Path.Combine(FolderPath, "default.json"); }
        }

        /// <summary>
        /// Null settings are loaded from disk. Each First call keeps the trimmed setting when it
        /// has text and otherwise takes the default field or a literal, so "  A4 " becomes "A4" and
        /// a blank paper size becomes "A3".
        /// </summary>
        public TitleBlockFields FromSettings(AppSettings settings)
        {
            settings = settings ?? AppSettings.Load();
            TitleBlockFields fields = TitleBlockFields.CreateDefault();
            fields.CompanyName = First(settings.TitleBlockCompanyName, fields.CompanyName);
            // Customer, project, title, number, material, weight and reviewer names are copied as
            // they are with no fallback, so they can be null or blank.
            fields.CustomerName = settings.CustomerName;
            fields.ProjectName = settings.ProjectName;
            fields.DrawingTitle = settings.TitleBlockDrawingTitle;
            fields.DrawingNumber = settings.TitleBlockDrawingNumber;
            fields.Revision = First(settings.TitleBlockRevision, "R0");
            fields.Material = settings.TitleBlockMaterial;
            fields.Weight = settings.TitleBlockWeight;
            fields.SurfaceTreatment = First(settings.TitleBlockSurfaceTreatment, "-");
            fields.SurfaceRoughness = First(settings.TitleBlockSurfaceRoughness, fields.SurfaceRoughness);
            fields.ManufacturingToleranceLinear = First(settings.TitleBlockToleranceLinear, fields.ManufacturingToleranceLinear);
            fields.ManufacturingToleranceAngular = First(settings.TitleBlockToleranceAngular, fields.ManufacturingToleranceAngular);
            fields.DeburrNote = First(settings.TitleBlockDeburrNote, fields.DeburrNote);
            fields.UnitNote = First(settings.TitleBlockUnitNote, fields.UnitNote);
            fields.CopyrightNote = First(settings.TitleBlockCopyrightNote, fields.CopyrightNote);
            fields.DrawnBy = First(settings.TitleBlockDrawnBy, Environment.UserName);
            fields.CheckedBy = settings.TitleBlockCheckedBy;
            fields.ApprovedBy = settings.TitleBlockApprovedBy;
            fields.DrawingDate = First(settings.TitleBlockDrawingDate, DateTime.Now.ToString("yyyy-MM-dd"));
            fields.Scale = First(settings.TitleBlockScale, "AS SHOWN");
            fields.FontFamily = First(settings.TitleBlockFontFamily, "Segoe UI");
            fields.PaperSize = First(settings.TitleBlockPaperSize, "A3");
            // Orientation falls back from the title-block setting to the report setting and then
            // to "Landscape". It is not normalized here, so any text is kept.
            fields.Orientation = First(settings.TitleBlockOrientation, First(settings.ReportOrientation, "Landscape"));
            return fields;
        }

        /// <summary>
        /// Does nothing if either argument is null. Null fields become empty strings, except
        /// revision and paper size, which take "R0" and "A3", and font family, which takes "Segoe
        /// UI" only when null. CustomerName and ProjectName are not written back by this method.
        /// </summary>
        public void ApplyToSettings(TitleBlockFields fields, AppSettings settings)
        {
            if (fields == null || settings == null)
            {
                return;
            }

            settings.TitleBlockCompanyName = fields.CompanyName ?? string.Empty;
            settings.TitleBlockDrawingTitle = fields.DrawingTitle ?? string.Empty;
            settings.TitleBlockDrawingNumber = fields.DrawingNumber ?? string.Empty;
            settings.TitleBlockRevision = First(fields.Revision, "R0");
            settings.TitleBlockMaterial = fields.Material ?? string.Empty;
            settings.TitleBlockWeight = fields.Weight ?? string.Empty;
            settings.TitleBlockSurfaceTreatment = fields.SurfaceTreatment ?? string.Empty;
            settings.TitleBlockSurfaceRoughness = fields.SurfaceRoughness ?? string.Empty;
            settings.TitleBlockToleranceLinear = fields.ManufacturingToleranceLinear ?? string.Empty;
            settings.TitleBlockToleranceAngular = fields.ManufacturingToleranceAngular ?? string.Empty;
            settings.TitleBlockDeburrNote = fields.DeburrNote ?? string.Empty;
            settings.TitleBlockUnitNote = fields.UnitNote ?? string.Empty;
            settings.TitleBlockCopyrightNote = fields.CopyrightNote ?? string.Empty;
            settings.TitleBlockDrawnBy = fields.DrawnBy ?? string.Empty;
            settings.TitleBlockCheckedBy = fields.CheckedBy ?? string.Empty;
            settings.TitleBlockApprovedBy = fields.ApprovedBy ?? string.Empty;
            settings.TitleBlockDrawingDate = fields.DrawingDate ?? string.Empty;
            settings.TitleBlockScale = fields.Scale ?? string.Empty;
            settings.TitleBlockFontFamily = fields.FontFamily ?? "Segoe UI";
            settings.TitleBlockPaperSize = First(fields.PaperSize, "A3");
            // Normalized to Portrait or Landscape and mirrored into ReportOrientation, so both
            // settings are equal after this call.
            settings.TitleBlockOrientation = NormalizeOrientation(fields.Orientation);
            settings.ReportOrientation = settings.TitleBlockOrientation;
            // Only a path that IsFlat2DxfManagedTemplatePath recognises is replaced with the
            // preferred template for the new paper size. Any other template, or an empty preferred
            // path, leaves DrawingTemplatePath unchanged.
            if (SolidWorksDrawingExporter.IsFlat2DxfManagedTemplatePath(settings.DrawingTemplatePath))
            {
                string preferredTemplate = SolidWorksDrawingExporter.GetPreferredTemplatePath(settings.TitleBlockPaperSize);
                if (!string.IsNullOrWhiteSpace(preferredTemplate))
                {
                    settings.DrawingTemplatePath = preferredTemplate;
                }
            }
        }

        /// <summary>
        /// The source name fills only a blank drawing number or title, so values from settings win.
        /// With no number set, source "BRK-100" becomes both number and title.
        /// </summary>
        public TitleBlockFields BuildForActiveSource(AppSettings settings, string sourceBaseName)
        {
            TitleBlockFields fields = FromSettings(settings);
            if (!string.IsNullOrWhiteSpace(sourceBaseName))
            {
                if (string.IsNullOrWhiteSpace(fields.DrawingNumber))
                {
                    fields.DrawingNumber = sourceBaseName;
                }
                if (string.IsNullOrWhiteSpace(fields.DrawingTitle))
                {
                    fields.DrawingTitle = sourceBaseName;
                }
            }
            // Copied again from settings; a null settings object keeps what FromSettings loaded
            // from disk.
            fields.CustomerName = settings == null ? fields.CustomerName : settings.CustomerName;
            fields.ProjectName = settings == null ? fields.ProjectName : settings.ProjectName;
            fields.DrawingDate = First(fields.DrawingDate, DateTime.Now.ToString("yyyy-MM-dd"));
            fields.DrawnBy = First(fields.DrawnBy, Environment.UserName);
            return fields;
        }

        public void SaveDraft(TitleBlockFields fields)
        {
            Save(fields, DraftPath);
        }

        /// <summary>
        /// A blank name saves as default.json and replaces the default template. Other names are
        /// sanitized first, so "Shop A" becomes "Shop_A.json".
        /// </summary>
        public void SaveTemplate(TitleBlockFields fields, string templateName)
        {
            string safe = SafeName(string.IsNullOrWhiteSpace(templateName) ? "default" : templateName);
            Save(fields, Path.Combine(FolderPath, safe + ".json"));
        }

        /// <summary>
        /// A blank or missing path yields fresh defaults rather than an error, as does a file that
        /// deserializes to null. Malformed JSON or a read failure throws to the caller.
        /// </summary>
        public TitleBlockFields LoadTemplate(string templatePath)
        {
            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
            {
                return TitleBlockFields.CreateDefault();
            }

            using (FileStream stream = File.OpenRead(templatePath))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TitleBlockFields));
                return serializer.ReadObject(stream) as TitleBlockFields ?? TitleBlockFields.CreateDefault();
            }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites any existing file. Null fields save the
        /// defaults instead.
        /// </summary>
        private static void Save(TitleBlockFields fields, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TitleBlockFields));
                serializer.WriteObject(stream, fields ?? TitleBlockFields.CreateDefault());
            }
        }

        /// <summary>
        /// Returns the trimmed value, or the fallback unchanged when value is null or whitespace.
        /// </summary>
        private static string First(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// value must be non-null, and both callers pass a non-blank name. Invalid file-name
        /// characters and spaces become underscores.
        /// </summary>
        private static string SafeName(string value)
        {
            string result = value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalid, '_');
            }
            return result.Replace(' ', '_');
        }

        public string BuildTemplatePath(string templateName)
        {
            string safe = SafeName(string.IsNullOrWhiteSpace(templateName) ? "default" : templateName);
            return Path.Combine(FolderPath, safe + ".json");
        }

        /// <summary>
        /// Matching ignores case. "Portrait" and "Dikey" map to Portrait, and every other value,
        /// blank included, maps to Landscape.
        /// </summary>
        public static string NormalizeOrientation(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Landscape";
            }
            string normalized = value.Trim();
            if (normalized.Equals("Portrait", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Dikey", StringComparison.OrdinalIgnoreCase))
            {
                return "Portrait";
            }
            return "Landscape";
        }
    }
}
