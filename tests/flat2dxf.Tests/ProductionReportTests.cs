/*
 * Checks the production report outputs, first through a whole export and then one writer at a
 * time. The first test opens HostTests.SampleAssembly in StandInApp and runs ExportManager.Export
 * with every report flag on. It then reads back the workbook, CSV, PDF and zip whose paths the
 * returned ExportResult holds. The other tests call ProductionReportWriter.Write or
 * WorkPackageBuilder.Build directly, on part lists whose DXFs are written into fresh folders from
 * DxfRulesTests.TempFolder. Cells are found by their localized text through Find, so the
 * assertions follow LocalizationManager rather than fixed addresses. One test renames
 * ExcelStandIn.dll beside the add-in and renames it back in a finally block, so it changes files
 * on disk while it runs.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using SheetMetalDxfExporter;
using SheetMetalDxfExporter.Localization;
using SheetMetalDxfExporter.Services;
using SolidWorks.Interop.swconst;
using SolidWorksStandIn;
using Xunit;

namespace Flat2Dxf.Tests
{
    public class ProductionReportTests
    {
        /// <summary>
        /// Returns the first used cell whose text equals the localized string for key. First throws
        /// when no cell matches, so a missing header ends the test with an exception instead of
        /// yielding null.
        /// </summary>
        private static IXLCell Find(IXLWorksheet sheet, string key)
        {
            return sheet.CellsUsed().First(c => c.GetString() == LocalizationManager.T(key));
        }

        /// <summary>
        /// The export job with every report on: the production list as workbook, CSV and PDF, and
        /// a work package whose cutting list of each DXF folder comes through the Excel route.
        /// </summary>
        [Fact]
        public void ExportOfTheSampleAssemblyWritesTheProductionListAndExcelCuttingLists()
        {
            var app = new StandInApp();
            int errors = 0, warnings = 0;
            // The open and warning counts passed by ref are not checked; the export below works on
            // whatever document this call leaves open in the app.
            app.OpenDoc6(HostTests.SampleAssembly, (int)swDocumentTypes_e.swDocASSEMBLY, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
            var options = new ReportOptions { GenerateExcel = true, GenerateCsv = true, GeneratePdf = true, GenerateZip = true, ProjectName = "Frame" };

            // Every path checked below is read from the returned ExportResult, so the test does
            // not depend on the folder layout Export chooses inside the temp folder.
            ExportManager.ExportResult result = new ExportManager(app, 1.0, 1.0, "Triangle", options).Export(DxfRulesTests.TempFolder(), null, CancellationToken.None);

            using (var workbook = new XLWorkbook(result.BomPath))
            {
                IXLCell quantity = Find(workbook.Worksheet(1), "HeaderQuantity");
                // Rows 1..TotalParts under the quantity header hold one part each; the expected
                // quantities 2, 1, 1 only match if the sample yields exactly three parts in that
                // order.
                Assert.Equal(new[] { 2, 1, 1 }, Enumerable.Range(1, result.TotalParts).Select(i => quantity.CellBelow(i).GetValue<int>()));
                // The cell just past the last part must be empty, so no extra row follows the
                // parts in the quantity column.
                Assert.True(quantity.CellBelow(result.TotalParts + 1).IsEmpty());
            }
            // One header line plus one line per part.
            Assert.Equal(result.TotalParts + 1, File.ReadAllLines(result.CsvPath).Length);
            // Reading the file as text and checking the "%PDF" prefix shows a PDF was written
            // without parsing it.
            Assert.StartsWith("%PDF", File.ReadAllText(result.PdfPath));
            // Each distinct folder holding a DXF, with _preview folders left out, is expected to
            // receive one cutting list.
            string[] dxfFolders = Directory.GetFiles(result.OutputFolder, "*.dxf", SearchOption.AllDirectories)
                .Select(Path.GetDirectoryName).Where(d => Path.GetFileName(d) != "_preview").Distinct().ToArray();
            using (ZipArchive zip = ZipFile.OpenRead(result.ZipPath))
            {
                // Entries are matched on Name alone, so cutting lists from every folder inside the
                // zip are counted together.
                var cuttingLists = zip.Entries.Where(e => e.Name == LocalizationManager.T("CuttingListFileName")).ToList();
                Assert.Equal(dxfFolders.Length, cuttingLists.Count);
                // The Excel route must not produce the "Montaj Gorseli" text, which the last test
                // shows only the text-PDF route writes.
                foreach (ZipArchiveEntry entry in cuttingLists)
                    using (var reader = new StreamReader(entry.Open()))
                        Assert.DoesNotContain("Montaj Gorseli", reader.ReadToEnd());
            }
        }

        [Fact]
        public void OutputsWhoseFlagIsOffAreNotWritten()
        {
            string folder = DxfRulesTests.TempFolder();
            var parts = new List<SheetMetalPartInfo> { new SheetMetalPartInfo { PartName = "P1", Quantity = 1 } };

            // With all three flags off, Write must return an empty string for each path and create
            // nothing in the folder.
            var result = ProductionReportWriter.Write(folder, parts, new ReportOptions { GenerateExcel = false, GenerateCsv = false, GeneratePdf = false });

            Assert.Equal(new[] { "", "", "" }, new[] { result.XlsxPath, result.CsvPath, result.PdfPath });
            // GetFiles looks only at the top level of the folder, which is where Write was
            // pointed.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void WorkbookHasARowPerPartWithApprovalListAndCountsAFailedPartAsMissingDxf()
        {
            string folder = DxfRulesTests.TempFolder();
            // One line on layer CUT from (0,0) to (10,0) is enough for a valid DXF path.
            string dxf = DxfRulesTests.WriteDxf(folder, "a.dxf", ("CUT", 0, 0, 10, 0));
            // The second part has no DxfPath, so it is the only one the report should count as
            // missing a DXF.
            var parts = new List<SheetMetalPartInfo>
            {
                new SheetMetalPartInfo { PartName = "Bracket", Quantity = 3, Material = "S235", ThicknessMm = 2, DxfPath = dxf },
                new SheetMetalPartInfo { PartName = "Failed", Quantity = 2, DxfPath = null },
            };

            // Only the PDF is switched off; the workbook and CSV checked below come from the
            // ReportOptions defaults.
            var result = ProductionReportWriter.Write(folder, parts, new ReportOptions { GeneratePdf = false });

            Assert.Equal(LocalizationManager.T("ProductionListFileBase") + ".xlsx", Path.GetFileName(result.XlsxPath));
            using (var workbook = new XLWorkbook(result.XlsxPath))
            {
                IXLWorksheet sheet = workbook.Worksheet(LocalizationManager.T("ReportSheetName"));
                IXLCell quantity = Find(sheet, "HeaderQuantity");
                int approvalColumn = Find(sheet, "HeaderApproval").Address.ColumnNumber;
                for (int i = 0; i < parts.Count; i++)
                {
                    // The row i+1 cells below the quantity header belongs to parts[i], whose name
                    // is expected in column 1.
                    IXLRow row = quantity.CellBelow(i + 1).WorksheetRow();
                    Assert.Equal(parts[i].PartName, row.Cell(1).GetString());
                    Assert.Equal(parts[i].Quantity, quantity.CellBelow(i + 1).GetValue<int>());
                    // Each part row's approval cell carries a data validation list that includes
                    // the localized approved value.
                    Assert.Contains(LocalizationManager.T("ApprovalApproved"), row.Cell(approvalColumn).GetDataValidation().Value);
                }
                Assert.True(quantity.CellBelow(parts.Count + 1).IsEmpty());
                // One missing DXF: "Failed" has a null DxfPath.
                Assert.Equal(1, Find(sheet, "MissingDxf").WorksheetRow().LastCellUsed().GetValue<int>());
                // Total quantity is 3 + 2 = 5, so the part without a DXF is still counted.
                Assert.Equal(5, Find(sheet, "TotalQuantity").WorksheetRow().LastCellUsed().GetValue<int>());
            }
            string[] csv = File.ReadAllLines(result.CsvPath);
            Assert.Equal(LocalizationManager.T("ProductionCsvHeader"), csv[0]);
            // csv[0] is the header and csv[1] is Bracket, so csv[2] is the failed part; fields are
            // separated by semicolons.
            Assert.StartsWith("Failed;", csv[2]);
        }

        [Fact]
        public void EmptyListGivesNoRecords()
        {
            // No flag is set apart from the orientation, so the PDF read below also comes from the
            // defaults.
            var result = ProductionReportWriter.Write(DxfRulesTests.TempFolder(), new List<SheetMetalPartInfo>(), new ReportOptions { ReportOrientation = "Portrait" });

            using (var workbook = new XLWorkbook(result.XlsxPath))
            {
                IXLWorksheet sheet = workbook.Worksheet(1);
                // With no parts, the NoRecords text takes the first data cell directly under the
                // part name header.
                Assert.Equal(Find(sheet, "HeaderPartName").CellBelow().Address, Find(sheet, "NoRecords").Address);
                Assert.Equal(XLPageOrientation.Portrait, sheet.PageSetup.PageOrientation);
            }
            Assert.Contains(LocalizationManager.T("NoRecords"), File.ReadAllText(result.PdfPath));
            // The CSV holds its header line only.
            Assert.Single(File.ReadAllLines(result.CsvPath));
        }

        /// <summary>
        /// Each DXF folder gets its cutting list from the Excel stand-in; with no Excel to be made
        /// (the stand-in's assembly moved away from beside the add-in, where CreateObject looks),
        /// the text PDF.
        /// </summary>
        [Fact]
        public void CuttingListsGoThroughExcelAndFallBackToTextWithoutIt()
        {
            string folder = DxfRulesTests.TempFolder();
            var parts = new List<SheetMetalPartInfo>
            {
                new SheetMetalPartInfo { PartName = "A", Quantity = 1, DxfPath = DxfRulesTests.WriteDxf(Path.Combine(folder, "2mm"), "a.dxf", ("CUT", 0, 0, 10, 0)) },
                new SheetMetalPartInfo { PartName = "B", Quantity = 2, DxfPath = DxfRulesTests.WriteDxf(Path.Combine(folder, "3mm"), "b.dxf", ("CUT", 0, 0, 10, 0)) },
            };

            // The two DXFs sit in separate 2mm and 3mm folders, so the package gets two material
            // PDFs.
            var excelRoute = WorkPackageBuilder.Build(folder, parts, new ReportOptions(), new string[0], "");

            Assert.Equal(2, excelRoute.MaterialPdfPaths.Count);
            foreach (string pdf in excelRoute.MaterialPdfPaths)
            {
                string text = File.ReadAllText(pdf);
                Assert.StartsWith("%PDF", text);
                Assert.DoesNotContain("Montaj Gorseli", text);
            }

            // The DLL is looked up beside the assembly that holds WorkPackageBuilder.
            string standIn = Path.Combine(Path.GetDirectoryName(typeof(WorkPackageBuilder).Assembly.Location), "ExcelStandIn.dll");
            // Renaming instead of deleting lets the finally block put the file back even when an
            // assertion in between fails.
            File.Move(standIn, standIn + ".off");
            try
            {
                // With one part there is one material PDF, and without the DLL it must hold the
                // text-route marker.
                var textRoute = WorkPackageBuilder.Build(folder, parts.Take(1).ToList(), new ReportOptions(), new string[0], "");
                Assert.Contains("Montaj Gorseli", File.ReadAllText(textRoute.MaterialPdfPaths.Single()));
            }
            finally
            {
                File.Move(standIn + ".off", standIn);
            }

            // A DXF in a folder beside the job folder goes into the package under its bare name.
            string beside = DxfRulesTests.WriteDxf(DxfRulesTests.TempFolder(), "c.dxf", ("CUT", 0, 0, 10, 0));
            var outside = WorkPackageBuilder.Build(folder, new List<SheetMetalPartInfo> { new SheetMetalPartInfo { PartName = "C", Quantity = 1, DxfPath = beside } }, new ReportOptions(), new string[0], "");
            using (ZipArchive zip = ZipFile.OpenRead(outside.ZipPath))
            {
                // The entry's full name is the bare file name, with no folder prefix.
                Assert.Contains("c.dxf", zip.Entries.Select(e => e.FullName));
            }
        }
    }
}
