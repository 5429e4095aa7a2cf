/*
 * Holds the settings for one export run and turns part data and free-text fields into display
 * strings and file-name pieces. The string-typed modes ReportOrientation and DxfOutputMode are
 * read only through IsLandscape and UseNotchedDxf, which compare them without regard to letter
 * case. The name helpers fall back to localized words or a dash when their inputs are blank.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using IOPath = System.IO.Path;

namespace SheetMetalDxfExporter
{
    public sealed class ReportOptions
    {
        public bool GenerateDrw { get; set; }
        public string CustomerName { get; set; }
        public string ProjectName { get; set; }
        public string JobNotes { get; set; }
        public string AssemblyName { get; set; }
        public string AssemblyImagePath { get; set; }
        public string PreparedBy { get; set; }
        public string LogoPath { get; set; }

        public string DrawingTemplatePath { get; set; }

        public string FileNameTemplate { get; set; } = "Part_Material_Thickness_Qty";

        /// <summary>
        /// Only the value NotchedDxf, in any letter case, changes behaviour through UseNotchedDxf;
        /// every other value reads as the default mode.
        /// </summary>
        public string DxfOutputMode { get; set; } = "SolidWorksDefault";

        public bool GenerateExcel { get; set; } = true;
        public bool GeneratePdf { get; set; } = true;
        public bool GenerateCsv { get; set; } = true;
        public bool GenerateZip { get; set; } = true;
        public bool GenerateImages { get; set; } = true;

        public string ReportOrientation { get; set; } = "Landscape";

        /// <summary>
        /// Anything but Portrait, including null or a misspelling, counts as landscape.
        /// </summary>
        public bool IsLandscape()
        {
            return !string.Equals(ReportOrientation, "Portrait", StringComparison.OrdinalIgnoreCase);
        }

        public bool UseNotchedDxf()
        {
            return string.Equals(DxfOutputMode, "NotchedDxf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The name is the source stem plus .dxf, so a part at C:\Parts\Bracket A.SLDPRT yields
        /// Bracket A.dxf.
        /// </summary>
        public string BuildDxfFileName(SheetMetalPartInfo info, string piecesSuffix)
        {
            return SourceFileStem(info) + ".dxf";
        }

        /// <summary>
        /// Blank or whitespace-only names show as a dash; others are trimmed.
        /// </summary>
        public string DisplayProjectName()
        {
            if (!string.IsNullOrWhiteSpace(ProjectName))
                return ProjectName.Trim();
            return "-";
        }

        public string DisplayCustomerName()
        {
            if (!string.IsNullOrWhiteSpace(CustomerName))
                return CustomerName.Trim();
            return "-";
        }

        /// <summary>
        /// Without a project name, the localized word for Project is used and passed through Safe
        /// like a real name.
        /// </summary>
        private string ProjectSafe()
        {
            if (!string.IsNullOrWhiteSpace(ProjectName))
                return Safe(ProjectName);
            return Safe(Localization.LocalizationManager.T("Project"));
        }

        /// <summary>
        /// Formats with up to three decimals in invariant culture: 1.5 gives 1.5mm, 2 gives 2mm and
        /// 1.23456 gives 1.235mm; zero or negative gives 0mm.
        /// </summary>
        public static string Thickness(double mm)
        {
            if (mm <= 0) return "0mm";
            return mm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "mm";
        }

        /// <summary>
        /// Trims the value, then replaces each character the file system forbids and every space
        /// with an underscore, so My Part/1 becomes My_Part_1.
        /// </summary>
        public static string Safe(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return Localization.LocalizationManager.T("Unknown");
            var sb = new StringBuilder(value.Trim());
            foreach (char c in IOPath.GetInvalidFileNameChars())
                sb.Replace(c, '_');
            return sb.ToString().Replace(' ', '_');
        }

        /// <summary>
        /// Prefers the file name of FullPath without its extension, then PartName, then the
        /// localized Unknown; unlike Safe, spaces are kept and only forbidden characters become
        /// underscores.
        /// </summary>
        public static string SourceFileStem(SheetMetalPartInfo info)
        {
            string name = string.Empty;
            if (!string.IsNullOrWhiteSpace(info?.FullPath))
                name = IOPath.GetFileNameWithoutExtension(info.FullPath);

            if (string.IsNullOrWhiteSpace(name))
                name = info?.PartName;

            if (string.IsNullOrWhiteSpace(name))
                name = Localization.LocalizationManager.T("Unknown");

            var sb = new StringBuilder(name.Trim());
            foreach (char c in IOPath.GetInvalidFileNameChars())
                sb.Replace(c, '_');

            return sb.ToString().Trim();
        }
    }
}
