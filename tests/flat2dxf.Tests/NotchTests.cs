/*
 * Tests bend-relief notches: the notch settings dialog, a whole export using the saved settings,
 * and DxfBendNotchProcessor.ApplyNotchesFromBendReference on a 100 x 50 rectangle. The processor
 * reads bend lines from a reference DXF and writes NOTCH-layer entities into a clean DXF where a
 * bend line ends on the outline. NotchEntities turns those entities into sorted text so each shape
 * can be compared exactly. In the first test the dialog must save before AppSettings.Load reads
 * the settings back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SheetMetalDxfExporter;
using SolidWorks.Interop.swconst;
using SolidWorksStandIn;
using Xunit;
using Shape = SheetMetalDxfExporter.DxfBendNotchProcessor.NotchShape;

namespace Flat2Dxf.Tests
{
    public class NotchTests
    {
        /// <summary>
        /// A 100 x 50 rectangle on CUT with one corner at the origin.
        /// </summary>
        private static readonly (string, double, double, double, double)[] Outline =
        {
            ("CUT", 0, 0, 100, 0), ("CUT", 100, 0, 100, 50), ("CUT", 100, 50, 0, 50), ("CUT", 0, 50, 0, 0)
        };

        /// <summary>The entities on the NOTCH layer, as "LINE x1,y1 x2,y2" or "ARC cx,cy r a1-a2", sorted.</summary>
        private static string[] NotchEntities(string dxf)
        {
            // Reads the file in group-code/value line pairs from the start, which needs every
            // entry to be a pair.
            string[] lines = File.ReadAllLines(dxf).Select(l => l.Trim()).ToArray();
            var found = new List<string>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (lines[i] != "0" || (lines[i + 1] != "LINE" && lines[i + 1] != "ARC")) continue;
                var values = new Dictionary<string, string>();
                // Collects the entity's pairs up to the next code 0. Numbers are cut to at most
                // three decimals, so "30.0" and "30" compare equal.
                for (int j = i + 2; j + 1 < lines.Length && lines[j] != "0"; j += 2)
                    values[lines[j]] = double.TryParse(lines[j + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                        ? v.ToString("0.###", CultureInfo.InvariantCulture) : lines[j + 1];
                // Outline lines and anything else not on NOTCH are skipped.
                if (values["8"] != "NOTCH") continue;
                found.Add(lines[i + 1] == "LINE"
                    ? $"LINE {values["10"]},{values["20"]} {values["11"]},{values["21"]}"
                    : $"ARC {values["10"]},{values["20"]} {values["40"]} {values["50"]}-{values["51"]}");
            }
            // An ordinal sort makes the comparison independent of the order in the file.
            found.Sort(System.StringComparer.Ordinal);
            return found.ToArray();
        }

        [Fact]
        public void NotchedExportOfTheSampleAssemblyNotchesEveryBendLineEndAndFallsBackWithoutBends()
        {
            // The user picks 3 x 1.5 mm rectangles in the notch dialog; Apply saves them.
            using (var form = new NotchSettingsWinFormsDesignForm())
            {
                T Control<T>(string name) => (T)typeof(NotchSettingsWinFormsDesignForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // Shown fires inside ShowDialog's modal loop, so the controls are driven from
                // there.
                form.Shown += delegate
                {
                    Control<Button>("rectangleButton").PerformClick();
                    // Track bar values are tenths of a millimetre here: 30 gives 3 mm and 15 gives
                    // 1.5 mm.
                    Control<TrackBar>("widthTrackBar").Value = 30;
                    Control<TrackBar>("depthTrackBar").Value = 15;
                    Control<Button>("applyButton").PerformClick();
                };
                // Apply must save the settings and close the dialog with OK.
                Assert.Equal(DialogResult.OK, form.ShowDialog());
            }

            // The export reads them back as the task pane does.
            AppSettings settings = AppSettings.Load();
            var app = new StandInApp();
            int errors = 0, warnings = 0;
            // The same sample assembly as HostTests.SampleAssembly.
            string assembly = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(NotchTests).Assembly.Location), "..", "..", "..", "..", "..", "stubs", "samples", "frame.SLDASM"));
            app.OpenDoc6(assembly, (int)swDocumentTypes_e.swDocASSEMBLY, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
            var options = new ReportOptions { DxfOutputMode = settings.DxfOutputMode, GenerateImages = false, GenerateZip = false, GenerateDrw = false };
            string job = DxfRulesTests.TempFolder();

            var result = new ExportManager(app, settings.BendNotchWidthMm, settings.BendNotchDepthMm, settings.BendNotchShape, options).Export(job, null, CancellationToken.None);

            Assert.Equal(0, result.FailureCount);
            // Preview copies under _preview are left out; the remaining DXFs are keyed by file
            // name.
            var notchLines = Directory.GetFiles(job, "*.dxf", SearchOption.AllDirectories)
                .Where(f => !f.Contains("_preview"))
                .ToDictionary(f => Path.GetFileName(f), f => DxfQualityInspector.Inspect(f).Report.NotchEntityCount);
            // Three lines a notch: the bracket's one bend line ends on the outline twice, the channel's two four times.
            Assert.Equal(6, notchLines.Single(p => p.Key.Contains("side-bracket")).Value);
            Assert.Equal(12, notchLines.Single(p => p.Key.Contains("channel")).Value);
            // cover-plate has no bend lines, so it gets no notches and the log records the
            // fallback.
            Assert.Equal(0, notchLines.Single(p => p.Key.Contains("cover-plate")).Value);
            Assert.Contains("DXF notch fallback to SolidWorks default: part=cover-plate", File.ReadAllText(Logger.LogPath));
        }

        /// <summary>
        /// Notch width 4 and depth 1.5 at a bend line x = 30 from y 0 to 50. At the bottom edge a
        /// notch spans x 28..32 and reaches y 1.5; at the top it mirrors down to 48.5. Round gives
        /// half circles of radius 2 centred on the two ends.
        /// </summary>
        [Theory]
        [InlineData(Shape.Triangle, "LINE 28,0 30,1.5|LINE 30,1.5 32,0|LINE 32,50 30,48.5|LINE 30,48.5 28,50")]
        [InlineData(Shape.Line, "LINE 30,0 30,1.5|LINE 30,50 30,48.5")]
        [InlineData(Shape.Round, "ARC 30,0 2 0-180|ARC 30,50 2 180-360")]
        [InlineData(Shape.Rectangle, "LINE 28,0 28,1.5|LINE 28,1.5 32,1.5|LINE 32,1.5 32,0|LINE 32,50 32,48.5|LINE 32,48.5 28,48.5|LINE 28,48.5 28,50")]
        public void EachShapeCutsItsNotchIntoTheSheetAtBothEndsOfABendLine(Shape shape, string expected)
        {
            string folder = DxfRulesTests.TempFolder();
            string clean = DxfRulesTests.WriteDxf(folder, "clean.dxf", Outline);
            string reference = DxfRulesTests.WriteDxf(folder, "bend.dxf", Outline.Concat(new[] { ("BEND_UP", 30.0, 0.0, 30.0, 50.0) }).ToArray());
            string before = File.ReadAllText(clean);

            // Notches are written into clean; reference only supplies the bend lines.
            var result = DxfBendNotchProcessor.ApplyNotchesFromBendReference(clean, reference, 4.0, 1.5, shape);

            Assert.Equal(1, result.BendLinesFound);
            Assert.Equal(2, result.NotchesWritten);
            string[] want = expected.Split('|');
            Assert.Equal(want.OrderBy(s => s, System.StringComparer.Ordinal), NotchEntities(clean));
            Assert.Equal(want.Length, DxfQualityInspector.Inspect(clean).Report.NotchEntityCount);
            // The notches go in before the ENTITIES section's ENDSEC; every other byte stays.
            string after = File.ReadAllText(clean);
            const string tail = "0\nENDSEC\n0\nEOF\n";
            // Everything before the trailer must be unchanged, and the file must still end with
            // it.
            Assert.StartsWith(before.Substring(0, before.Length - tail.Length), after);
            Assert.EndsWith(tail, after);
        }

        [Fact]
        public void OnlyBendLineEndsOnTheEdgeGetANotchAndNoBendLinesGiveNone()
        {
            string folder = DxfRulesTests.TempFolder();
            string clean = DxfRulesTests.WriteDxf(folder, "clean.dxf", Outline);
            // This bend line runs from y 0 to 45, so only its end at (60,0) touches the outline
            // and gets a notch.
            string shortBend = DxfRulesTests.WriteDxf(folder, "short.dxf", Outline.Concat(new[] { ("BEND_DOWN", 60.0, 0.0, 60.0, 45.0) }).ToArray());

            var shortResult = DxfBendNotchProcessor.ApplyNotchesFromBendReference(clean, shortBend, 2.0, 1.0, Shape.Line);

            Assert.Equal(1, shortResult.BendLinesFound);
            Assert.Equal(1, shortResult.NotchesWritten);
            Assert.Equal(new[] { "LINE 60,0 60,1" }, NotchEntities(clean));

            string plain = DxfRulesTests.WriteDxf(folder, "plain.dxf", Outline);
            string before = File.ReadAllText(plain);
            // The same file serves as clean and reference and has no bend lines, so nothing is
            // found, nothing is written and the text stays the same.
            var none = DxfBendNotchProcessor.ApplyNotchesFromBendReference(plain, plain, 2.0, 1.0, Shape.Triangle);
            Assert.Equal(0, none.BendLinesFound);
            Assert.Equal(0, none.NotchesWritten);
            Assert.Equal(before, File.ReadAllText(plain));
        }
    }
}
