/*
 * Builds one folder's cutting-list PDF by driving Excel through late-bound COM. It writes a title
 * block in rows 1 to 4, a bold, tinted header at row 6 with fixed column widths, and then one
 * 64-point row per part. It sets the page orientation from the options, exports the workbook as
 * PDF and reports success only by whether the file now exists. Any exception is logged and becomes
 * false. The finally block runs on every path: it closes the workbook without saving, quits Excel
 * and passes each COM reference to ReleaseCom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SheetMetalDxfExporter.Localization;

namespace SheetMetalDxfExporter
{
    internal static partial class WorkPackageBuilder
    {
        /// <summary>
        /// Plain integers stand in for Excel's enums: the PDF type of ExportAsFixedFormat is 0, and
        /// PageSetup.Orientation uses 1 for portrait and 2 for landscape.
        /// </summary>
        private const int ExcelTypePdf = 0;
        private const int ExcelPortrait = 1;
        private const int ExcelLandscape = 2;
        /// <summary>
        /// Rows 1 to 4 hold the title block and row 5 stays empty, so part rows start at 7.
        /// </summary>
        private const int CuttingListHeaderRow = 6;

        /// <summary>
        /// The Excel route of the cutting list: Excel is started late-bound, one row per part with
        /// its DXF link and its isometric and 2D preview pictures, and the sheet is exported as the
        /// PDF. True only when the PDF exists; any failure, Excel missing included, gives false.
        /// </summary>
        private static bool TryWriteMaterialPdfWithExcel(string pdfPath, List<SheetMetalPartInfo> folderParts, ReportOptions options, string folderName)
        {
            // These are declared outside the try so that the finally block can close and release
            // whichever of them were created before a failure.
            dynamic excel = null;
            dynamic workbooks = null;
            dynamic workbook = null;
            dynamic sheet = null;
            try
            {
                excel = Microsoft.VisualBasic.Interaction.CreateObject("Excel.Application");
                excel.Visible = false;
                // With alerts off, Excel does not stop on a dialog while it is hidden.
                excel.DisplayAlerts = false;
                workbooks = excel.Workbooks;
                workbook = workbooks.Add();
                sheet = workbook.ActiveSheet;

                sheet.Range["A1"].Value2 = "flat2dxf " + LocalizationManager.T("CuttingList");
                sheet.Range["A1"].Font.Bold = true;
                sheet.Range["A2"].Value2 = LocalizationManager.T("Project") + ": " + options.DisplayProjectName();
                sheet.Range["D2"].Value2 = LocalizationManager.T("Customer") + ": " + options.DisplayCustomerName();
                sheet.Range["A3"].Value2 = LocalizationManager.T("Folder") + ": " + folderName;
                sheet.Range["D3"].Value2 = LocalizationManager.T("Date") + ": " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                sheet.Range["A4"].Value2 = LocalizationManager.T("TotalItems") + ": " + folderParts.Count;
                sheet.Range["D4"].Value2 = LocalizationManager.T("TotalQuantity") + ": " + folderParts.Sum(x => x.Quantity);

                // The eight headers line up with the eight widths and with columns A to H filled
                // per part below.
                string[] headers = { LocalizationManager.T("HeaderPartName"), LocalizationManager.T("HeaderRevision"), LocalizationManager.T("HeaderMaterial"), LocalizationManager.T("HeaderThickness"), LocalizationManager.T("HeaderQuantity"), LocalizationManager.T("IsoImage"), "2D " + LocalizationManager.T("HeaderPreview"), LocalizationManager.T("HeaderApproval") };
                double[] widths = { 26, 6, 16, 10, 6, 18, 18, 10 };
                for (int c = 0; c < headers.Length; c++)
                {
                    sheet.Cells[CuttingListHeaderRow, c + 1].Value2 = headers[c];
                    // The column letter is 'A' plus the index, which only holds for the first 26
                    // columns; the eight here give A to H.
                    sheet.Columns[((char)('A' + c)).ToString()].ColumnWidth = widths[c];
                }
                // Pictures keep the place they are given, so they go in after the columns are sized.
                AddPicture(sheet, GetValidPng(options.AssemblyImagePath), 1, 7, 96, 56);
                dynamic header = sheet.Range["A" + CuttingListHeaderRow + ":H" + CuttingListHeaderRow];
                header.Font.Bold = true;
                header.Interior.Color = ColorToOle(217, 225, 242);

                // The row starts at the header and is incremented before each write, so the first
                // part lands on row 7 and part n on row 6 + n.
                int row = CuttingListHeaderRow;
                foreach (SheetMetalPartInfo part in folderParts)
                {
                    row++;
                    // Rows are tall enough for the two pictures; each picture cell also links to
                    // its file, and the part name links to the DXF.
                    sheet.Rows[row].RowHeight = 64;
                    AddLink(sheet, "A", row, part.DxfPath, part.PartName);
                    sheet.Range["B" + row].Value2 = part.Revision ?? string.Empty;
                    sheet.Range["C" + row].Value2 = part.Material ?? string.Empty;
                    sheet.Range["D" + row].Value2 = ReportOptions.Thickness(part.ThicknessMm);
                    sheet.Range["E" + row].Value2 = part.Quantity;
                    AddLink(sheet, "F", row, GetValidPng(part.ImagePath), LocalizationManager.T("Available"));
                    AddPicture(sheet, GetValidPng(part.ImagePath), row, 6, 80, 56);
                    AddLink(sheet, "G", row, GetValidPng(part.DxfPreviewPath), LocalizationManager.T("Available"));
                    AddPicture(sheet, GetValidPng(part.DxfPreviewPath), row, 7, 80, 56);
                    sheet.Range["H" + row].Value2 = "[  ]";
                }

                sheet.PageSetup.Orientation = options.IsLandscape() ? ExcelLandscape : ExcelPortrait;
                workbook.ExportAsFixedFormat(ExcelTypePdf, pdfPath);
                // Success is judged by the file on disk rather than by the export call alone.
                return File.Exists(pdfPath);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the caller receives only false.
                Logger.WriteLine("Kesim listesi Excel yolu kullanılamadı: " + ex.Message);
                return false;
            }
            finally
            {
                // Each of these two calls has its own try, so a failed Close does not skip Quit,
                // and neither failure stops the releases below. Close(false) discards the workbook
                // unsaved.
                try { if (workbook != null) workbook.Close(false); } catch { }
                try { if (excel != null) excel.Quit(); } catch { }
                // References are released from the sheet outward to the application, after Quit.
                ReleaseCom((object)sheet);
                ReleaseCom((object)workbook);
                ReleaseCom((object)workbooks);
                ReleaseCom((object)excel);
            }
        }
    }
}
