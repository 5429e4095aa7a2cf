/*
 * Builds a bend table from a production DXF by scanning its ENTITIES section as plain text,
 * keeping each LINE entity whose layer name marks it as a bend, numbering the bends in file order
 * and writing them to a CSV. BuildFromDxf drives the work: ParseBendEntities walks the lines and
 * calls ReadEntityLayer and ClassifyBendDirection for each entity, then WriteCsv receives the
 * numbered list. Failures do not escape. They are logged and reported through the Result's Status
 * and Message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    internal static class BendTableService
    {
        /// <summary>
        /// Outcome of one build. The defaults describe the no-bends case, so a missing file or an
        /// exception returns NOT_AVAILABLE unless a later step has overwritten these values.
        /// </summary>
        public sealed class Result
        {
            /// <summary>
            /// Set only after the CSV has been written; it stays null otherwise.
            /// </summary>
            public string CsvPath { get; set; }
            public List<BendInfo> Bends { get; set; } = new List<BendInfo>();
            public string Status { get; set; } = "NOT_AVAILABLE";
            public string Message { get; set; } = "No bend lines found in production DXF.";
        }

        public static Result BuildFromDxf(string dxfPath, string targetDirectory, string baseFileName)
        {
            Result result = new Result();
            // A blank or missing path returns the default result without logging anything.
            if (string.IsNullOrWhiteSpace(dxfPath) || !File.Exists(dxfPath))
            {
                return result;
            }

            try
            {
                List<BendInfo> bends = ParseBendEntities(dxfPath);
                // Numbering follows parse order, so the third bend found becomes BendNo "B3" with
                // Sequence 3.
                int sequence = 1;
                foreach (BendInfo bend in bends)
                {
                    bend.BendNo = "B" + sequence.ToString(CultureInfo.InvariantCulture);
                    bend.Sequence = sequence;
                    sequence++;
                }

                // Assigned before writing, so if WriteCsv throws, Bends still holds the parsed
                // list while Status keeps its NOT_AVAILABLE default.
                result.Bends = bends;
                if (bends.Count == 0)
                {
                    result.Status = "NOT_AVAILABLE";
                    result.Message = "No bend lines found in production DXF.";
                    Logger.WriteLine("Bend table not available: " + result.Message);
                    return result;
                }

                if (string.IsNullOrWhiteSpace(targetDirectory))
                {
                    targetDirectory = Path.GetDirectoryName(dxfPath);
                }
                Directory.CreateDirectory(targetDirectory);

                // For example, baseFileName "PART-1" gives "PART-1_BEND-TABLE.csv". A blank one
                // falls back to the DXF name without its extension, and an existing file of that
                // name is overwritten.
                string fileName = string.IsNullOrWhiteSpace(baseFileName)
                    ? Path.GetFileNameWithoutExtension(dxfPath) + "_BEND-TABLE.csv"
                    : baseFileName + "_BEND-TABLE.csv";
                string csvPath = Path.Combine(targetDirectory, fileName);
                WriteCsv(csvPath, bends);

                result.CsvPath = csvPath;
                result.Status = "AVAILABLE";
                result.Message = bends.Count.ToString(CultureInfo.InvariantCulture) + " bend line(s) found.";
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Bend table build warning: " + ex.Message);
            }

            return result;
        }

        private static List<BendInfo> ParseBendEntities(string dxfPath)
        {
            List<BendInfo> bends = new List<BendInfo>();
            // DXF text alternates a group-code line and a value line, and the parser works on raw
            // lines read in the platform default encoding.
            string[] lines = File.ReadAllLines(dxfPath, Encoding.Default);
            bool inEntities = false;

            // Stopping one short of the end keeps lines[index + 1] in range, so the last line is
            // never inspected as a group code.
            for (int index = 0; index < lines.Length - 1; index++)
            {
                string code = lines[index].Trim();

                // Any trimmed line equal to ENTITIES turns collection on and any ENDSEC turns it
                // off, so only entities between them are considered.
                if (string.Equals(code, "ENTITIES", StringComparison.OrdinalIgnoreCase))
                {
                    inEntities = true;
                    continue;
                }
                if (string.Equals(code, "ENDSEC", StringComparison.OrdinalIgnoreCase))
                {
                    inEntities = false;
                    continue;
                }
                // An entity starts with group code 0 followed by its type name, and only LINE
                // entities go further.
                if (!inEntities || !string.Equals(code, "0", StringComparison.Ordinal) ||
                    !string.Equals(lines[index + 1].Trim(), "LINE", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string layer = ReadEntityLayer(lines, index);
                if (string.IsNullOrWhiteSpace(layer))
                {
                    continue;
                }

                string direction = ClassifyBendDirection(layer);
                if (!string.IsNullOrEmpty(direction))
                {
                    // Angle and radius are not read from the DXF. Zero makes WriteCsv leave those
                    // columns empty.
                    bends.Add(new BendInfo
                    {
                        Direction = direction,
                        BendLayer = layer,
                        AngleDeg = 0,
                        InternalRadiusMm = 0
                    });
                }
            }

            return bends;
        }

        /// <summary>
        /// The specific UP and DOWN spellings are tested before the generic ones because "BEND_UP"
        /// also contains "BEND". For example, "sheet_bend-down" upper-cases to "SHEET_BEND-DOWN"
        /// and yields DOWN, "BEND_2" yields UNKNOWN, and a non-bend layer yields an empty string.
        /// </summary>
        private static string ClassifyBendDirection(string layer)
        {
            string value = layer.ToUpperInvariant();
            if (value.IndexOf("BEND_UP", StringComparison.Ordinal) >= 0 ||
                value.IndexOf("BEND-UP", StringComparison.Ordinal) >= 0 ||
                value.IndexOf("BENDUP", StringComparison.Ordinal) >= 0)
            {
                return "UP";
            }
            if (value.IndexOf("BEND_DOWN", StringComparison.Ordinal) >= 0 ||
                value.IndexOf("BEND-DOWN", StringComparison.Ordinal) >= 0 ||
                value.IndexOf("BENDDOWN", StringComparison.Ordinal) >= 0)
            {
                return "DOWN";
            }
            if (value.IndexOf("BEND", StringComparison.Ordinal) >= 0 ||
                value.IndexOf("BUKUM", StringComparison.Ordinal) >= 0 ||
                value.IndexOf("FOLD", StringComparison.Ordinal) >= 0)
            {
                return "UNKNOWN";
            }
            return string.Empty;
        }

        private static string ReadEntityLayer(string[] lines, int entityStartIndex)
        {
            // Starts two lines after the entity's "0" to skip its type value and returns the value
            // after the first group code 8. Reaching another "0" first means the entity has no
            // layer, which gives an empty string.
            for (int index = entityStartIndex + 2; index < lines.Length - 1; index++)
            {
                string code = lines[index].Trim();
                if (string.Equals(code, "0", StringComparison.Ordinal))
                {
                    return string.Empty;
                }
                if (string.Equals(code, "8", StringComparison.Ordinal))
                {
                    return lines[index + 1].Trim();
                }
            }
            return string.Empty;
        }

        private static void WriteCsv(string path, List<BendInfo> bends)
        {
            StringBuilder csv = new StringBuilder();
            // Header order must match the per-row appends below. Non-positive numbers and null
            // optional values become empty cells, and decimals use invariant culture with at most
            // three places, so 1.23456 becomes "1.235".
            csv.AppendLine("BendNo,Direction,AngleDeg,InternalRadiusMm,Layer,Sequence,KFactor,BendAllowanceMm");
            foreach (BendInfo bend in bends)
            {
                csv.Append(bend.BendNo ?? string.Empty).Append(',');
                csv.Append(bend.Direction ?? string.Empty).Append(',');
                csv.Append(bend.AngleDeg > 0 ? bend.AngleDeg.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty).Append(',');
                csv.Append(bend.InternalRadiusMm > 0 ? bend.InternalRadiusMm.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty).Append(',');
                csv.Append(bend.BendLayer ?? string.Empty).Append(',');
                csv.Append(bend.Sequence.HasValue ? bend.Sequence.Value.ToString(CultureInfo.InvariantCulture) : string.Empty).Append(',');
                csv.Append(bend.KFactor.HasValue ? bend.KFactor.Value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty).Append(',');
                csv.AppendLine(bend.BendAllowanceMm.HasValue ? bend.BendAllowanceMm.Value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty);
            }
            // Written with a UTF-8 byte order mark, replacing any existing file.
            File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
        }
    }
}
