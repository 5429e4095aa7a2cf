using System;
using System.IO;
using System.Linq;
using SheetMetalDxfExporter.Models;
using SheetMetalDxfExporter.Services;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksStandIn;
using Xunit;

namespace Flat2Dxf.Tests
{
    public class DrawingTests
    {
        [Fact]
        public void Scratch()
        {
            string dir = Path.Combine(Path.GetTempPath(), "drw-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string part = Path.Combine(dir, "Bracket.SLDPRT");
            File.WriteAllLines(part, new[] { "material: S235JR", "property: Material = S235JR", "sheetmetal: 0.002 0.001",
                "point: 0.0 0.0", "point: 200 0.0", "point: 200 100", "point: 0.0 100", "bend: 30 0.0 30 100 UP", "bend: 170 0.0 170 100 DOWN", "hole: 100 50 10" });
            var app = new StandInApp();
            int e = 0, w = 0;
            ModelDoc2 model = app.OpenDoc6(part, (int)swDocumentTypes_e.swDocPART, 0, "", ref e, ref w);
            string dxf = Path.Combine(dir, "Bracket.dxf");
            ((PartDoc)model).ExportToDWG2(dxf, part, (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal, true, null, false, false, 5, null);
            var result = new TechnicalDrawingService().CreateTechnicalDrawing(app, model, dir, new DrawingExportOptions { Material = "S235JR", ThicknessMm = 2, DxfPath = dxf });
            Console.WriteLine("success=" + result.Success + " msg=" + result.Message);
            foreach (var x in result.Warnings) Console.WriteLine("W: " + x);
            foreach (var x in result.Errors) Console.WriteLine("E: " + x);
            Console.WriteLine(result.SlddrwPath + " " + result.PdfPath);
            File.Copy(result.SlddrwPath, "/tmp/scratch/out.slddrw", true);
            File.Copy(result.PdfPath, "/tmp/scratch/out.pdf", true);
        }
    }
}
