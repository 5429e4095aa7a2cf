/*
 * Adds annotations to SolidWorks drawing views by importing model items and, when the export
 * options allow, inserting center marks, hole callouts and flat-pattern bend notes. AddDimensions
 * and AddDimensionsForView run through their views, and each step follows the same pattern: clear
 * the selection, activate the view's sheet, select the view, then call a drawing API that acts on
 * that selection. Errors are caught per view and become warnings on the DrawingResult or log
 * lines, so a failing view does not stop the others. Only the model-item import decides the
 * returned flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;

namespace SheetMetalDxfExporter.Services
{
    /// <summary>
    /// Holds no instance state besides constants and uses only static helpers, so one instance can
    /// serve any number of drawings.
    /// </summary>
    public sealed class DrawingDimensionService
    {
        /// <summary>
        /// Source argument shared by the InsertModelAnnotations3 call and the dynamic
        /// InsertModelDimensions call.
        /// </summary>
        private const int ImportFromEntireModel = 0;
        private const int AlignDimensionAutoArrange = 0;
        /// <summary>
        /// Spacing handed to AlignDimensions; SolidWorks API lengths are in meters, so 0.008 is 8
        /// mm between arranged items.
        /// </summary>
        private const double DimensionSpacingMeters = 0.008;

        // Imports model items, center marks, hole callouts, and bend notes.
        public bool AddDimensions(
            ModelDoc2 drawingModel,
            DrawingDoc drawingDoc,
            IEnumerable<DrawingViewInfo> views,
            DrawingExportOptions options,
            DrawingResult result)
        {
            // Without the documents or options nothing can be inserted. A null views sequence is
            // allowed, because every helper loop treats it as empty.
            if (drawingModel == null || drawingDoc == null || options == null)
            {
                return false;
            }

            // Only the import sets this value. Center marks, callouts and bend notes run whatever
            // its outcome and never change the return value.
            bool imported = false;
            if (options.AddAutoDimensions)
            {
                imported = TryImportModelDimensions(drawingModel, drawingDoc, views, result);
            }

            // The flag named for overall dimensions controls center mark insertion here.
            if (options.AddOverallDimensions)
            {
                TryAddCenterMarks(drawingModel, drawingDoc, views, result);
            }

            if (options.AddHoleDimensions)
            {
                TryAddHoleCallouts(drawingModel, drawingDoc, views, result);
            }

            if (options.AddBendAnnotations)
            {
                TryAddBendNotes(drawingModel, drawingDoc, views, result);
            }

            return imported;
        }

        /// <summary>
        /// Same sequence as AddDimensions for one view, each helper getting a one-element array. A
        /// null View is rejected up front instead of being skipped inside the loops.
        /// </summary>
        public bool AddDimensionsForView(
            ModelDoc2 drawingModel,
            DrawingDoc drawingDoc,
            DrawingViewInfo viewInfo,
            DrawingExportOptions options,
            DrawingResult result)
        {
            if (drawingModel == null || drawingDoc == null || viewInfo == null || viewInfo.View == null || options == null)
            {
                return false;
            }

            bool imported = false;
            // The isometric-name check is done here as well, so for such views the import helper
            // is not called and the result stays false.
            if (options.AddAutoDimensions && !ShouldSkipModelDimensionImport(viewInfo))
            {
                imported = TryImportModelDimensions(drawingModel, drawingDoc, new[] { viewInfo }, result);
            }

            if (options.AddOverallDimensions)
            {
                TryAddCenterMarks(drawingModel, drawingDoc, new[] { viewInfo }, result);
            }

            if (options.AddHoleDimensions)
            {
                TryAddHoleCallouts(drawingModel, drawingDoc, new[] { viewInfo }, result);
            }

            // The flat-pattern test repeats the one inside TryAddBendNotes, so non-flat views
            // never reach that helper.
            if (options.AddBendAnnotations && viewInfo.IsFlatPattern)
            {
                TryAddBendNotes(drawingModel, drawingDoc, new[] { viewInfo }, result);
            }

            return imported;
        }

        /// <summary>
        /// Returns true if at least one view received imported annotations. A view whose selection
        /// or import fails gets warnings and is not retried.
        /// </summary>
        private static bool TryImportModelDimensions(
            ModelDoc2 drawingModel,
            DrawingDoc drawingDoc,
            IEnumerable<DrawingViewInfo> views,
            DrawingResult result)
        {
            bool imported = false;
            foreach (DrawingViewInfo viewInfo in views ?? new DrawingViewInfo[0])
            {
                if (viewInfo == null || viewInfo.View == null || ShouldSkipModelDimensionImport(viewInfo))
                {
                    continue;
                }

                try
                {
                    // Clearing first means the insert that follows sees only this view as
                    // selected, not leftovers from the previous view or step.
                    drawingModel.ClearSelection2(true);
                    TryActivateSheet(drawingDoc, viewInfo.SheetName);
                    if (!TrySelectView(drawingModel, drawingDoc, viewInfo.View))
                    {
                        result?.AddWarning("Model Items could not select drawing view for " + viewInfo.Name + ".");
                        result?.AddDrawingCheckWarning(viewInfo.Name + " model items selection failed.");
                        continue;
                    }

                    // The result may be a bool or a set of annotation objects, and
                    // HasAnyAnnotation accepts either form.
                    object annotations = InsertMarkedModelItemsForSelectedView(drawingDoc);
                    bool added = HasAnyAnnotation(annotations);
                    // A bare bool holds no objects to select, so arranging is only tried when
                    // annotation objects came back.
                    if (added && !(annotations is bool))
                    {
                        TryArrangeAnnotations(drawingModel, annotations);
                    }
                    // For example, view A adds items and view B adds none: imported ends true,
                    // while B still gets both warnings.
                    imported |= added;
                    if (!added)
                    {
                        result?.AddWarning("Model Items imported no dimensions or annotations for " + viewInfo.Name + ".");
                        result?.AddDrawingCheckWarning(viewInfo.Name + " has no imported model dimensions.");
                    }
                }
                catch (Exception ex)
                {
                    result?.AddWarning("Model Items import failed for " + viewInfo.Name + ": " + ex.Message);
                    result?.AddDrawingCheckWarning(viewInfo.Name + " model item import failed.");
                    Logger.WriteLine("Technical drawing dimension warning: " + ex.Message);
                }
            }

            return imported;
        }

        /// <summary>
        /// A null view counts as skipped. Any name containing "ISO" anywhere, ignoring case, is
        /// skipped, e.g. "Isometric" or "Iso View 3". A null name becomes empty and is not skipped.
        /// </summary>
        private static bool ShouldSkipModelDimensionImport(DrawingViewInfo viewInfo)
        {
            if (viewInfo == null)
            {
                return true;
            }

            string name = viewInfo.Name ?? string.Empty;
            return name.IndexOf("ISOMETRIC", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("ISO", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private const int MarkedDrawingModelItemTypes = 32768;

        /// <summary>
        /// Acts on the currently selected view, so callers must select it first. The result is
        /// returned as is for the caller to interpret.
        /// </summary>
        private static object InsertMarkedModelItemsForSelectedView(DrawingDoc drawingDoc)
        {
            return drawingDoc.InsertModelAnnotations3(
                ImportFromEntireModel,
                MarkedDrawingModelItemTypes,
                false,
                false,
                false,
                true);
        }

        /// <summary>
        /// Bound late through dynamic, so the method is resolved at run time. Any failure is logged
        /// and yields null, which HasAnyAnnotation counts as nothing added.
        /// </summary>
        private static object InsertModelDimensionsForSelectedView(DrawingDoc drawingDoc)
        {
            try
            {
                dynamic document = drawingDoc;
                return document.InsertModelDimensions(ImportFromEntireModel);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing InsertModelDimensions fallback warning: " + ex.Message);
                return null;
            }
        }

        private static void TryAddCenterMarks(
            ModelDoc2 drawingModel,
            DrawingDoc drawingDoc,
            IEnumerable<DrawingViewInfo> views,
            DrawingResult result)
        {
            // Runs for every non-null view, isometric names included. The result of TrySelectView
            // is ignored, so the insert still runs against whatever is selected.
            foreach (DrawingViewInfo viewInfo in views ?? new DrawingViewInfo[0])
            {
                if (viewInfo == null || viewInfo.View == null)
                {
                    continue;
                }

                try
                {
                    drawingModel.ClearSelection2(true);
                    TryActivateSheet(drawingDoc, viewInfo.SheetName);
                    TrySelectView(drawingModel, drawingDoc, viewInfo.View);
                    dynamic document = drawingDoc;
                    // Called through dynamic, so a missing or mismatched method surfaces as a
                    // runtime exception, which is caught below and only logged.
                    document.InsertCenterMarks2(0.003d, true, true, true, true);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Technical drawing center mark skipped for " + viewInfo.Name + ": " + ex.Message);
                }
            }
        }

        private static void TryAddHoleCallouts(
            ModelDoc2 drawingModel,
            DrawingDoc drawingDoc,
            IEnumerable<DrawingViewInfo> views,
            DrawingResult result)
        {
            foreach (DrawingViewInfo viewInfo in views ?? new DrawingViewInfo[0])
            {
                if (viewInfo == null || viewInfo.View == null)
                {
                    continue;
                }

                try
                {
                    drawingModel.ClearSelection2(true);
                    TryActivateSheet(drawingDoc, viewInfo.SheetName);
                    TrySelectView(drawingModel, drawingDoc, viewInfo.View);
                    dynamic document = drawingDoc;
                    // Placement point: x is moved right of the view center by 30% of the box
                    // width, and y stays at the center. For example, CenterX 0.2 and BoxWidth 0.1
                    // give x = 0.23.
                    document.InsertHoleCallout2(
                        0,
                        viewInfo.CenterX + (viewInfo.BoxWidth * 0.3d),
                        viewInfo.CenterY,
                        0d);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Technical drawing hole callout skipped for " + viewInfo.Name + ": " + ex.Message);
                }
            }
        }

        private static void TryAddBendNotes(
            ModelDoc2 drawingModel,
            DrawingDoc drawingDoc,
            IEnumerable<DrawingViewInfo> views,
            DrawingResult result)
        {
            foreach (DrawingViewInfo viewInfo in views ?? new DrawingViewInfo[0])
            {
                // Bend notes only apply to flat-pattern views, and other views are skipped
                // silently.
                if (viewInfo == null || viewInfo.View == null || !viewInfo.IsFlatPattern)
                {
                    continue;
                }

                try
                {
                    drawingModel.ClearSelection2(true);
                    TryActivateSheet(drawingDoc, viewInfo.SheetName);
                    TrySelectView(drawingModel, drawingDoc, viewInfo.View);
                    // First turns on the view's bend-note display, then calls InsertBendNotes by
                    // reflection. Both helpers swallow their own errors, so a failed bend-note
                    // call leaves no warning.
                    TryShowFlatPatternBendNotes(viewInfo.View);
                    TryInvokeNoArgs(drawingDoc, "InsertBendNotes");
                }
                catch (Exception ex)
                {
                    result?.AddWarning("Bend notes skipped: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Selects the returned annotations together and asks AlignDimensions to auto-arrange them
        /// using the spacing constant. The selection is cleared before and after, so nothing else
        /// moves and later steps start clean.
        /// </summary>
        private static void TryArrangeAnnotations(ModelDoc2 drawingModel, object annotations)
        {
            try
            {
                object[] annotationObjects = ToObjectArray(annotations);
                if (annotationObjects == null || annotationObjects.Length == 0)
                {
                    return;
                }

                drawingModel.ClearSelection2(true);
                dynamic selectionManager = drawingModel.SelectionManager;
                dynamic selectData = selectionManager.CreateSelectData();
                // Select3 with append true builds one multi-selection. An item that cannot be
                // selected is skipped so that the rest are still arranged.
                foreach (object annotation in annotationObjects)
                {
                    if (annotation == null)
                    {
                        continue;
                    }

                    try
                    {
                        dynamic dimension = annotation;
                        dimension.Select3(true, selectData);
                    }
                    catch
                    {
                    }
                }

                dynamic modelExtension = drawingModel.Extension;
                modelExtension.AlignDimensions(AlignDimensionAutoArrange, DimensionSpacingMeters);
                drawingModel.ClearSelection2(true);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing dimension arrange warning: " + ex.Message);
            }
        }

        private static bool HasAnyAnnotation(object annotations)
        {
            // A bool result is taken as is. Anything else counts if it converts to a non-empty
            // array, so a single non-null object counts as one annotation and null counts as none.
            if (annotations is bool)
            {
                return (bool)annotations;
            }

            object[] values = ToObjectArray(annotations);
            return values != null && values.Length > 0;
        }

        /// <summary>
        /// Normalises COM return values. Null stays null, and an object[] is returned unchanged.
        /// Any other array is copied element by element, e.g. a typed array of 3 items becomes
        /// object[3]. Any other value is wrapped in a one-element array.
        /// </summary>
        private static object[] ToObjectArray(object value)
        {
            if (value == null)
            {
                return null;
            }

            object[] typed = value as object[];
            if (typed != null)
            {
                return typed;
            }

            Array array = value as Array;
            if (array != null)
            {
                object[] values = new object[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    values[i] = array.GetValue(i);
                }
                return values;
            }

            return new[] { value };
        }

        // Selects the view by name at its position, falling back to selecting the view object directly.
        private static bool TrySelectView(ModelDoc2 drawingModel, DrawingDoc drawingDoc, object view)
        {
            if (drawingModel == null || drawingDoc == null || view == null)
            {
                return false;
            }

            // Activation is best effort, and selection goes ahead whether or not it worked.
            TryActivateView(drawingDoc, view);

            try
            {
                dynamic viewObject = view as View ?? view;
                // Selecting by name needs the view name and a point. The view's Position supplies
                // the point, which stays at 0,0 if reading it fails or gives fewer than two
                // values.
                string viewName = viewObject.GetName2();
                if (!string.IsNullOrWhiteSpace(viewName))
                {
                    double selectX = 0d;
                    double selectY = 0d;
                    try
                    {
                        Array position = viewObject.Position as Array;
                        if (position != null && position.Length >= 2)
                        {
                            selectX = Convert.ToDouble(position.GetValue(0));
                            selectY = Convert.ToDouble(position.GetValue(1));
                        }
                    }
                    catch
                    {
                    }

                    // Selection type DRAWINGVIEW with append false replaces any current selection.
                    // A false return falls through to the direct Select below.
                    if (drawingModel.Extension.SelectByID2(
                            viewName,
                            "DRAWINGVIEW",
                            selectX,
                            selectY,
                            0d,
                            false,
                            0,
                            null,
                            0))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing view SelectByID2 warning: " + ex.Message);
            }

            try
            {
                dynamic viewObject = view;
                // Fallback used when the name is blank, the name lookup throws, or SelectByID2
                // returns false.
                if (viewObject.Select(false))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
        /// <summary>
        /// Activates the view by its name. A blank name or any error leaves the active view
        /// unchanged.
        /// </summary>
        private static void TryActivateView(DrawingDoc drawingDoc, object view)
        {
            if (drawingDoc == null || view == null)
            {
                return;
            }

            try
            {
                dynamic viewObject = view as View ?? view;
                string viewName = viewObject.GetName2();
                if (!string.IsNullOrWhiteSpace(viewName))
                {
                    drawingDoc.ActivateView(viewName);
                }
            }
            catch
            {
            }
        }

        private static void TryActivateSheet(DrawingDoc drawingDoc, string sheetName)
        {
            // A blank sheet name leaves the current sheet active.
            if (drawingDoc == null || string.IsNullOrWhiteSpace(sheetName))
            {
                return;
            }

            try
            {
                dynamic document = drawingDoc;
                try
                {
                    // Activates an empty view name before switching sheets, ignoring any error. An
                    // ActivateSheet failure is swallowed too, so the caller goes on with whichever
                    // sheet is active.
                    document.ActivateView(string.Empty);
                }
                catch
                {
                }
                document.ActivateSheet(sheetName);
            }
            catch
            {
            }
        }

        private static void TryShowFlatPatternBendNotes(object view)
        {
            try
            {
                dynamic dynamicView = view;
                // Property is set through dynamic. A view without this property throws, and the
                // error is ignored.
                dynamicView.ShowSheetMetalBendNotes = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls a public parameterless method by name through reflection. Any failure, including a
        /// missing method, is ignored, so callers cannot tell whether it ran.
        /// </summary>
        private static void TryInvokeNoArgs(object target, string methodName)
        {
            try
            {
                target.GetType().InvokeMember(methodName, System.Reflection.BindingFlags.InvokeMethod, null, target, new object[0]);
            }
            catch
            {
            }
        }
    }
}
