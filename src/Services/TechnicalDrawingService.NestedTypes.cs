/*
 * Shared private pieces of the service. They are a delegate signature for sheet-creating methods,
 * a COM release helper, and two small holders for scale, size and line or arc geometry.
 */
using System;
using System.Runtime.InteropServices;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        /// <summary>
        /// Matching methods receive the options and the result, so they can report warnings or
        /// errors while creating a sheet.
        /// </summary>
        private delegate bool NewSheetMethod(DrawingDoc drawingDoc, string sheetName, string sheetFormatPath, DrawingExportOptions options, DrawingResult result);

        /// <summary>
        /// Skips null and non-COM objects and swallows any release exception. After a final
        /// release, the object must not be used again.
        /// </summary>
        private static void ReleaseCom(object obj)
        {
            try
            {
                if (obj != null && Marshal.IsComObject(obj)) Marshal.FinalReleaseComObject(obj);
            }
            catch { }
        }

        private sealed class DxfSketchFlatPatternView
        {
            public double Scale { get; set; }
            public double WidthMm { get; set; }
            public double HeightMm { get; set; }
        }

        private sealed class DxfEntity
        {
            /// <summary>
            /// Plain public fields, no properties. Both line endpoints and centre, radius and angle
            /// values live in one shape.
            /// </summary>
            public string Type;
            public double X1;
            public double Y1;
            public double X2;
            public double Y2;
            public double Cx;
            public double Cy;
            public double Radius;
            public double StartAngleDeg;
            public double EndAngleDeg;
        }
    }
}
