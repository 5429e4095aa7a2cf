using System;
using System.Collections.Generic;
using SheetMetalDxfExporter.Localization;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    /// <summary>
    /// Decides whether a sheet-metal output may be released for manufacturing, from the production
    /// data the standard profile requires.
    /// </summary>
    public static class SheetMetalReleaseStatusResolver
    {
        private const string Released = "RELEASED FOR MANUFACTURING";
        private const string ForReview = "FOR REVIEW";
        private const string NotReleased = "FOR REVIEW - NOT RELEASED FOR MANUFACTURING";

        public sealed class Result
        {
            public string Status { get; set; }
            public bool HasMissingProductionData { get; set; }
            public List<string> MissingFields { get; set; } = new List<string>();
        }

        /// <summary>
        /// Blank, a lone "-", text containing "not specified" or "unspecified", and the "Unknown"
        /// placeholder of any language (ExportManager fills a missing material with it) count as
        /// missing.
        /// </summary>
        public static bool IsMissingProductionValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string normalized = value.Trim();
            if (normalized == "-" ||
                normalized.IndexOf("not specified", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("unspecified", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            foreach (string code in LanguageStrings.AllLanguages.Keys)
            {
                if (string.Equals(normalized, LanguageStrings.Get(code, "Unknown"), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Fields the profile requires and that are missing give NotReleased with their names in
        /// MissingFields. With all data present, a failed quality check gives FOR REVIEW when the
        /// profile requires a DXF QA pass; otherwise the output is released.
        /// </summary>
        public static Result Resolve(string material, double thicknessMm, string revision, string partNumber, bool qualityOk)
        {
            SheetMetalStandardProfile profile = SheetMetalStandardProfile.LoadOrDefault();
            Result result = new Result();
            if (IsMissingProductionValue(partNumber)) result.MissingFields.Add("Part number");
            if (profile.RequireMaterial && IsMissingProductionValue(material)) result.MissingFields.Add("Material");
            if (profile.RequireThickness && thicknessMm <= 0d) result.MissingFields.Add("Thickness");
            if (profile.RequireRevision && IsMissingProductionValue(revision)) result.MissingFields.Add("Revision");

            result.HasMissingProductionData = result.MissingFields.Count > 0;
            result.Status = result.HasMissingProductionData ? NotReleased
                : (!qualityOk && profile.RequireDxfQaPass ? ForReview : Released);
            return result;
        }
    }
}
