using System;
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
            public Action<ProgressReport> OnReport = r => { };
            public void Report(ProgressReport value) => OnReport(value);
        }

        private static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "f2d-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static StandInApp Open(string assemblyPath)
        {
            StandInApp app = new StandInApp();
            int errors = 0, warnings = 0;
            Assert.NotNull(app.OpenDoc6(assemblyPath, (int)swDocumentTypes_e.swDocASSEMBLY, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings));
            return app;
        }

        private static ExportManager.ExportResult Export(StandInApp app, string jobFolder, IProgress<ProgressReport> progress, CancellationToken token)
        {
            return new ExportManager(app, 1.0, 1.0, "Triangle", new ReportOptions { GenerateImages = true, GenerateZip = true, GenerateDrw = false })
                .ExportAsync(jobFolder, progress, token);
        }

        /// <summary>An assembly using one sheet-metal part in two configurations, in the stand-in's text format.</summary>
        private static string TwoConfigurationAssembly(string folder)
        {
            File.WriteAllText(Path.Combine(folder, "plate.SLDPRT"),
                "configuration: A\nconfiguration: B\nsheetmetal: 0.002 0.002\nproperty: Material = S235JR\n" +
                "point: 0 0\npoint: 80 0\npoint: 80 40\npoint: 0 40\nbend: 20 0 20 40 UP\n");
            string assembly = Path.Combine(folder, "job.SLDASM");
            File.WriteAllText(assembly, "component: plate.SLDPRT | A\ncomponent: plate.SLDPRT | B\n");
            return assembly;
        }

        [Fact]
        public void PartFileThatCannotBeOpenedEndsInTheErrorReport()
        {
            string folder = TempFolder();
            StandInApp app = Open(TwoConfigurationAssembly(folder));
            // After the first row the part document is closed; its file then goes missing, so the
            // second row's reopen fails.
            var hook = new StepHook { OnReport = r => { if (r.CurrentStep == 2 && r.StatusText != null) File.Delete(Path.Combine(folder, "plate.SLDPRT")); } };

            ExportManager.ExportResult result = Export(app, TempFolder(), hook, CancellationToken.None);

            Assert.Equal((2, 1, 1), (result.TotalParts, result.SuccessCount, result.FailureCount));
            Assert.Contains("plate.SLDPRT", File.ReadAllText(result.ErrorReportPath));
        }

        [Fact]
        public void CancelStopsTheJobBetweenParts()
        {
            string folder = TempFolder();
            StandInApp app = Open(TwoConfigurationAssembly(folder));
            var cancel = new CancellationTokenSource();
            var hook = new StepHook { OnReport = r => { if (r.CurrentStep == 1) cancel.Cancel(); } };

            Assert.Throws<OperationCanceledException>(() => Export(app, TempFolder(), hook, cancel.Token));
        }
    }
}
