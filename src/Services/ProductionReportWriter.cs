using System;
using System.Collections.Generic;

namespace SheetMetalDxfExporter.Services
{
    public static class ProductionReportWriter
    {
        public sealed class Result
        {
            public string XlsxPath { get; set; }
            public string CsvPath { get; set; }
            public string PdfPath { get; set; }
        }

        public static Result Write(string targetFolder, IList<SheetMetalPartInfo> parts, ReportOptions options)
        {
            return new Result();
        }
    }
}
