/*
 * Builds a work package in a target folder: one cutting-list PDF per folder that holds DXF files,
 * then a quality report, then a zip. Build runs these steps in a fixed order because the zip step
 * receives the PDF paths and the quality report path made by the earlier steps. Each cutting list
 * first tries the Excel-based writer and falls back to a plain text PDF when that call returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SheetMetalDxfExporter
{
    internal static partial class WorkPackageBuilder
    {
        public static Result Build(string targetFolder, IList<SheetMetalPartInfo> parts, ReportOptions options, IEnumerable<string> reportPaths, string errorReportPath)
        {
            Result result = new Result();
            // The quality report and the zip are written here, so the folder must exist before
            // either step runs.
            Directory.CreateDirectory(targetFolder);

            result.MaterialPdfPaths.AddRange(WriteMaterialReports(targetFolder, parts, options));
            result.QualityReportPath = WriteQualityReport(targetFolder, parts);
            // This step must run last because it packs the PDFs and quality report created above,
            // together with the caller's report and error files.
            result.ZipPath = CreateZip(targetFolder, parts, options, reportPaths, result.MaterialPdfPaths, result.QualityReportPath, errorReportPath);
            return result;
        }

        private static IEnumerable<string> WriteMaterialReports(string targetFolder, IList<SheetMetalPartInfo> parts, ReportOptions options)
        {
            List<string> paths = new List<string>();
            // Parts with a blank DxfPath get no cutting list. The rest are grouped by the folder
            // of their DXF, and targetFolder is used when GetDirectoryName returns null.
            foreach (IGrouping<string, SheetMetalPartInfo> group in parts.Where(x => !string.IsNullOrWhiteSpace(x.DxfPath)).GroupBy(x => Path.GetDirectoryName(x.DxfPath) ?? targetFolder))
            {
                string folder = group.Key;
                Directory.CreateDirectory(folder);
                string path = GetAvailableFilePath(Path.Combine(folder, Localization.LocalizationManager.T("CuttingListFileName")));
                List<SheetMetalPartInfo> folderParts = group.OrderBy(x => x.PartName).ToList();
                // When the Excel writer succeeds, the path is recorded and the text fallback below
                // is skipped for this folder.
                if (TryWriteMaterialPdfWithExcel(path, folderParts, options, Path.GetFileName(folder)))
                {
                    paths.Add(path);
                    continue;
                }

                List<string> report = new List<string>();
                report.Add("flat2dxf " + Localization.LocalizationManager.T("CuttingList"));
                report.Add(Localization.LocalizationManager.T("Project") + ": " + options.DisplayProjectName());
                report.Add(Localization.LocalizationManager.T("Customer") + ": " + options.DisplayCustomerName());
                report.Add(Localization.LocalizationManager.T("Folder") + ": " + Path.GetFileName(folder));
                report.Add("Montaj Gorseli: " + options.AssemblyImagePath);
                report.Add("Tarih: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                // Totals cover every part in the folder. For example, quantities 2, 5 and 1 give 3
                // items and a total quantity of 8.
                report.Add(Localization.LocalizationManager.T("TotalItems") + ": " + folderParts.Count.ToString() + "    " + Localization.LocalizationManager.T("TotalQuantity") + ": " + folderParts.Sum(x => x.Quantity).ToString());
                report.Add("");
                report.Add(Localization.LocalizationManager.T("HeaderPartName") + " | Rev | " + Localization.LocalizationManager.T("HeaderMaterial") + " | " + Localization.LocalizationManager.T("HeaderThickness") + " | " + Localization.LocalizationManager.T("HeaderQuantity") + " | " + Localization.LocalizationManager.T("IsoImage") + " | 2D | " + Localization.LocalizationManager.T("HeaderApproval"));
                // Only the first 42 parts, sorted by name, get rows, so a folder with 50 parts
                // lists 42 while the totals still count 50.
                foreach (SheetMetalPartInfo part in folderParts.Take(42))
                {
                    // A null image or preview path becomes an empty string before File.Exists, so
                    // that column then shows "-".
                    report.Add(Ascii(part.PartName, 20) + " | " + Ascii(part.Revision, 6) + " | " + Ascii(part.Material, 16) + " | " + part.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture) + " | " + part.Quantity.ToString() + " | " + (File.Exists(part.ImagePath ?? "") ? "var" : "-") + " | " + (File.Exists(part.DxfPreviewPath ?? "") ? "var" : "-") + " | [  ]");
                }
                SimplePdfWriter.Write(path, report);
                paths.Add(path);
            }
            return paths;
        }
    }
}
