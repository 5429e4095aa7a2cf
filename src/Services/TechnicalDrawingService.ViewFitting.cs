/*
 * Helpers for placing drawing views: they check that a view's outline has area, compare a flat
 * pattern view's shape with a DXF's bounds, delete a view through selection, build an ordered list
 * of configuration names to try, and pick and apply scales that fit a view inside a target box.
 * Outlines are read as four values, with width taken from indexes 2 and 0 and height from indexes
 * 3 and 1. The fitting methods measure the view at scale 1.0, derive a ratio against the box,
 * round it down to a scale list, then apply it and center the view.
 */
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.IO;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        private static bool HasUsableViewOutline(dynamic view)
        {
            try
            {
                if (view == null) return false;
                double[] outline = ToDoubleArray(view.GetOutline());
                // Both extents must exceed 0.0001 for the outline to count as usable; a missing or
                // short outline, or any exception, yields false.
                if (outline == null || outline.Length < 4) return false;
                return Math.Abs(outline[2] - outline[0]) > 0.0001 &&
                       Math.Abs(outline[3] - outline[1]) > 0.0001;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true whenever a comparison is impossible (null view, missing file, unreadable or
        /// zero bounds, short outline, exception), so only a measured mismatch rejects a view.
        /// </summary>
        private static bool IsFlatPatternViewAspectCompatible(dynamic view, string dxfPath)
        {
            try
            {
                if (view == null || string.IsNullOrWhiteSpace(dxfPath) || !File.Exists(dxfPath))
                    return true;

                double dxfWidth;
                double dxfHeight;
                if (!TryGetDxfBoundsMm(dxfPath, out dxfWidth, out dxfHeight))
                    return true;

                // Comparing long side over short side makes the check ignore orientation: a 300 x
                // 100 DXF and a 100 x 300 view both give 3.0, and the ratio cancels the different
                // units of the two sizes.
                double dxfMax = Math.Max(dxfWidth, dxfHeight);
                double dxfMin = Math.Min(dxfWidth, dxfHeight);
                if (dxfMax <= 0 || dxfMin <= 0)
                    return true;

                double[] outline = ToDoubleArray(view.GetOutline());
                if (outline == null || outline.Length < 4)
                    return true;

                double viewWidth = Math.Abs(outline[2] - outline[0]);
                double viewHeight = Math.Abs(outline[3] - outline[1]);
                double viewMax = Math.Max(viewWidth, viewHeight);
                double viewMin = Math.Min(viewWidth, viewHeight);
                if (viewMax <= 0 || viewMin <= 0)
                    return true;

                double dxfAspect = dxfMax / dxfMin;
                double viewAspect = viewMax / viewMin;

                // Relative aspect difference, e.g. DXF 3.0 against view 2.7 gives 0.3 / 3.0 = 0.1;
                // the view passes when this is within 0.30.
                return Math.Abs(dxfAspect - viewAspect) / Math.Max(dxfAspect, 0.0001) <= 0.30;
            }
            catch
            {
                return true;
            }
        }

        internal static void DeleteDrawingViewObject(ModelDoc2 drawingModel, dynamic view)
        {
            if (drawingModel == null || view == null)
                return;

            try
            {
                drawingModel.ClearSelection2(true);

                bool selected = false;
                try
                {
                    string viewName = view.GetName2();
                    if (!string.IsNullOrWhiteSpace(viewName))
                    {
                        double[] outline = ToDoubleArray(view.GetOutline());
                        // The selection point is the outline's center, e.g. corners (0.1, 0.1) and
                        // (0.3, 0.2) give (0.2, 0.15); without an outline it falls back to the
                        // origin.
                        double x = outline != null && outline.Length >= 4 ? (outline[0] + outline[2]) / 2.0 : 0;
                        double y = outline != null && outline.Length >= 4 ? (outline[1] + outline[3]) / 2.0 : 0;
                        selected = drawingModel.Extension.SelectByID2(viewName, "DRAWINGVIEW", x, y, 0, false, 0, null, 0);
                    }
                }
                catch
                {
                }

                // Used when the name is blank, the by-name selection failed, or it threw.
                if (!selected)
                {
                    selected = view.Select(false);
                }

                if (selected)
                {
                    drawingModel.EditDelete();
                }

                // Clearing again keeps the old selection from carrying into later selection calls,
                // even when nothing was selected or deleted.
                drawingModel.ClearSelection2(true);
            }
            catch (Exception ex)
            {
                // Failures are logged rather than rethrown, so callers carry on.
                Logger.WriteLine("Technical drawing delete invalid flat pattern view warning: " + ex.Message);
            }
        }

        private static IEnumerable<string> BuildFlatPatternConfigurationCandidates(
            string discoveredFlatConfig,
            string activeConfiguration)
        {
            var candidates = new List<string>();
            AddUnique(candidates, discoveredFlatConfig);

            if (!string.IsNullOrWhiteSpace(activeConfiguration))
            {
                AddUnique(candidates, activeConfiguration + "SM-FLAT-PATTERN");
                AddUnique(candidates, activeConfiguration + "-SM-FLAT-PATTERN");
                AddUnique(candidates, activeConfiguration + "-Flat-Pattern");
            }

            AddUnique(candidates, "SM-FLAT-PATTERN");
            AddUnique(candidates, "DefaultSM-FLAT-PATTERN");
            AddUnique(candidates, activeConfiguration);
            AddUnique(candidates, string.Empty);
            AddUnique(candidates, "Default");

            return candidates;
        }

        private static string DisplayCandidate(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "<empty>" : value;
        }

        private static void AddUnique(List<string> values, string value)
        {
            // Null is stored as empty, so null and empty collapse into one entry.
            value = value ?? string.Empty;

            foreach (var existing in values)
            {
                if (string.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            values.Add(value);
        }

        /// <summary>
        /// The view is left at scale 1.0 even when 0 is returned. Example: a 0.2 x 0.1 box and a
        /// 0.4 x 0.5 outline give 0.5 and 0.2, and the smaller ratio 0.2 is rounded down.
        /// </summary>
        private static double GetFitScaleForView(dynamic view, double targetWidth, double targetHeight)
        {
            try
            {
                if (view == null)
                    return 0;

                TrySetSheetScale(view, false);
                view.ScaleDecimal = 1.0;

                double[] outline = ToDoubleArray(view.GetOutline());
                if (outline == null || outline.Length < 4)
                    return 0;

                double viewWidthMeters = Math.Abs(outline[2] - outline[0]);
                double viewHeightMeters = Math.Abs(outline[3] - outline[1]);
                if (viewWidthMeters <= 0 || viewHeightMeters <= 0)
                    return 0;

                double scaleByWidth = targetWidth / viewWidthMeters;
                double scaleByHeight = targetHeight / viewHeightMeters;
                double fitScale = Math.Min(scaleByWidth, scaleByHeight);

                return GetNearestLowerStandardScale(fitScale);
            }
            catch
            {
                return 0;
            }
        }

        private static double GetDetailedFitScaleForView(dynamic view, double targetWidth, double targetHeight)
        {
            return GetNearestLowerDetailedScale(GetRawFitScale(view, targetWidth, targetHeight));
        }

        /// <summary>
        /// A scale at or below 0.075 is cut to 55% and one up to 0.15 to 82%, then rounded down;
        /// e.g. 0.1 becomes 0.082 before rounding. Larger or non-positive scales pass through
        /// unchanged.
        /// </summary>
        private static double ApplyDimensionClearanceScale(double scale)
        {
            if (scale <= 0)
                return scale;

            if (scale <= 0.075)
                return GetNearestLowerDetailedScale(scale * 0.55);

            if (scale <= 0.15)
                return GetNearestLowerDetailedScale(scale * 0.82);

            return scale;
        }

        /// <summary>
        /// At or below 0.20 the scale is cut to 70% and rounded down, then capped at a positive
        /// formedScale; e.g. 0.2 with formedScale 0.1 gives 0.14 and then 0.1. A non-positive
        /// result falls back to the input scale.
        /// </summary>
        private static double ApplyIsometricClearanceScale(double scale, double formedScale)
        {
            if (scale <= 0)
                return scale;

            double detailDensityScale = scale <= 0.20
                ? GetNearestLowerDetailedScale(scale * 0.70)
                : scale;

            double cappedScale = detailDensityScale;
            if (formedScale > 0 && cappedScale > formedScale)
            {
                cappedScale = formedScale;
            }

            return cappedScale > 0 ? cappedScale : scale;
        }

        /// <summary>
        /// Returns the scale it applied, which is 0 if the fit could not be measured.
        /// </summary>
        private static double AutoFitViewToBox(
            dynamic view,
            double targetCenterX,
            double targetCenterY,
            double targetWidth,
            double targetHeight)
        {
            double scale = GetFitScaleForView(view, targetWidth, targetHeight);
            ApplyViewScaleAndCenter(view, scale, targetCenterX, targetCenterY);
            return scale;
        }

        /// <summary>
        /// Differs from AutoFitViewToBox only in rounding the raw fit against the detailed scale
        /// list.
        /// </summary>
        private static double AutoFitViewToBoxDetailed(
            dynamic view,
            double targetCenterX,
            double targetCenterY,
            double targetWidth,
            double targetHeight)
        {
            double scale = GetNearestLowerDetailedScale(
                GetRawFitScale(view, targetWidth, targetHeight));
            ApplyViewScaleAndCenter(view, scale, targetCenterX, targetCenterY);
            return scale;
        }
    }
}
