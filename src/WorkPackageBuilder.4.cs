using System.Collections.Generic;

namespace SheetMetalDxfExporter
{
    internal static partial class WorkPackageBuilder
    {
        private static bool TryWriteMaterialPdfWithExcel(string pdfPath, List<SheetMetalPartInfo> folderParts, ReportOptions options, string folderName)
        {
            return false;
        }
    }
}
