using System;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        private bool PrepareThreeSheetDrawing(DrawingDoc drawingDoc, ModelDoc2 drawingModel, DrawingExportOptions options, DrawingResult result) { return false; }
        private static bool IsSketchPictureObject(object view) { return false; }
        private static bool IsDxfSketchFlatPatternObject(object view) { return false; }
        private static void DeactivateDrawingView(DrawingDoc drawingDoc) { }
        private void AddSheetMetalNotes(ModelDoc2 drawingModel, DrawingExportOptions options, bool flatPatternSheet, DrawingResult result) { }
        private void AddViewLabelAtSlot(DrawingDoc drawingDoc, ModelDoc2 drawingModel, DrawingViewInfo slot, string scaleLabel, bool flatPatternSlot, DrawingResult result) { }
        private void ValidateDrawingQuality(DrawingDoc drawingDoc, DrawingExportOptions options, DrawingResult result, params DrawingViewInfo[] slots) { }
        private void InsertDrawingCheckRequiredNote(DrawingDoc drawingDoc, ModelDoc2 drawingModel, DrawingResult result) { }
        private static bool TryInsertNote(ModelDoc2 drawingModel, string text, double x, double y, DrawingResult result, double fontHeightMeters) { return false; }
        private static void TrySetAnnotationFontHeight(Annotation annotation, double fontHeightMeters) { }
    }
}
