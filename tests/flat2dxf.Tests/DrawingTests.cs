/*
 * Tests the drawing step of the export in two ways. Whole-job runs use ExportWithDrawings. Other
 * tests call private steps of TechnicalDrawingService through reflection, on drawings made from
 * the bundled A3 template. The whole-job tests reopen each written .slddrw and check its sheet
 * names, view orientations and note texts, and they search the matching PDF as Latin-1 text. The
 * direct tests build a drawing with NewDrawing and a DrawingResult, pass both to a private method
 * via Call, and check the sheets, notes or warnings left behind. One test moves the template
 * folder aside and must put it back in finally, because NewDrawing and later exports read it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SheetMetalDxfExporter;
using SheetMetalDxfExporter.Models;
using SheetMetalDxfExporter.Services;
using SolidWorks.Interop.swconst;
using SolidWorksStandIn;
using Xunit;

namespace Flat2Dxf.Tests
{
    public class DrawingTests
    {
        /// <summary>
        /// Part file beside the sample assembly; the direct tests take their views from it, so they
        /// need the sample folder present.
        /// </summary>
        private static readonly string SideBracket = Path.Combine(Path.GetDirectoryName(HostTests.SampleAssembly), "side-bracket.SLDPRT");

        /// <summary>
        /// Exports the currently open document with 1.0 x 1.0 triangle notches and GenerateDrw set,
        /// with the other report options at their defaults, no progress sink and no cancellation.
        /// </summary>
        private static ExportManager.ExportResult ExportWithDrawings(StandInApp app, string job)
        {
            return new ExportManager(app, 1.0, 1.0, "Triangle", new ReportOptions { GenerateDrw = true }).Export(job, null, CancellationToken.None);
        }

        /// <summary>A new stand-in drawing from the bundled template: one sheet "Sheet1" with its title block.</summary>
        private static StandInDrawing NewDrawing(StandInApp app)
        {
            // Paper size is given in metres; 0.42 x 0.297 is the size the sheet-preparation test
            // expects every sheet to end up with.
            string template = Path.Combine(SolidWorksDrawingExporter.GetBundledTemplateDirectory(), "A3 Drawing DXF LTD.DRWDOT");
            return (StandInDrawing)app.NewDocument(template, (int)swDwgTemplates_e.swDwgTemplateCustom, 0.42, 0.297);
        }

        /// <summary>Calls a private member of TechnicalDrawingService.</summary>
        private static object Call(string name, params object[] args)
        {
            // GetMethod by name alone needs the name to be unique among the instance and static
            // non-public members. For a static method, Invoke ignores the new instance it is
            // given.
            MethodInfo method = typeof(TechnicalDrawingService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return method.Invoke(new TechnicalDrawingService(), args);
        }

        /// <summary>
        /// Joins the note texts of the sheet's own view and then of each drawing view with "\n".
        /// The note texts themselves break lines with "\r\n", which is why the checks below match
        /// "\r\n".
        /// </summary>
        private static string Texts(StandInSheet sheet) => string.Join("\n", new[] { sheet.SheetView }.Concat(sheet.Views).SelectMany(v => v.Notes).Select(n => n.Text));

        /// <summary>
        /// Each sheet-metal part of the sample assembly should get a .slddrw with three sheets and
        /// a three-page PDF beside it. Sheet1 holds the side views and isometric, Sheet2 the bottom
        /// view, and Sheet3 the flat pattern.
        /// </summary>
        [Fact]
        public void SampleAssemblyExportGivesEachSheetMetalPartAThreeSheetDrawingAndPdf()
        {
            StandInApp app = ExportJobTests.Open(HostTests.SampleAssembly);
            string job = DxfRulesTests.TempFolder();

            ExportManager.ExportResult result = ExportWithDrawings(app, job);

            Assert.Equal(0, result.FailureCount);
            // Sorting by path puts the part folders in name order, matching the expected list; the
            // assembly's other components are not sheet metal.
            string[] drawings = Directory.GetFiles(job, "*.slddrw", SearchOption.AllDirectories).OrderBy(p => p).ToArray();
            Assert.Equal(new[] { "channel", "cover-plate", "side-bracket" }, drawings.Select(Path.GetFileNameWithoutExtension));
            foreach (string path in drawings)
            {
                int errors = 0, warnings = 0;
                StandInDrawing drawing = (StandInDrawing)app.OpenDoc6(path, (int)swDocumentTypes_e.swDocDRAWING, 0, "", ref errors, ref warnings);
                Assert.Equal(new[] { "Sheet1", "Sheet2", "Sheet3" }, drawing.Sheets.Select(s => s.Name));
                Assert.Equal(new[] { "*Left", "*Right", "*Isometric" }, drawing.Sheets[0].Views.Select(v => v.Orientation));
                Assert.Equal("*Bottom", drawing.Sheets[1].Views.Single().Orientation);
                // The flat-pattern view's part supplies the material property and thickness from
                // which the expected note texts are built.
                StandInPart part = drawing.Sheets[2].Views.Single(v => v.IsFlatPattern).Part;
                string[] texts = drawing.Sheets.Select(Texts).ToArray();
                foreach (string label in new[] { "LEFT VIEW", "RIGHT VIEW", "ISOMETRIC VIEW" })
                    Assert.Matches(label + @"\r\nSCALE \d+/\d+", texts[0]);
                Assert.Matches(@"BOTTOM VIEW\r\nSCALE \d+/\d+", texts[1]);
                Assert.Matches(@"DEVELOPMENT VIEW\r\nSCALE \d+/\d+", texts[2]);
                string material = "Material: " + part.PropertiesOf("")["Material"];
                // Thickness is held in metres and shown in millimetres with up to three decimals
                // and no trailing zeros. For example, 0.0015 gives "Thickness: 1.5 mm", and
                // invariant culture keeps the decimal point a '.'.
                string thickness = "Thickness: " + (part.SheetMetal.Thickness * 1000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " mm";
                Assert.Contains("SHEET METAL NOTES\r\n1. " + material + "\r\n2. " + thickness, texts[0]);
                Assert.Contains("FLAT PATTERN / CUTTING NOTES\r\n1. " + material + " / " + thickness, texts[2]);
                // The flat-pattern sheet states either that no bend table exists, for a part
                // without bends, or how many bend lines the exported DXF holds.
                Assert.Contains(part.Bends.Count == 0 ? "Bend table: not available" : part.Bends.Count + " bend line(s) detected in DXF", texts[2]);
                // The title block's tolerance block, once per sheet.
                Assert.All(texts, t => Assert.Single(Regex.Matches(t, "SURFACE FINISH").Cast<Match>()));

                // ISO-8859-1 maps every byte to one char, so binary streams in the PDF cannot
                // break the text search.
                string pdf = File.ReadAllText(Path.ChangeExtension(path, ".pdf"), Encoding.GetEncoding("iso-8859-1"));
                // The \b keeps "/Type /Pages" from matching, so only page objects are counted.
                Assert.Equal(3, Regex.Matches(pdf, @"/Type /Page\b").Count);
                // Text in a PDF content stream is a parenthesised string literal, so the note
                // heading shows up as "(SHEET METAL NOTES)".
                Assert.Contains("(SHEET METAL NOTES)", pdf);
                Assert.Contains("(DEVELOPMENT VIEW)", pdf);
            }
        }

        /// <summary>
        /// Drawing problems must not fail a part. Both a degenerate flat outline and a missing
        /// template folder count as successes, with the problem written to the error report.
        /// </summary>
        [Fact]
        public void AFailingViewOrAMissingTemplateEndsInTheErrorReportNotAThrow()
        {
            string folder = DxfRulesTests.TempFolder();
            // A sheet-metal part whose flat outline is a line: no view shows anything of it.
            File.WriteAllText(Path.Combine(folder, "strip.SLDPRT"), "sheetmetal: 0.002 0.002\nproperty: Material = S235JR\npoint: 0.0 0.0\npoint: 100 0.0\npoint: 50 0.0\n");
            // The assembly holds only that part, so the job has exactly one row.
            File.WriteAllText(Path.Combine(folder, "job.SLDASM"), "component: strip.SLDPRT\n");

            ExportManager.ExportResult result = ExportWithDrawings(ExportJobTests.Open(Path.Combine(folder, "job.SLDASM")), DxfRulesTests.TempFolder());

            string report = File.ReadAllText(result.ErrorReportPath);
            Assert.Equal(0, result.FailureCount);
            // LEFT's view failure and Sheet3's missing development view must both reach the report
            // while FailureCount stays 0.
            Assert.Contains("View creation failed for LEFT.", report);
            Assert.Contains("DRAWING CHECK REQUIRED: Automatic dimensions require manual verification - DEVELOPMENT VIEW on Sheet3 was not found.", report);

            string templates = SolidWorksDrawingExporter.GetBundledTemplateDirectory();
            // Without the bundled template folder the drawing document cannot be created. Moving
            // it back in finally keeps NewDrawing and later exports working even if an assertion
            // here fails.
            Directory.Move(templates, templates + ".aside");
            try
            {
                string job = DxfRulesTests.TempFolder();
                result = ExportWithDrawings(ExportJobTests.Open(HostTests.SampleAssembly), job);

                Assert.Equal(0, result.FailureCount);
                Assert.Contains("Drawing document could not be created.", File.ReadAllText(result.ErrorReportPath));
                // No drawing file may be left behind when the document could not be created.
                Assert.Empty(Directory.GetFiles(job, "*.slddrw", SearchOption.AllDirectories));
            }
            finally
            {
                Directory.Move(templates + ".aside", templates);
            }
        }

        [Fact]
        public void SheetPreparationNamesAddsAndSizesTheThreeSheets()
        {
            StandInApp app = new StandInApp();
            StandInDrawing drawing = NewDrawing(app);
            // A template whose only sheet has another name and size.
            drawing.CurrentSheet.SetName("Blatt1");
            drawing.CurrentSheet.SetSize((int)swDwgPaperSizes_e.swDwgPaperA4size, 0, 0);
            DrawingResult result = new DrawingResult();

            // The same drawing is passed for two parameters. The first sheet is renamed and Sheet2
            // and Sheet3 are added, all sized to the template's A3 with a .slddrt format, and the
            // call returns true with no warnings.
            Assert.True((bool)Call("PrepareThreeSheetDrawing", drawing, drawing, new DrawingExportOptions(), result));
            Assert.Equal(new[] { "Sheet1", "Sheet2", "Sheet3" }, drawing.Sheets.Select(s => s.Name));
            Assert.All(drawing.Sheets, s => Assert.Equal((0.42, 0.297, ".slddrt"), (s.Width, s.Height, Path.GetExtension(s.FormatPath))));
            Assert.Empty(result.Warnings);

            // A drawing without a sheet to name: the other two sheets are still added.
            StandInDrawing empty = new StandInDrawing(app, string.Empty, new SampleFile());
            // With no sheet to rename the call returns false and warns about 'Sheet1', but still
            // adds the other two sheets. result is reused here, and its warnings list was empty
            // until now.
            Assert.False((bool)Call("PrepareThreeSheetDrawing", empty, empty, new DrawingExportOptions(), result));
            Assert.Equal(new[] { "Sheet2", "Sheet3" }, empty.Sheets.Select(s => s.Name));
            Assert.Contains(result.Warnings, w => w.Contains("requested sheet 'Sheet1'"));
        }

        [Fact]
        public void QualityValidationFlagsMissingOverlappingAndOffSheetViewsOnEverySheet()
        {
            StandInApp app = new StandInApp();
            StandInDrawing drawing = NewDrawing(app);
            // Builds a view slot on Sheet1, placed at x, y in metres; a null view name leaves View
            // null, which validation should report as not found.
            DrawingViewInfo Slot(string name, string view, double x, double y) => new DrawingViewInfo
            {
                Name = name, SheetName = "Sheet1", View = view == null ? null : drawing.CreateDrawViewFromModelView3(SideBracket, view, x, y, 0)
            };
            // A flat-pattern slot with no view. The options turn the flat-pattern view off, so
            // this slot must not be reported as missing.
            DrawingViewInfo flatNotAskedFor = new DrawingViewInfo { Name = "FLAT", SheetName = "Sheet1", IsFlatPattern = true };
            DrawingResult result = new DrawingResult();

            // OVERLAP sits 0.01 m right of and above GOOD, so their outlines meet. OFFSHEET at x =
            // 0.41 lies 0.01 m from the 0.42 m edge, so its outline runs past the sheet.
            Call("ValidateDrawingQuality", drawing, new DrawingExportOptions { IncludeFlatPatternView = false }, result, new[]
            {
                Slot("GOOD", "*Left", 0.1, 0.2), Slot("MISSING", null, 0, 0), Slot("OVERLAP", "*Right", 0.11, 0.21),
                Slot("OFFSHEET", "*Bottom", 0.41, 0.25), flatNotAskedFor
            });
            // Writes the collected warnings onto the current sheet as one note headed DRAWING
            // CHECK REQUIRED.
            Call("InsertDrawingCheckRequiredNote", drawing, drawing, result);

            Assert.True(result.RequiresManualVerification);
            Assert.Equal(new[] { "MISSING on Sheet1 was not found.", "OVERLAP on Sheet1 overlaps GOOD.", "OFFSHEET on Sheet1 extends beyond the sheet." },
                result.Warnings.Select(w => w.Substring(w.IndexOf(" - ", StringComparison.Ordinal) + 3)));
            Assert.Contains("DRAWING CHECK REQUIRED: Automatic dimensions require manual verification\r\n- MISSING on Sheet1 was not found.", Texts(drawing.CurrentSheet));

            // The first-sheet layout with both side views gives them boxes apart.
            DrawingViewInfo[] sides = new DrawingViewLayoutService().CreateFirstSheetLayout(0.42, 0.297, new DrawingExportOptions { IncludeLeftView = true })
                .Where(s => s.Name == "Right" || s.Name == "Left").ToArray();
            // The two side views' centres must be at least half their summed box widths apart in
            // x; for example, widths 0.10 and 0.12 need a gap of 0.11. The 1e-9 term covers
            // rounding when the boxes just touch.
            Assert.True(Math.Abs(sides[0].CenterX - sides[1].CenterX) >= (sides[0].BoxWidth + sides[1].BoxWidth) / 2 - 1e-9);
        }

        [Fact]
        public void APdfWithoutTheSlddrwStillGetsTheSheetMetalNotes()
        {
            StandInApp app = new StandInApp();
            int errors = 0, warnings = 0;
            var part = app.OpenDoc6(SideBracket, (int)swDocumentTypes_e.swDocPART, 0, "", ref errors, ref warnings);
            string folder = DxfRulesTests.TempFolder();

            // With SaveSlddrw off no .slddrw is written, yet the PDF is still produced and must
            // carry the sheet-metal notes.
            DrawingResult result = new TechnicalDrawingService().CreateTechnicalDrawing(app, part, folder, new DrawingExportOptions { SaveSlddrw = false });

            Assert.True(result.Success, result.Message);
            Assert.Empty(Directory.GetFiles(folder, "*.slddrw"));
            Assert.Contains("(SHEET METAL NOTES)", File.ReadAllText(result.PdfPath, Encoding.GetEncoding("iso-8859-1")));
        }

        [Fact]
        public void NotesCountTheDxfBendLinesAndLabelsKeepClearOfTheBorder()
        {
            StandInApp app = new StandInApp();
            StandInDrawing drawing = NewDrawing(app);
            string folder = DxfRulesTests.TempFolder();
            // One cut line and two bend lines, one on each bend layer, so the notes should count
            // 2.
            string dxf = DxfRulesTests.WriteDxf(folder, "p.dxf", ("CUT", 0, 0, 100, 0), ("BEND_UP", 30, 0, 30, 50), ("BEND_DOWN", 60, 0, 60, 50));
            string csv = Path.Combine(folder, "p_BEND-TABLE.csv");
            // The CSV holds only a header. The expected "2 bend line(s)" in the bend-table note
            // therefore matches the DXF's count, not the CSV's rows.
            File.WriteAllText(csv, "BendNo\n");
            DrawingResult result = new DrawingResult();

            // Two calls add two notes after the title block's notes. The first has full data; the
            // second has "-" placeholders, which should appear as "not specified", along with a
            // FOR REVIEW release status.
            Call("AddSheetMetalNotes", drawing, new DrawingExportOptions { Material = "S235JR", ThicknessMm = 1.5, DxfPath = dxf, BendTableCsvPath = csv, BendTableStatus = "AVAILABLE" }, true, result);
            Call("AddSheetMetalNotes", drawing, new DrawingExportOptions { Material = "-", Finish = "-" }, false, result);
            // Skipping the template's title-block notes leaves only the notes these two calls
            // added, in call order.
            string[] notes = drawing.CurrentSheet.SheetView.Notes.Skip(StandInSheet.TitleBlockNotes.Length).Select(n => n.Text).ToArray();

            Assert.Contains("1. Material: S235JR / Thickness: 1.5 mm", notes[0]);
            Assert.Contains("7. Bend table: p_BEND-TABLE.csv - 2 bend line(s)\r\n8. 2 bend line(s) detected in DXF", notes[0]);
            Assert.Contains("1. Material: not specified\r\n2. Thickness: not specified\r\n3. Finish: not specified", notes[1]);
            Assert.Contains("Release status: FOR REVIEW", notes[1]);
            Assert.Empty(result.Warnings);
            // The import scale of the DXF comes from its entities, not from the header's extents.
            File.WriteAllText(dxf, File.ReadAllText(dxf).Replace("9\n$INSUNITS", "9\n$EXTMAX\n10\n10000.0\n20\n10000.0\n9\n$INSUNITS"));
            // The inserted header claims extents of 10000 x 10000 while the entities span only 100
            // x 50. With 0.2 and 0.1 as arguments the scale must still be 1.0.
            Assert.Equal(1.0, Call("EstimateDxfImportScale", dxf, 0.2, 0.1));

            // Under the view, unless that reaches the border area; the flat pattern's label goes above.
            foreach (var (y, flat, above) in new[] { (0.2, false, false), (0.07, false, true), (0.2, true, true) })
            {
                // Each case places a fresh LEFT view at x = 0.2; at y = 0.07 a label below it
                // would reach the border area, so it goes above.
                var slot = new DrawingViewInfo { Name = "LEFT VIEW", SheetName = "Sheet1", View = drawing.CreateDrawViewFromModelView3(SideBracket, "*Left", 0.2, y, 0) };
                Call("AddViewLabelAtSlot", drawing, drawing, slot, "1/2", flat, result);
                StandInNote label = drawing.CurrentSheet.SheetView.Notes.Last();
                double[] outline = ((StandInView)slot.View).GetOutline();
                Assert.Equal("LEFT VIEW\r\nSCALE 1/2", label.Text);
                // Outline index 1 is the bottom and index 3 the top. A label above sits 0.010 m
                // over the top, and one below sits 0.014 m under the bottom, compared to 6 decimal
                // places.
                Assert.Equal(above ? outline[3] + 0.010 : outline[1] - 0.014, label.Y, 6);
            }
        }
    }
}
