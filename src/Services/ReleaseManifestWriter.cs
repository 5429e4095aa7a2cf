using System;
using System.Collections.Generic;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    public static class ReleaseManifestWriter
    {
        public sealed class Input
        {
            public string PartNumber { get; set; }
            public string Revision { get; set; }
            public string ReleaseStatus { get; set; }
            public string Material { get; set; }
            public double ThicknessMm { get; set; }
            public string Finish { get; set; }
            public string Projection { get; set; }
            public string Units { get; set; }
            public string SourceModelPath { get; set; }
            public string DxfPath { get; set; }
            public string DrawingPdfPath { get; set; }
            public string SlddrwPath { get; set; }
            public string BendTableCsvPath { get; set; }
            public string BendTableStatus { get; set; }
            public string ProductionDxfMode { get; set; }
            public bool ProductionDxfModifiedByFlat2Dxf { get; set; }
            public List<string> ReferenceDxfFiles { get; set; }
            public string QaStatus { get; set; }
            public string GeneratedBy { get; set; }
            public SheetMetalStandardProfile Profile { get; set; }
        }

        public static string Write(Input input, string reportsFolder, string fileBaseName) { throw new NotImplementedException("SKELETON"); }
    }
}
