// Stand-in for SolidWorks (not part of the add-in): a part read from a sample .SLDPRT text file,
// with its sheet-metal flat pattern and the DXF export of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksStandIn
{
    public partial class StandInPart : StandInModel, PartDoc
    {
        /// <summary>The bend-line bit of ExportToDWG2's sheet-metal options.</summary>
        public const int BendLinesOption = 4;

        public StandInPart(StandInApp app, string path, SampleFile file)
            : base(app, path, (int)swDocumentTypes_e.swDocPART, file)
        {
            // "sheetmetal: <thickness m> <bend radius m>"
            string sheetMetal = Sample.First("sheetmetal");
            if (sheetMetal != null)
            {
                double[] values = SampleFile.Numbers(sheetMetal);
                SheetMetal = new StandInSheetMetalData(values[0], values.Length > 1 ? values[1] : values[0]);
            }
            Outline = Sample.All("point").Select(SampleFile.Numbers).ToList();
            Holes = Sample.All("hole").Select(SampleFile.Numbers).ToList();
            foreach (string bend in Sample.All("bend"))
            {
                string[] parts = bend.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Bends.Add(new Bend
                {
                    Line = SampleFile.Numbers(string.Join(" ", parts.Take(4))),
                    Up = string.Equals(parts.Last(), "UP", StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        public class Bend
        {
            public double[] Line;
            public bool Up;
        }

        /// <summary>Null for a part that is not sheet metal.</summary>
        public StandInSheetMetalData SheetMetal { get; }

        /// <summary>Flat outline, mm, closed polygon ({x, y} per point).</summary>
        public List<double[]> Outline { get; }

        /// <summary>Round holes, mm ({x, y, diameter}).</summary>
        public List<double[]> Holes { get; }

        public List<Bend> Bends { get; } = new List<Bend>();

        protected override List<StandInFeature> BuildFeatures()
        {
            List<StandInFeature> features = base.BuildFeatures();
            if (SheetMetal == null)
            {
                features.Add(new StandInFeature("Boss-Extrude1", "Extrusion", null));
                return features;
            }
            features.Add(new StandInFeature("Sheet-Metal", "SheetMetal", SheetMetal));
            features.Add(new StandInFeature("Base-Flange1", "SMBaseFlange", null));
            features.Add(new StandInFeature("Flat-Pattern", "FlatPattern", null)
                .WithSubFeatures(Bends.Select((b, i) => new StandInFeature("Bend" + (i + 1), "UiBend", null)).ToArray()));
            return features;
        }

        public override IEnumerable<StandInPart> PictureParts() => new[] { this };

        public bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile,
            object Alignment, bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object Views)
        {
            // Of SheetMetalOptions only the bend-line bit counts here, and the outline and holes
            // are written even when the geometry bit is clear. ModelName, Alignment, the flips and
            // Views are ignored. The file comes from the sample's point, hole and bend lines,
            // whereas SolidWorks exports the part's own flat pattern with those options applied.
            if (SheetMetal == null || Outline.Count < 3 || Action != (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal)
                return false;
            StringBuilder dxf = new StringBuilder();
            Append(dxf, "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "4", "9", "$MEASUREMENT", "70", "1", "0", "ENDSEC");
            Append(dxf, "0", "SECTION", "2", "ENTITIES");
            for (int i = 0; i < Outline.Count; i++)
                AppendLine(dxf, "CUT_OUTER", Outline[i], Outline[(i + 1) % Outline.Count]);
            foreach (double[] hole in Holes)
                Append(dxf, "0", "CIRCLE", "8", "CUT_INNER", "10", Number(hole[0]), "20", Number(hole[1]), "30", "0.0", "40", Number(hole[2] / 2));
            if ((SheetMetalOptions & BendLinesOption) != 0)
            {
                foreach (Bend bend in Bends)
                    AppendLine(dxf, bend.Up ? "BEND_UP" : "BEND_DOWN", bend.Line, bend.Line.Skip(2).ToArray());
            }
            Append(dxf, "0", "ENDSEC", "0", "EOF");
            File.WriteAllText(FilePath, dxf.ToString(), Encoding.ASCII);
            return true;
        }

        private static void AppendLine(StringBuilder dxf, string layer, double[] from, double[] to)
        {
            Append(dxf, "0", "LINE", "8", layer, "10", Number(from[0]), "20", Number(from[1]), "30", "0.0",
                "11", Number(to[0]), "21", Number(to[1]), "31", "0.0");
        }

        private static void Append(StringBuilder dxf, params string[] lines)
        {
            foreach (string line in lines) dxf.Append(line).Append("\r\n");
        }

        /// <summary>Never "0": the project's DXF readers take a lone "0" for an entity start.</summary>
        private static string Number(double value) => value.ToString("0.0###", CultureInfo.InvariantCulture);
    }
}
