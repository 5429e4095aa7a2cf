/*
 * Checks DxfQualityInspector and BendTableService on small DXF files. It also holds WriteDxf and
 * TempFolder, which the other test classes use to write input files and make output folders.
 */
using System.Globalization;
using System.IO;
using System.Text;
using SheetMetalDxfExporter;
using SheetMetalDxfExporter.Services;
using Xunit;

namespace Flat2Dxf.Tests
{
    public class DxfRulesTests
    {
        /// <summary>
        /// Writes a minimal ASCII DXF: a header with $INSUNITS 4 (millimetres), then one LINE per
        /// tuple as group-code/value line pairs. Other tests edit the result by replacing
        /// "9\n$INSUNITS" or "0\nENDSEC\n0\nEOF", so they rely on this exact layout.
        /// </summary>
        internal static string WriteDxf(string folder, string name, params (string layer, double x1, double y1, double x2, double y2)[] lines)
        {
            var sb = new StringBuilder();
            sb.Append("0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n");
            foreach (var l in lines)
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                    "0\nLINE\n8\n{0}\n10\n{1:0.0###}\n20\n{2:0.0###}\n30\n0.0\n11\n{3:0.0###}\n21\n{4:0.0###}\n31\n0.0\n", l.layer, l.x1, l.y1, l.x2, l.y2));
            sb.Append("0\nENDSEC\n0\nEOF\n");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        internal static string TempFolder()
        {
            // GetRandomFileName gives each call its own folder, so separate tests do not write
            // into each other's output.
            string f = Path.Combine(Path.GetTempPath(), "f2d-" + Path.GetRandomFileName());
            Directory.CreateDirectory(f);
            return f;
        }

        [Fact]
        public void QualityInspectorCountsBendLinesAndPassesClosedOutline()
        {
            // A closed 100 x 50 rectangle on CUT, plus one up and one down bend line.
            string dxf = WriteDxf(TempFolder(), "p.dxf",
                ("CUT", 0, 0, 100, 0), ("CUT", 100, 0, 100, 50), ("CUT", 100, 50, 0, 50), ("CUT", 0, 50, 0, 0),
                ("BEND_UP", 30, 0, 30, 50), ("BEND_DOWN", 60, 0, 60, 50));

            var result = DxfQualityInspector.Inspect(dxf);

            Assert.True(result.Ok, result.Notes);
            Assert.Equal(1, result.Report.BendUpLineCount);
            Assert.Equal(1, result.Report.BendDownLineCount);
            // A missing file is reported as not Ok rather than thrown.
            Assert.False(DxfQualityInspector.Inspect(Path.Combine(TempFolder(), "missing.dxf")).Ok);

            // On the default layer "0", with a zero-length line, a repeated line and an open arc
            // whose radius is written as "10".
            string layerZero = WriteDxf(TempFolder(), "z.dxf",
                ("0", 0, 0, 100, 0), ("0", 100, 0, 100, 50), ("0", 100, 50, 0, 50), ("0", 0, 50, 0, 0), ("0", 0, 0, 100, 0), ("0", 5, 5, 5, 5));
            // Adds an ARC around (50,20) with radius 10 from 0 to 180 degrees. Its free ends at
            // (60,20) and (40,20) are the two open endpoints, while the zero-length line at (5,5)
            // adds none.
            File.WriteAllText(layerZero, File.ReadAllText(layerZero).Replace("0\nENDSEC\n0\nEOF", "0\nARC\n8\n0\n10\n50.0\n20\n20.0\n40\n10\n50\n0.0\n51\n180.0\n0\nENDSEC\n0\nEOF"));
            var report = DxfQualityInspector.Inspect(layerZero).Report;
            Assert.Equal((1, 1, 2), (report.ZeroLengthEntityCount, report.DuplicateEntityCount, report.OpenContourEndpointCount));
            Assert.Empty(report.UnsupportedEntityTypes);
        }

        [Fact]
        public void BendTableListsBendsInFileOrderAndWritesNoCsvWithoutBends()
        {
            string folder = TempFolder();
            string dxf = WriteDxf(folder, "p.dxf", ("CUT", 0, 0, 100, 0), ("BEND_DOWN", 60, 0, 60, 50), ("BEND_UP", 30, 0, 30, 50));

            // The down line at x = 60 comes first in the file, so it must be B1.
            var table = BendTableService.BuildFromDxf(dxf, folder, "P");

            Assert.Equal("AVAILABLE", table.Status);
            Assert.Equal(new[] { "B1", "B2" }, new[] { table.Bends[0].BendNo, table.Bends[1].BendNo });
            Assert.True(File.Exists(Path.Combine(folder, "P_BEND-TABLE.csv")));

            string plain = WriteDxf(folder, "plain.dxf", ("CUT", 0, 0, 100, 0));
            // A DXF without bend lines gives NOT_AVAILABLE and a null CsvPath.
            var none = BendTableService.BuildFromDxf(plain, folder, "Q");
            Assert.Equal("NOT_AVAILABLE", none.Status);
            Assert.Null(none.CsvPath);
        }
    }
}
