using System;

namespace SheetMetalDxfExporter
{
    public static class DxfBendNotchProcessor
    {
        public enum NotchShape { None, Triangle, Line, Round, Rectangle }

        public sealed class Result
        {
            public int BendLinesFound { get; set; }
            public int NotchesWritten { get; set; }
        }

        public static Result ApplyNotchesFromBendReference(string cleanDxfPath, string bendReferenceDxfPath, double widthMm, double depthMm, NotchShape shape)
        {
            throw new NotImplementedException("SKELETON");
        }
    }
}
