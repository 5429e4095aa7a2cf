/*
 * Builds the production list for a set of parts as up to three files in the target folder that
 * share one localized base name. Write checks each ReportOptions flag and hands a writer delegate
 * to TryWrite, which creates the folder, builds the path and turns an exception into a log line.
 * The workbook, the CSV and the PDF lines share three helpers: Summary for the six control counts,
 * Headers for the column titles and Status for the mark of a file. Every status and count checks
 * the disk again at the moment it is computed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using SheetMetalDxfExporter.Localization;

namespace SheetMetalDxfExporter.Services
{
    /// <summary>
    /// Writes the production list of one export (workbook, CSV and PDF, each only when its
    /// ReportOptions flag is set) for every part, failed ones included. Each output is written on
    /// its own: one that fails is logged and its path is left empty, and nothing is thrown.
    /// </summary>
    public static class ProductionReportWriter
    {
        /// <summary>
        /// Each path is either the full path of a written file or an empty string, never null, so
        /// callers can test it with a length check.
        /// </summary>
        public sealed class Result
        {
            public string XlsxPath { get; set; }
            public string CsvPath { get; set; }
            public string PdfPath { get; set; }
        }

        // The control summary, in the order of the values Summary returns.
        private static readonly string[] SummaryKeys = { "TotalItems", "TotalQuantity", "PendingApproval", "MissingMaterial", "MissingDxf", "MissingIso" };
        // The workbook columns follow the CSV header; the twelfth has no Header* key of its own.
        private static readonly string[] ColumnKeys = { "HeaderPartName", "HeaderRevision", "HeaderMaterial", "HeaderThickness", "HeaderQuantity", "DXF", "IsoImage", "HeaderPreview", "CutQty", "HeaderApproval", "OperatorNote" };
        /// <summary>
        /// Twelve widths, in characters, for the twelve columns Headers returns, applied to columns
        /// A to L in order.
        /// </summary>
        private static readonly double[] ColumnWidths = { 28, 6, 18, 10, 6, 8, 12, 10, 8, 12, 20, 14 };
        /// <summary>
        /// A 1-based worksheet column; BuildPdfLines uses ApprovalColumn - 1 to pick the same title
        /// from the 0-based header array.
        /// </summary>
        private const int ApprovalColumn = 10;

        /// <summary>
        /// options must not be null, because its flags are read before any try block. The outputs
        /// are written in the order xlsx, csv, pdf, and a failure in one does not stop the next.
        /// </summary>
        public static Result Write(string targetFolder, IList<SheetMetalPartInfo> parts, ReportOptions options)
        {
            // Starting every path empty means an output whose flag is off reads the same as one
            // that failed.
            Result result = new Result { XlsxPath = string.Empty, CsvPath = string.Empty, PdfPath = string.Empty };
            if (options.GenerateExcel)
                result.XlsxPath = TryWrite(targetFolder, ".xlsx", path => WriteWorkbook(path, parts, options));
            if (options.GenerateCsv)
                result.CsvPath = TryWrite(targetFolder, ".csv", path => WriteCsv(path, parts));
            if (options.GeneratePdf)
                result.PdfPath = TryWrite(targetFolder, ".pdf", path => SimplePdfWriter.Write(path, BuildPdfLines(parts, options)));
            return result;
        }

        private static string TryWrite(string targetFolder, string extension, Action<string> write)
        {
            try
            {
                Directory.CreateDirectory(targetFolder);
                // Only the extension differs between the three outputs, so they always land side
                // by side under the same name.
                string path = Path.Combine(targetFolder, LocalizationManager.T("ProductionListFileBase") + extension);
                write(path);
                return path;
            }
            catch (Exception ex)
            {
                // The path of a file that failed part-way is not returned, even if something was
                // left on disk.
                Logger.WriteLine("Production list " + extension + " warning: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Every part starts as pending approval. A DXF or isometric image counts as missing when
        /// its file is not on disk, so a failed part with no DxfPath counts as missing its DXF.
        /// </summary>
        private static int[] Summary(IList<SheetMetalPartInfo> parts)
        {
            // The order must match SummaryKeys, since both the workbook and the PDF pair them by
            // index. Example: two parts with quantities 3 and 4 give TotalItems 2, TotalQuantity 7
            // and PendingApproval 2.
            return new[]
            {
                parts.Count,
                parts.Sum(x => x.Quantity),
                parts.Count,
                parts.Count(x => SheetMetalReleaseStatusResolver.IsMissingProductionValue(x.Material)),
                parts.Count(x => !File.Exists(x.DxfPath ?? string.Empty)),
                parts.Count(x => !File.Exists(x.ImagePath ?? string.Empty)),
            };
        }

        private static string Status(string path)
        {
            // A null path is turned into an empty string, which File.Exists reports as absent, so
            // the part gets "-".
            return File.Exists(path ?? string.Empty) ? LocalizationManager.T("Available") : "-";
        }

        private static string[] Headers()
        {
            // Only the last ';'-separated field of the CSV header is used, as the title of the
            // twelfth column.
            string[] csvHeader = LocalizationManager.T("ProductionCsvHeader").Split(';');
            // "DXF" is kept as a literal title rather than looked up; every other key goes through
            // LocalizationManager.T.
            return ColumnKeys.Select(k => k == "DXF" ? k : LocalizationManager.T(k)).Concat(new[] { csvHeader[csvHeader.Length - 1] }).ToArray();
        }

        private static void WriteWorkbook(string path, IList<SheetMetalPartInfo> parts, ReportOptions options)
        {
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet ws = workbook.Worksheets.Add(LocalizationManager.T("ReportSheetName"));
                for (int c = 0; c < ColumnWidths.Length; c++)
                    ws.Column(c + 1).Width = ColumnWidths[c];

                ws.Cell(1, 1).Value = LocalizationManager.T("ProductionReportTitle");
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;
                // The title spans columns A to I, leaving K free for the logo, which is scaled to
                // at most 40 px high.
                ws.Range(1, 1, 1, 9).Merge();
                AddPicture(ws, options.LogoPath, 1, 11, 40);
                ws.Cell(2, 1).Value = LocalizationManager.T("Date");
                // The timestamp is local time, written as text.
                ws.Cell(2, 2).Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm");

                // Project info on the left, the control summary in the middle and the assembly
                // image on the right, each under its own bold heading in row 3.
                ws.Cell(3, 1).Value = LocalizationManager.T("ProjectInfo");
                ws.Cell(3, 5).Value = LocalizationManager.T("ControlSummary");
                ws.Cell(3, 9).Value = LocalizationManager.T("HeaderAssemblyImage");
                ws.Row(3).Style.Font.Bold = true;
                // The five labels fill rows 4 to 8 in column A, with their values in column B; a
                // null value becomes an empty cell.
                string[] infoLabels = { "Customer", "Project", "Assembly", "PreparedBy", "Note" };
                string[] infoValues = { options.DisplayCustomerName(), options.DisplayProjectName(), options.AssemblyName, options.PreparedBy, options.JobNotes };
                for (int i = 0; i < infoLabels.Length; i++)
                {
                    ws.Cell(4 + i, 1).Value = LocalizationManager.T(infoLabels[i]);
                    ws.Cell(4 + i, 2).Value = infoValues[i] ?? string.Empty;
                }
                int[] summary = Summary(parts);
                for (int i = 0; i < SummaryKeys.Length; i++)
                {
                    ws.Cell(4 + i, 5).Value = LocalizationManager.T(SummaryKeys[i]);
                    // The six counts fill rows 4 to 9, labels in column E and numbers in column H,
                    // so row 10 is the first row left free.
                    ws.Cell(4 + i, 8).Value = summary[i];
                }
                AddPicture(ws, options.AssemblyImagePath, 4, 9, 110);
                ws.Cell(11, 1).Value = LocalizationManager.T("Usage");
                ws.Cell(11, 1).Style.Font.Bold = true;
                ws.Cell(11, 2).Value = LocalizationManager.T("UsageText");

                // Part rows start at row 14. Example: three parts fill rows 14 to 16 and the
                // signature line goes to row 18.
                const int headerRow = 13;
                string[] headers = Headers();
                for (int c = 0; c < headers.Length; c++)
                    ws.Cell(headerRow, c + 1).Value = headers[c];
                IXLRange header = ws.Range(headerRow, 1, headerRow, headers.Length);
                header.Style.Font.Bold = true;
                header.Style.Fill.BackgroundColor = XLColor.FromArgb(217, 225, 242);

                int row = headerRow;
                foreach (SheetMetalPartInfo part in parts)
                {
                    row++;
                    ws.Cell(row, 1).Value = part.PartName ?? string.Empty;
                    ws.Cell(row, 2).Value = part.Revision ?? string.Empty;
                    ws.Cell(row, 3).Value = part.Material ?? string.Empty;
                    ws.Cell(row, 4).Value = part.ThicknessMm;
                    ws.Cell(row, 5).Value = part.Quantity;
                    AddLink(ws.Cell(row, 6), part.DxfPath);
                    AddLink(ws.Cell(row, 7), part.ImagePath);
                    AddLink(ws.Cell(row, 8), part.DxfPreviewPath);
                    // Every part row starts as pending; columns 9 and 11 are left empty for the
                    // cut count and the operator note.
                    ws.Cell(row, ApprovalColumn).Value = LocalizationManager.T("ApprovalPending");
                    ws.Cell(row, 12).Value = part.QualityStatus ?? string.Empty;
                }
                // With no parts, the single "NoRecords" row takes row 14, and the else branch
                // below is skipped, so no drop-down list is placed on that row.
                if (parts.Count == 0)
                {
                    ws.Cell(++row, 1).Value = LocalizationManager.T("NoRecords");
                }
                else
                {
                    // The approval and the DXF / isometric / preview states are drop-down lists,
                    // as the usage line says.
                    ws.Range(headerRow + 1, ApprovalColumn, row, ApprovalColumn).CreateDataValidation().List(
                        "\"" + LocalizationManager.T("ApprovalPending") + "," + LocalizationManager.T("ApprovalApproved") + "," + LocalizationManager.T("ApprovalRevision") + "\"", true);
                    // Columns F to H accept the same two values that Status writes, so a user can
                    // mark a file as present or missing.
                    ws.Range(headerRow + 1, 6, row, 8).CreateDataValidation().List("\"" + LocalizationManager.T("Available") + ",-\"", true);
                }
                // The border covers the header row and all part rows, or the "NoRecords" row when
                // there are no parts.
                IXLRange table = ws.Range(headerRow, 1, row, headers.Length);
                table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                table.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                row += 2;
                ws.Cell(row, 1).Value = LocalizationManager.T("CountCheck") + ": ________";
                ws.Cell(row, 5).Value = LocalizationManager.T("QualityApproval") + ": ________";
                ws.Cell(row, 10).Value = LocalizationManager.T("Signature") + ": ________";

                ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
                ws.PageSetup.PageOrientation = options.IsLandscape() ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
                // One page wide, with the page count in height left free, so a long list runs on
                // over several A4 pages.
                ws.PageSetup.FitToPages(1, 0);
                workbook.SaveAs(path);
            }
        }

        private static void AddLink(IXLCell cell, string path)
        {
            // The cell shows the Status text; only a file found on disk also gets a link, built as
            // a file URI from its full path.
            cell.Value = Status(path);
            if (File.Exists(path ?? string.Empty))
                cell.SetHyperlink(new XLHyperlink(new Uri(Path.GetFullPath(path))));
        }

        /// <summary>
        /// Places the picture at the cell, scaled down to the given height in pixels. A missing or
        /// unreadable picture is skipped, so the workbook is still written.
        /// </summary>
        private static void AddPicture(IXLWorksheet ws, string path, int row, int column, int heightPx)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            try
            {
                var picture = ws.AddPicture(path).MoveTo(ws.Cell(row, column));
                // The factor is capped at 1, so pictures are only shrunk, never enlarged. Example:
                // a picture 220 px high with heightPx 110 gets a factor of 0.5.
                picture.Scale(Math.Min(1.0, (double)heightPx / picture.Height));
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Production list picture warning: " + ex.Message);
            }
        }

        /// <summary>
        /// UTF-8 with a byte-order mark, ';'-separated; the DXF, isometric and preview columns
        /// hold the file paths. A value holding ';', '"' or a line break is quoted.
        /// </summary>
        private static void WriteCsv(string path, IList<SheetMetalPartInfo> parts)
        {
            StringBuilder csv = new StringBuilder();
            csv.AppendLine(LocalizationManager.T("ProductionCsvHeader"));
            foreach (SheetMetalPartInfo p in parts)
            {
                // The twelve values follow the header order: thickness with up to three decimals
                // in invariant culture (2 becomes "2", 1.5 stays "1.5"), empty cut and note
                // fields, and the pending approval text.
                string[] values =
                {
                    p.PartName, p.Revision, p.Material, p.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture), p.Quantity.ToString(CultureInfo.InvariantCulture),
                    p.DxfPath, p.ImagePath, p.DxfPreviewPath, string.Empty, LocalizationManager.T("ApprovalPending"), string.Empty, p.QualityStatus,
                };
                // The header line above is written as it stands; only the part values go through
                // EscapeCsv.
                csv.AppendLine(string.Join(";", values.Select(ExportManager.EscapeCsv)));
            }
            File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
        }

        private static List<string> BuildPdfLines(IList<SheetMetalPartInfo> parts, ReportOptions options)
        {
            // The PDF lists the same summary as the workbook and uses the same titles.
            int[] summary = Summary(parts);
            List<string> lines = new List<string>();
            lines.Add("flat2dxf " + LocalizationManager.T("ReportSheetName"));
            lines.Add(LocalizationManager.T("Project") + ": " + options.DisplayProjectName() + "    " + LocalizationManager.T("Customer") + ": " + options.DisplayCustomerName());
            lines.Add(LocalizationManager.T("Assembly") + ": " + options.AssemblyName + "    " + LocalizationManager.T("PreparedBy") + ": " + options.PreparedBy + "    " + LocalizationManager.T("Date") + ": " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            // The note line appears only when JobNotes holds more than white space, and it is
            // trimmed.
            if (!string.IsNullOrWhiteSpace(options.JobNotes))
                lines.Add(LocalizationManager.T("Note") + ": " + options.JobNotes.Trim());
            lines.Add(string.Join("    ", SummaryKeys.Select((k, i) => LocalizationManager.T(k) + ": " + summary[i])));
            lines.Add(string.Empty);
            string[] headers = Headers();
            // Nine columns: the first eight titles (part name up to preview) and the approval
            // title; the cut, note and quality columns are left out.
            lines.Add(string.Join(" | ", headers.Take(8).Concat(new[] { headers[ApprovalColumn - 1] })));
            foreach (SheetMetalPartInfo p in parts)
                lines.Add(string.Join(" | ", p.PartName, p.Revision, p.Material, p.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture), p.Quantity, Status(p.DxfPath), Status(p.ImagePath), Status(p.DxfPreviewPath), "[  ]"));
            if (parts.Count == 0)
                lines.Add(LocalizationManager.T("NoRecords"));
            lines.Add(string.Empty);
            lines.Add(LocalizationManager.T("CountCheck") + ": ________    " + LocalizationManager.T("QualityApproval") + ": ________    " + LocalizationManager.T("Signature") + ": ________");
            // The PDF is plain ASCII: Turkish letters are written as their look-alikes.
            return lines.Select(x => WorkPackageBuilder.Ascii(x, 200)).ToList();
        }
    }
}
