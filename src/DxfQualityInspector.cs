/*
 * Checks an exported DXF file for sheet-metal cutting readiness by reading it as plain text and
 * walking its group-code/value line pairs. Inspect guards the path and file size, reads every
 * line, then runs AnalyzeHeader for unit and scale variables and AnalyzeEntities for the ENTITIES
 * section. Both write into one shared DxfQaReport and append to shared warning and error lists.
 * Errors decide pass or fail; warnings only annotate the summary. Entity analysis counts geometry,
 * sorts layers into bend and notch groups by keyword, and for LINE and ARC checks for zero-length
 * lines, duplicate lines and endpoints that no other entity shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SheetMetalDxfExporter
{
    internal static class DxfQualityInspector
    {
        /// <summary>
        /// Entity type names that are not reported as unsupported, matched case-insensitively.
        /// Membership only affects that warning: ELLIPSE, SPLINE and POINT are accepted here but
        /// never add to the geometry counts that decide pass or fail.
        /// </summary>
        private static readonly HashSet<string> SupportedEntities = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LINE",
            "ARC",
            "CIRCLE",
            "LWPOLYLINE",
            "POLYLINE",
            "ELLIPSE",
            "SPLINE",
            "POINT"
        };
        /// <summary>
        /// Layer-name fragments for upward bends. ClassifyEntity tests this list before the plain
        /// bend list, because every entry here also contains "BEND" or "BUKUM" and would otherwise
        /// be counted as a plain bend.
        /// </summary>
        private static readonly string[] BendUpKeywords = new[]
        {
            "BEND_UP", "BEND-UP", "BENDUP", "BUKUM_YUKARI", "UP_BEND"
        };
        private static readonly string[] BendDownKeywords = new[]
        {
            "BEND_DOWN", "BEND-DOWN", "BENDDOWN", "BUKUM_ASAGI", "DOWN_BEND"
        };
        /// <summary>
        /// Plain bend fragments, tested only after the up and down lists have failed to match.
        /// </summary>
        private static readonly string[] BendKeywords = new[]
        {
            "BEND", "BUKUM", "FOLD"
        };
        /// <summary>
        /// Notch fragments, tested last, so a layer that also contains a bend fragment is counted
        /// as a bend, never as a notch.
        /// </summary>
        private static readonly string[] NotchKeywords = new[]
        {
            "NOTCH", "KERTIK"
        };

        /// <summary>
        /// Outcome handed back to callers: Ok mirrors Report.Passed except on the early-exit paths
        /// in Inspect, where it is false and the report is only partly filled.
        /// </summary>
        public sealed class Result
        {
            public bool Ok { get; set; }
            /// <summary>
            /// Derived from Ok, so it always agrees with it and cannot be set on its own.
            /// </summary>
            public string Status { get { return Ok ? "OK" : "UYARI"; } }
            public string Notes { get; set; }
            public DxfQaReport Report { get; set; }
        }

        /// <summary>
        /// Collected findings of one inspection. The array properties start empty, so a report
        /// built here never exposes a null array even when Inspect returns early.
        /// </summary>
        public sealed class DxfQaReport
        {
            public bool FileExists { get; set; }
            public bool UnitsAreMillimetres { get; set; }
            public bool ScaleIsOneToOne { get; set; }
            public int LineCount { get; set; }
            public int ArcCount { get; set; }
            public int CircleCount { get; set; }
            public int PolylineCount { get; set; }
            public int ZeroLengthEntityCount { get; set; }
            public int DuplicateEntityCount { get; set; }
            public int OpenContourEndpointCount { get; set; }
            public int BendUpLineCount { get; set; }
            public int BendDownLineCount { get; set; }
            public int BendLineCount { get; set; }
            public int NotchEntityCount { get; set; }
            public bool Passed { get; set; }
            public string[] UnsupportedEntityTypes { get; set; } = Array.Empty<string>();
            public string[] LayerNames { get; set; } = Array.Empty<string>();
            public string[] Warnings { get; set; } = Array.Empty<string>();
            public string[] Errors { get; set; } = Array.Empty<string>();

            /// <summary>
            /// Builds the one-line summary stored in Result.Notes. On a pass it lists counts, with
            /// bends written as up+down/plain; for example 2 up, 1 down and 3 plain bends print as
            /// "bend=2+1/3". On a fail it appends all errors after a colon and all warnings after a
            /// bar.
            /// </summary>
            public string ToShortText()
            {
                if (Passed)
                {
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        "DXF QA PASS (lines={0} arcs={1} circles={2} bend={3}+{4}/{5} notch={6})",
                        LineCount, ArcCount, CircleCount,
                        BendUpLineCount, BendDownLineCount, BendLineCount,
                        NotchEntityCount);
                }

                string headline = "DXF QA FAIL";
                if (Errors != null && Errors.Length > 0)
                {
                    headline += ": " + string.Join("; ", Errors);
                }
                if (Warnings != null && Warnings.Length > 0)
                {
                    headline += " | " + string.Join("; ", Warnings);
                }

                return headline;
            }
        }

        /// <summary>
        /// Entry point. A missing, blank, empty or unreadable file ends the run with a single error
        /// and no analysis. Otherwise the header is analysed before the entities, and the warning
        /// and error lists are copied into the report only after both steps have finished adding to
        /// them.
        /// </summary>
        public static Result Inspect(string dxfPath)
        {
            var report = new DxfQaReport();
            var warnings = new List<string>();
            var errors = new List<string>();

            // A null or whitespace path is reported the same way as a path that does not exist.
            if (string.IsNullOrWhiteSpace(dxfPath) || !File.Exists(dxfPath))
            {
                errors.Add("DXF file not found.");
                report.Warnings = warnings.ToArray();
                report.Errors = errors.ToArray();
                return new Result { Ok = false, Notes = "DXF file not found.", Report = report };
            }

            report.FileExists = true;

            var fileInfo = new FileInfo(dxfPath);
            if (fileInfo.Length <= 0L)
            {
                errors.Add("DXF file is empty.");
                report.Warnings = warnings.ToArray();
                report.Errors = errors.ToArray();
                return new Result { Ok = false, Notes = "DXF file is empty.", Report = report };
            }

            string[] lines;
            try
            {
                // Decodes with Encoding.Default. Any I/O or decoding exception is caught below and
                // becomes an error, not a thrown exception.
                lines = File.ReadAllLines(dxfPath, System.Text.Encoding.Default);
            }
            catch (Exception exception)
            {
                errors.Add("DXF read failed: " + exception.Message);
                report.Errors = errors.ToArray();
                return new Result { Ok = false, Notes = "DXF read failed: " + exception.Message, Report = report };
            }

            AnalyzeHeader(lines, report, warnings, errors);
            AnalyzeEntities(lines, report, warnings, errors);

            report.Warnings = warnings.ToArray();
            report.Errors = errors.ToArray();
            // Passing needs no errors and at least one LINE, ARC, CIRCLE or polyline. Warnings
            // such as unconfirmed units or open endpoints never cause a failure.
            report.Passed = errors.Count == 0 && (report.LineCount + report.ArcCount + report.CircleCount + report.PolylineCount > 0);

            return new Result
            {
                Ok = report.Passed,
                Notes = report.ToShortText(),
                Report = report
            };
        }

        /// <summary>
        /// Checks header units and scale and only ever adds warnings, never errors. A header
        /// variable that is missing or unreadable also ends in a warning for units, but counts as
        /// 1:1 for scale.
        /// </summary>
        private static void AnalyzeHeader(
            string[] lines,
            DxfQaReport report,
            List<string> warnings,
            List<string> errors)
        {
            int insunits = ReadHeaderVariableInt(lines, "$INSUNITS");
            int measurement = ReadHeaderVariableInt(lines, "$MEASUREMENT");

            // Under the DXF standard, $INSUNITS 4 means millimetres and $MEASUREMENT 1 means
            // metric; either one is enough. When both are absent, ReadHeaderVariableInt returns -1
            // for each and the warning prints "-1".
            report.UnitsAreMillimetres = insunits == 4 || measurement == 1;
            if (!report.UnitsAreMillimetres)
            {
                warnings.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "DXF units could not be confirmed as millimetres ($INSUNITS={0}, $MEASUREMENT={1}).",
                    insunits,
                    measurement));
            }

            double ltScale = ReadHeaderVariableDouble(lines, "$LTSCALE");
            double dimScale = ReadHeaderVariableDouble(lines, "$DIMSCALE");
            // A scale that is missing or unparsable reads as 0.0 and is accepted. Otherwise it
            // must lie within 0.01 of 1: 1.005 passes, while 1.02 or 10 triggers the warning.
            report.ScaleIsOneToOne = (ltScale <= 0.0 || Math.Abs(ltScale - 1.0) < 0.01) &&
                                     (dimScale <= 0.0 || Math.Abs(dimScale - 1.0) < 0.01);

            if (!report.ScaleIsOneToOne)
            {
                warnings.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "DXF $LTSCALE/$DIMSCALE indicates non 1:1 scale (LTSCALE={0}, DIMSCALE={1}).",
                    ltScale.ToString("0.###", CultureInfo.InvariantCulture),
                    dimScale.ToString("0.###", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Reads a header variable laid out as "9", the name, a group code, then the value, so the
        /// value sits three lines after the "9". For example, "9 / $INSUNITS / 70 / 4" yields 4.
        /// Returns -1 when the name is not found, the file ends too early or the value is not an
        /// integer.
        /// </summary>
        private static int ReadHeaderVariableInt(string[] lines, string variable)
        {
            int index = FindHeaderVariable(lines, variable);
            if (index < 0 || index + 3 >= lines.Length)
            {
                return -1;
            }

            int value;
            if (int.TryParse(lines[index + 3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return -1;
        }

        /// <summary>
        /// Same layout as ReadHeaderVariableInt, but it parses a floating-point value with
        /// invariant culture and returns 0.0 on any failure, which AnalyzeHeader treats as "not
        /// set".
        /// </summary>
        private static double ReadHeaderVariableDouble(string[] lines, string variable)
        {
            int index = FindHeaderVariable(lines, variable);
            if (index < 0 || index + 3 >= lines.Length)
            {
                return 0.0;
            }

            double value;
            if (double.TryParse(lines[index + 3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return 0.0;
        }

        /// <summary>
        /// Returns the index of the first "9" line whose next line matches the variable name
        /// case-insensitively, or -1. The whole file is searched, not only the HEADER section, and
        /// the loop stops one line early so that i + 1 stays in range.
        /// </summary>
        private static int FindHeaderVariable(string[] lines, string variable)
        {
            for (int i = 0; i < lines.Length - 1; i++)
            {
                if (!string.Equals(lines[i].Trim(), "9", StringComparison.Ordinal))
                {
                    continue;
                }

                if (string.Equals(lines[i + 1].Trim(), variable, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Single pass over all lines, tracking whether the scan is inside an ENTITIES section.
        /// Each entity start adds to the counts, layers and LINE/ARC geometry tables. Summary
        /// warnings and errors are built only after the pass, from those tables.
        /// </summary>
        private static void AnalyzeEntities(
            string[] lines,
            DxfQaReport report,
            List<string> warnings,
            List<string> errors)
        {
            var layerSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unsupportedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Endpoint key (coordinates rounded to three decimals) mapped to how many LINE or ARC
            // ends land there. Only these two types feed it, so a contour closed by a polyline,
            // circle or spline still shows open ends.
            var endpointCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Holds the signature of every LINE seen. A failed Add means an equal signature
            // already exists, and the entity is counted as a duplicate.
            var duplicateGuard = new HashSet<string>(StringComparer.Ordinal);
            int duplicateCount = 0;
            int zeroLengthCount = 0;

            bool inEntities = false;

            for (int i = 0; i < lines.Length; i++)
            {
                string token = lines[i].Trim();
                // Section names are detected by the text alone, so any line reading ENTITIES or
                // ENDSEC toggles the state.
                if (string.Equals(token, "ENTITIES", StringComparison.OrdinalIgnoreCase))
                {
                    inEntities = true;
                    continue;
                }

                if (string.Equals(token, "ENDSEC", StringComparison.OrdinalIgnoreCase))
                {
                    inEntities = false;
                    continue;
                }

                // Only a "0" group code inside the section starts an entity; the entity type name
                // is on the next line. Group codes stand on the even lines of the code/value pairs,
                // so a value line reading "0", such as the default layer name, starts nothing.
                if (!inEntities || i % 2 != 0 || !string.Equals(token, "0", StringComparison.Ordinal))
                {
                    continue;
                }

                // A "0" on the last line has no type name after it, and nothing further can
                // follow.
                if (i + 1 >= lines.Length)
                {
                    break;
                }

                string entityType = lines[i + 1].Trim();
                if (string.IsNullOrWhiteSpace(entityType))
                {
                    continue;
                }
                // A "0"/ENDSEC pair closes the section at this point, so the ENDSEC line is not
                // taken as an entity type.
                if (string.Equals(entityType, "ENDSEC", StringComparison.OrdinalIgnoreCase))
                {
                    inEntities = false;
                    continue;
                }

                // Unsupported types are still recorded for layers and classification, and the set
                // keeps each type name once regardless of case.
                if (!SupportedEntities.Contains(entityType))
                {
                    unsupportedSet.Add(entityType);
                }

                string layer = ReadEntityLayer(lines, i);
                if (!string.IsNullOrWhiteSpace(layer))
                {
                    layerSet.Add(layer);
                }

                // Counting happens before the coordinates are read, so a LINE whose coordinates
                // fail to parse still adds to LineCount but is skipped for length, duplicate and
                // endpoint checks.
                ClassifyEntity(entityType, layer, report);

                if (string.Equals(entityType, "LINE", StringComparison.OrdinalIgnoreCase))
                {
                    double x1;
                    double y1;
                    double x2;
                    double y2;
                    if (TryReadLineCoords(lines, i, out x1, out y1, out x2, out y2))
                    {
                        double dx = x2 - x1;
                        double dy = y2 - y1;
                        // Lines shorter than 1e-6 count as zero-length. Both of their ends round
                        // to one endpoint key, which then holds 2, so such a line never shows up
                        // as open on its own.
                        if (Math.Sqrt((dx * dx) + (dy * dy)) < 1e-6)
                        {
                            zeroLengthCount++;
                        }

                        // Includes the layer in the signature, so identical lines on different
                        // layers are not duplicates. The comparer is ordinal, so layers "Cut" and
                        // "CUT" also count as different here, while layerSet treats them as one.
                        string signature = LineSignature(x1, y1, x2, y2, layer);
                        if (!duplicateGuard.Add(signature))
                        {
                            duplicateCount++;
                        }

                        AddEndpoint(endpointCounts, x1, y1);
                        AddEndpoint(endpointCounts, x2, y2);
                    }
                }
                else if (string.Equals(entityType, "ARC", StringComparison.OrdinalIgnoreCase))
                {
                    double x1;
                    double y1;
                    double x2;
                    double y2;
                    // Arcs go only into the endpoint map; they are never checked for zero length
                    // or for duplicates.
                    if (TryReadArcEndpoints(lines, i, out x1, out y1, out x2, out y2))
                    {
                        AddEndpoint(endpointCounts, x1, y1);
                        AddEndpoint(endpointCounts, x2, y2);
                    }
                }
            }

            report.ZeroLengthEntityCount = zeroLengthCount;
            report.DuplicateEntityCount = duplicateCount;
            // Unsupported types are stored in set order, while layer names are sorted
            // case-insensitively.
            report.UnsupportedEntityTypes = unsupportedSet.ToArray();
            report.LayerNames = layerSet.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();

            int openEndpoints = 0;
            foreach (var item in endpointCounts)
            {
                // Only keys hit exactly once count as open. A point where three ends meet holds 3
                // and is not flagged.
                if (item.Value == 1)
                {
                    openEndpoints++;
                }
            }
            report.OpenContourEndpointCount = openEndpoints;

            // This error is what makes Passed false for a file that has no counted geometry.
            if (report.LineCount + report.ArcCount + report.CircleCount + report.PolylineCount == 0)
            {
                errors.Add("No cutting geometry found in DXF.");
            }

            if (zeroLengthCount > 0)
            {
                errors.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} zero-length entity/entities detected.",
                    zeroLengthCount.ToString(CultureInfo.InvariantCulture)));
            }

            if (duplicateCount > 0)
            {
                warnings.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} duplicate line entity/entities detected.",
                    duplicateCount.ToString(CultureInfo.InvariantCulture)));
            }

            if (unsupportedSet.Count > 0)
            {
                warnings.Add("Unsupported entity types present: " + string.Join(",", unsupportedSet));
            }

            if (openEndpoints > 0)
            {
                warnings.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} endpoint(s) not shared with another LINE/ARC — possible open contour.",
                    openEndpoints.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Adds to at most one geometry count and at most one layer category per entity. Layer
        /// categories apply to any entity type, so a CIRCLE on a BEND_UP layer still adds to
        /// BendUpLineCount.
        /// </summary>
        private static void ClassifyEntity(string entityType, string layer, DxfQaReport report)
        {
            string upperType = entityType.ToUpperInvariant();
            switch (upperType)
            {
                case "LINE":
                    report.LineCount++;
                    break;
                case "ARC":
                    report.ArcCount++;
                    break;
                case "CIRCLE":
                    report.CircleCount++;
                    break;
                case "LWPOLYLINE":
                case "POLYLINE":
                    report.PolylineCount++;
                    break;
            }

            if (string.IsNullOrWhiteSpace(layer))
            {
                return;
            }

            string upperLayer = layer.ToUpperInvariant();
            // The order up, down, plain, notch decides ties. For example, a layer "BEND_UP_NOTCH"
            // counts only as an upward bend.
            if (ContainsAny(upperLayer, BendUpKeywords))
            {
                report.BendUpLineCount++;
                return;
            }
            if (ContainsAny(upperLayer, BendDownKeywords))
            {
                report.BendDownLineCount++;
                return;
            }
            if (ContainsAny(upperLayer, BendKeywords))
            {
                report.BendLineCount++;
                return;
            }
            if (ContainsAny(upperLayer, NotchKeywords))
            {
                report.NotchEntityCount++;
            }
        }

        /// <summary>
        /// Plain substring test, so any layer whose name merely contains a fragment matches;
        /// "BENDING_AREA", for instance, counts as a plain bend.
        /// </summary>
        private static bool ContainsAny(string text, string[] needles)
        {
            for (int i = 0; i < needles.Length; i++)
            {
                if (text.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans the code/value pairs after the type name, two lines at a time, and returns the
        /// value of group code 8. Reaching the next "0" code, or the end of the file, gives an
        /// empty string, which callers treat as "no layer".
        /// </summary>
        private static string ReadEntityLayer(string[] lines, int entityStartIndex)
        {
            for (int i = entityStartIndex + 2; i < lines.Length - 1; i += 2)
            {
                string code = lines[i].Trim();
                if (string.Equals(code, "0", StringComparison.Ordinal))
                {
                    return string.Empty;
                }

                if (string.Equals(code, "8", StringComparison.Ordinal))
                {
                    return lines[i + 1].Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Collects start point 10/20 and end point 11/21 from the entity's pairs until the next
        /// "0" code; Z values are ignored. If a code appears twice, the later value wins. Succeeds
        /// only when all four parse.
        /// </summary>
        private static bool TryReadLineCoords(string[] lines, int entityStartIndex, out double x1, out double y1, out double x2, out double y2)
        {
            x1 = 0.0;
            y1 = 0.0;
            x2 = 0.0;
            y2 = 0.0;

            bool hasX1 = false;
            bool hasY1 = false;
            bool hasX2 = false;
            bool hasY2 = false;

            for (int i = entityStartIndex + 2; i < lines.Length - 1; i += 2)
            {
                string code = lines[i].Trim();
                if (string.Equals(code, "0", StringComparison.Ordinal))
                {
                    break;
                }

                string value = lines[i + 1].Trim();
                switch (code)
                {
                    case "10":
                        hasX1 = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out x1);
                        break;
                    case "20":
                        hasY1 = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out y1);
                        break;
                    case "11":
                        hasX2 = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out x2);
                        break;
                    case "21":
                        hasY2 = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out y2);
                        break;
                }
            }

            return hasX1 && hasY1 && hasX2 && hasY2;
        }

        /// <summary>
        /// Computes arc end coordinates from centre 10/20, radius 40 and start and end angles 50/51
        /// in degrees. Example: centre (0,0), radius 10, angles 0 and 90 give (10,0) and, after
        /// rounding, (0,10). Fails if any of the five values is missing.
        /// </summary>
        private static bool TryReadArcEndpoints(string[] lines, int entityStartIndex, out double x1, out double y1, out double x2, out double y2)
        {
            x1 = 0.0;
            y1 = 0.0;
            x2 = 0.0;
            y2 = 0.0;

            double cx = 0.0;
            double cy = 0.0;
            double r = 0.0;
            double startDeg = 0.0;
            double endDeg = 0.0;
            bool hasCx = false;
            bool hasCy = false;
            bool hasR = false;
            bool hasStart = false;
            bool hasEnd = false;

            for (int i = entityStartIndex + 2; i < lines.Length - 1; i += 2)
            {
                string code = lines[i].Trim();
                if (string.Equals(code, "0", StringComparison.Ordinal))
                {
                    break;
                }

                string value = lines[i + 1].Trim();
                switch (code)
                {
                    case "10":
                        hasCx = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out cx);
                        break;
                    case "20":
                        hasCy = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out cy);
                        break;
                    case "40":
                        hasR = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out r);
                        break;
                    case "50":
                        hasStart = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out startDeg);
                        break;
                    case "51":
                        hasEnd = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out endDeg);
                        break;
                }
            }

            if (!(hasCx && hasCy && hasR && hasStart && hasEnd))
            {
                return false;
            }

            // The DXF angles are in degrees, but Math.Cos and Math.Sin take radians.
            double startRad = startDeg * Math.PI / 180.0;
            double endRad = endDeg * Math.PI / 180.0;
            x1 = cx + r * Math.Cos(startRad);
            y1 = cy + r * Math.Sin(startRad);
            x2 = cx + r * Math.Cos(endRad);
            y2 = cy + r * Math.Sin(endRad);
            return true;
        }

        /// <summary>
        /// Rounds to three decimals so that ends meeting at nearly the same point share one key.
        /// Nearby values can still split across a rounding boundary, for example 1.0004 becomes
        /// "1.000" while 1.0006 becomes "1.001".
        /// </summary>
        private static void AddEndpoint(Dictionary<string, int> endpoints, double x, double y)
        {
            string key = string.Format(CultureInfo.InvariantCulture, "{0:0.000},{1:0.000}", x, y);
            int count;
            if (endpoints.TryGetValue(key, out count))
            {
                endpoints[key] = count + 1;
                return;
            }
            endpoints[key] = 1;
        }

        /// <summary>
        /// Builds an order-independent key for a line: endpoints are sorted by X, then by Y when
        /// the X values agree within 1e-9. For example, (5,0)-(0,0) becomes the same key as
        /// (0,0)-(5,0), so a reversed copy is caught as a duplicate.
        /// </summary>
        private static string LineSignature(double x1, double y1, double x2, double y2, string layer)
        {
            double ax = x1;
            double ay = y1;
            double bx = x2;
            double by = y2;
            if (bx < ax || (Math.Abs(bx - ax) < 1e-9 && by < ay))
            {
                double tx = ax;
                double ty = ay;
                ax = bx;
                ay = by;
                bx = tx;
                by = ty;
            }

            // Coordinates are rounded to three decimals, so lines that differ only below 0.0005
            // can share a signature; a null layer gives the same key as an empty one.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}|{1:0.000},{2:0.000}|{3:0.000},{4:0.000}",
                layer ?? string.Empty,
                ax,
                ay,
                bx,
                by);
        }
    }
}
