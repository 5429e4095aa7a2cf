using System;
using System.Collections.Generic;

namespace SheetMetalDxfExporter.Services
{
    public static class SheetMetalReleaseStatusResolver
    {
        public sealed class Result
        {
            public string Status { get; set; }
            public bool HasMissingProductionData { get; set; }
            public List<string> MissingFields { get; set; } = new List<string>();
        }

        public static bool IsMissingProductionValue(string value) { throw new NotImplementedException("SKELETON"); }

        public static Result Resolve(string material, double thicknessMm, string revision, string partNumber, bool qualityOk) { throw new NotImplementedException("SKELETON"); }
    }
}
