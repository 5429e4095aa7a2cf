/*
 * Defines a sheet-metal drawing standard (units, projection, tolerances, DXF layer names and
 * required checks) as a JSON data contract, and loads and saves it. Each property's initializer
 * supplies its default, so Default just constructs an instance. LoadOrDefault reads the JSON at a
 * given path or a per-user location, falls back to defaults on any failure, then tries to write
 * those defaults to that path. Save serializes into memory first and writes UTF-8 text.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Text;

namespace SheetMetalDxfExporter.Models
{
    /// <summary>
    /// Only DataMember properties are serialized, under the camelCase names given, so renaming a C#
    /// property keeps the JSON key but changing a Name breaks existing files.
    /// </summary>
    [DataContract(Name = "SheetMetalStandardProfile")]
    public sealed class SheetMetalStandardProfile
    {
        [DataMember(Name = "standardProfileId")]
        public string StandardProfileId { get; set; } = "FLAT2DXF-SM-ISO-001";

        [DataMember(Name = "units")]
        public string Units { get; set; } = "mm";

        [DataMember(Name = "projection")]
        public string Projection { get; set; } = "ThirdAngle";

        [DataMember(Name = "drawingSheet")]
        public string DrawingSheet { get; set; } = "A3";

        [DataMember(Name = "scalePolicy")]
        public string ScalePolicy { get; set; } = "DXF_1_1_DRAWING_AUTO";

        /// <summary>
        /// Linear tolerances are in millimetres; BendAngleToleranceDeg below is in degrees.
        /// </summary>
        [DataMember(Name = "cutFeatureToleranceMm")]
        public double CutFeatureToleranceMm { get; set; } = 0.20;

        [DataMember(Name = "formedDimensionToleranceMm")]
        public double FormedDimensionToleranceMm { get; set; } = 0.50;

        [DataMember(Name = "holeSlotPositionToleranceMm")]
        public double HoleSlotPositionToleranceMm { get; set; } = 0.20;

        [DataMember(Name = "bendAngleToleranceDeg")]
        public double BendAngleToleranceDeg { get; set; } = 1.0;

        [DataMember(Name = "maxBurrHeightMm")]
        public double MaxBurrHeightMm { get; set; } = 0.10;

        [DataMember(Name = "edgeBreak")]
        public string EdgeBreak { get; set; } = "R0.2-R0.5";

        [DataMember(Name = "bendRadiusMeaning")]
        public string BendRadiusMeaning { get; set; } = "internal";

        /// <summary>
        /// Layer names are free strings; nothing here checks that they are distinct or non-empty.
        /// </summary>
        [DataMember(Name = "cutOuterLayer")]
        public string CutOuterLayer { get; set; } = "CUT_OUTER";

        [DataMember(Name = "cutInnerLayer")]
        public string CutInnerLayer { get; set; } = "CUT_INNER";

        [DataMember(Name = "bendUpLayer")]
        public string BendUpLayer { get; set; } = "BEND_UP";

        [DataMember(Name = "bendDownLayer")]
        public string BendDownLayer { get; set; } = "BEND_DOWN";

        [DataMember(Name = "engraveLayer")]
        public string EngraveLayer { get; set; } = "ENGRAVE";

        [DataMember(Name = "notchLayer")]
        public string NotchLayer { get; set; } = "NOTCH";

        [DataMember(Name = "referenceLayer")]
        public string ReferenceLayer { get; set; } = "REFERENCE";

        /// <summary>
        /// All five Require flags default to true.
        /// </summary>
        [DataMember(Name = "requireMaterial")]
        public bool RequireMaterial { get; set; } = true;

        [DataMember(Name = "requireThickness")]
        public bool RequireThickness { get; set; } = true;

        [DataMember(Name = "requireRevision")]
        public bool RequireRevision { get; set; } = true;

        [DataMember(Name = "requireBendTable")]
        public bool RequireBendTable { get; set; } = true;

        [DataMember(Name = "requireDxfQaPass")]
        public bool RequireDxfQaPass { get; set; } = true;

        /// <summary>
        /// Returns a new instance on each call, so a caller can change it without affecting others.
        /// </summary>
        public static SheetMetalStandardProfile Default()
        {
            return new SheetMetalStandardProfile();
        }

        /// <summary>
        /// Resolves to a flat2dxf subfolder of the current user's local application data folder.
        /// </summary>
        public static string DefaultProfilePath()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "flat2dxf", "SheetMetalStandardProfile.json");
        }

        public static SheetMetalStandardProfile LoadOrDefault(string path = null)
        {
            // A null, empty or whitespace path all mean the per-user default location.
            string effectivePath = string.IsNullOrWhiteSpace(path) ? DefaultProfilePath() : path;
            // Any read or parse failure, such as a locked file or malformed JSON, is swallowed and
            // handled like a missing file.
            try
            {
                if (File.Exists(effectivePath))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SheetMetalStandardProfile));
                    using (FileStream stream = File.OpenRead(effectivePath))
                    {
                        // The data contract serializer does not run constructors or initializers,
                        // so keys absent from the JSON come back as null, 0 or false rather than
                        // the defaults above.
                        SheetMetalStandardProfile loaded = serializer.ReadObject(stream) as SheetMetalStandardProfile;
                        // A null result, for example from a file containing only the JSON null,
                        // also falls through to the defaults.
                        if (loaded != null) return loaded;
                    }
                }
            }
            catch { }

            // Reached when the file is absent, unreadable or invalid; in the invalid case the save
            // below overwrites the existing file with defaults.
            SheetMetalStandardProfile def = Default();
            // Save errors are ignored, so defaults are still returned when the folder cannot be
            // written.
            try { Save(def, effectivePath); } catch { }
            return def;
        }

        public static void Save(SheetMetalStandardProfile profile, string path)
        {
            // A null profile or blank path makes Save return without writing.
            if (profile == null || string.IsNullOrWhiteSpace(path)) return;
            string folder = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part, so no folder is created and the file
            // is written relative to the current directory.
            if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
            var serializer = new DataContractJsonSerializer(typeof(SheetMetalStandardProfile));
            // Serializing to memory first means the target file is opened only after the JSON is
            // complete, so a serialization error leaves any existing file unchanged.
            using (MemoryStream memory = new MemoryStream())
            {
                serializer.WriteObject(memory, profile);
                // The serializer emits UTF-8 bytes; they are decoded and written back with
                // UTF8Encoding(true), which puts a byte order mark at the start of the file.
                File.WriteAllText(path, Encoding.UTF8.GetString(memory.ToArray()), new UTF8Encoding(true));
            }
        }
    }
}
