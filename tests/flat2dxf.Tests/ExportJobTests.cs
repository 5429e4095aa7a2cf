/*
 * Runs whole exports through ExportManager against StandInApp and checks the job folder, the error
 * report and cancellation. StepHook calls its delegate on the thread that reports progress, unlike
 * Progress<T>, which posts to a captured context. This lets a test delete a file or cancel the
 * token between two parts. TwoConfigurationAssembly writes one part used in two configurations, so
 * a job has exactly two rows to act between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using SheetMetalDxfExporter;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksStandIn;
using Xunit;

namespace Flat2Dxf.Tests
{
    public class ExportJobTests
    {
        /// <summary>Runs at once on the export thread, so a test can act between two parts.</summary>
        private sealed class StepHook : IProgress<ProgressReport>
        {
            /// <summary>
            /// A no-op by default, so a hook without a handler can still be passed.
            /// </summary>
            public Action<ProgressReport> OnReport = r => { };
            public void Report(ProgressReport value) => OnReport(value);
        }

        /// <summary>
        /// Opens the assembly silently in a new app and fails the test if no document comes back;
        /// other test classes reuse it.
        /// </summary>
        internal static StandInApp Open(string assemblyPath)
        {
            StandInApp app = new StandInApp();
            int errors = 0, warnings = 0;
            Assert.NotNull(app.OpenDoc6(assemblyPath, (int)swDocumentTypes_e.swDocASSEMBLY, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings));
            return app;
        }

        private static ExportManager.ExportResult Export(StandInApp app, string jobFolder, IProgress<ProgressReport> progress, CancellationToken token)
        {
            // Images and the ZIP package are on and drawings are off, so the checks below cover
            // the outputs other than drawings.
            return new ExportManager(app, 1.0, 1.0, "Triangle", new ReportOptions { GenerateImages = true, GenerateZip = true, GenerateDrw = false })
                .Export(jobFolder, progress, token);
        }

        /// <summary>An assembly using one sheet-metal part in two configurations, in the stand-in's text format.</summary>
        private static string TwoConfigurationAssembly(string folder)
        {
            // Declares configurations A and B, an 80 x 40 outline and one UP bend line at x = 20;
            // the assembly lists the part once per configuration.
            File.WriteAllText(Path.Combine(folder, "plate.SLDPRT"),
                "configuration: A\nconfiguration: B\nsheetmetal: 0.002 0.002\nproperty: Material = S235JR\n" +
                "point: 0 0\npoint: 80 0\npoint: 80 40\npoint: 0 40\nbend: 20 0 20 40 UP\n");
            string assembly = Path.Combine(folder, "job.SLDASM");
            File.WriteAllText(assembly, "component: plate.SLDPRT | A\ncomponent: plate.SLDPRT | B\n");
            return assembly;
        }

        [Fact]
        public void ExportsEverySheetMetalPartOfTheSampleAssembly()
        {
            string job = DxfRulesTests.TempFolder();
            var log = new StepHook();
            var lines = new List<string>();
            // Collects every progress log line, to check the per-part summary.
            log.OnReport = r => lines.Add(r.LogLine);

            ExportManager.ExportResult result = Export(Open(HostTests.SampleAssembly), job, log, CancellationToken.None);

            // side-bracket twice (a third copy hidden), channel, cover-plate (lightweight); the shaft
            // is not sheet metal and its second copy is suppressed.
            Assert.Equal((3, 3, 0), (result.TotalParts, result.SuccessCount, result.FailureCount));
            // The two visible side-bracket instances must appear as a single line ending in "x2".
            Assert.Contains(lines, l => l.StartsWith("-> side-bracket") && l.EndsWith("x2"));
            foreach (string part in new[] { "side-bracket", "channel", "cover-plate" })
            {
                // Single fails the test unless each part has exactly one revision folder under its
                // name.
                string revision = Directory.GetDirectories(Path.Combine(job, part)).Single();
                var quality = DxfQualityInspector.Inspect(Path.Combine(revision, "01_DXF", part + ".dxf"));
                Assert.True(quality.Ok, quality.Notes);
                // The bend table is written only for a part with bend lines.
                bool bends = quality.Report.BendUpLineCount + quality.Report.BendDownLineCount > 0;
                Assert.Equal(bends, File.Exists(Path.Combine(revision, "05_Reports", part + "_BEND-TABLE.csv")));
                // The '/' in these names is kept by Path.Combine and accepted by Windows as a
                // separator.
                foreach (string file in new[] { "04_Preview/" + part + "_preview.png", "04_Preview/" + part + "_isometric.png", "01_DXF/_preview/" + part + "_joined.dxf",
                    "05_Reports/" + part + "_MANIFEST.json", "06_Logs/" + part + "_export_log.txt", "flat2dxf_project.json", "00_Source/" + part + ".url" })
                {
                    Assert.True(File.Exists(Path.Combine(revision, file)), file);
                }
                // The package is named from the part and the revision folder name; its entries
                // keep the 01_DXF/ prefix.
                using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(revision, "09_Archive", part + "_" + Path.GetFileName(revision) + "_Package.zip")))
                {
                    Assert.Contains("01_DXF/" + part + ".dxf", zip.Entries.Select(e => e.FullName));
                }
            }
        }

        [Fact]
        public void PartFileThatCannotBeOpenedEndsInTheErrorReport()
        {
            string folder = DxfRulesTests.TempFolder();
            StandInApp app = Open(TwoConfigurationAssembly(folder));
            // After the first row the part document is closed; its file then goes missing, so the
            // second row's reopen fails.
            var hook = new StepHook { OnReport = r => { if (r.CurrentStep == 2 && r.StatusText != null) File.Delete(Path.Combine(folder, "plate.SLDPRT")); } };

            ExportManager.ExportResult result = Export(app, DxfRulesTests.TempFolder(), hook, CancellationToken.None);

            // Two rows: the first exported and the second failed, with the missing file named in
            // the report.
            Assert.Equal((2, 1, 1), (result.TotalParts, result.SuccessCount, result.FailureCount));
            Assert.Contains("plate.SLDPRT", File.ReadAllText(result.ErrorReportPath));
        }

        [Fact]
        public void CancelStopsTheJobBetweenParts()
        {
            string folder = DxfRulesTests.TempFolder();
            StandInApp app = Open(TwoConfigurationAssembly(folder));
            var cancel = new CancellationTokenSource();
            // Cancelling while the first part is reported must end the job with
            // OperationCanceledException before the second part.
            var hook = new StepHook { OnReport = r => { if (r.CurrentStep == 1) cancel.Cancel(); } };

            Assert.Throws<OperationCanceledException>(() => Export(app, DxfRulesTests.TempFolder(), hook, cancel.Token));
        }
    }
}
