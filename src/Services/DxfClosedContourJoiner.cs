namespace SheetMetalDxfExporter.Services
{
    public static class DxfClosedContourJoiner
    {
        public sealed class Result
        {
            public int SourceEntities { get; set; }
            public int ClosedContours { get; set; }
            public int JoinedEntities { get; set; }
        }

        public static bool TryWriteJoinedCopy(string sourceDxf, string targetDxf, out Result result, out string skipReason)
        {
            result = null;
            skipReason = "SKELETON";
            return false;
        }
    }
}
