using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    /// <summary>
    /// Writes the release manifest of one part: what was released, from which source, with which
    /// files and under which standard profile.
    /// </summary>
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

        /// <summary>
        /// Writes &lt;reportsFolder&gt;\&lt;fileBaseName&gt;_MANIFEST.json as indented JSON, UTF-8 with a byte
        /// order mark like the profile file, and returns its path. An existing manifest is
        /// replaced.
        /// </summary>
        public static string Write(Input input, string reportsFolder, string fileBaseName)
        {
            Directory.CreateDirectory(reportsFolder);
            string path = Path.Combine(reportsFolder, fileBaseName + "_MANIFEST.json");
            using (FileStream stream = File.Create(path))
            {
                byte[] bom = Encoding.UTF8.GetPreamble();
                stream.Write(bom, 0, bom.Length);
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, true))
                {
                    new DataContractJsonSerializer(typeof(Input)).WriteObject(writer, input);
                }
            }
            return path;
        }
    }
}
