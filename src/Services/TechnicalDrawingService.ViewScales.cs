/*
 * Picks and applies drawing-view scales. GetRawFitScale measures a view's outline at scale 1 to
 * find the largest scale that fits a target box. The two GetNearestLower methods round that down
 * to a preset value, and ApplyViewScaleAndCenter sets it and moves the view onto a target point.
 * Both view methods first call TrySetSheetScale with false so the view's own ScaleDecimal takes
 * effect. StandardScaleLabel turns a scale back into fraction text, matching it with IsScaleClose.
 */
using System;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        /// <summary>
        /// Returns 0.0 for a null view, a missing or short outline, a zero-size outline or any
        /// exception, so callers must treat 0.0 as "no fit". The view is left at scale 1.0
        /// afterwards.
        /// </summary>
        private static double GetRawFitScale(object view, double targetWidth, double targetHeight)
        {
            try
            {
                if (view == null) return 0.0;
                dynamic dv = view;
                TrySetSheetScale(dv, false);
                // Measuring at scale 1 makes the outline size equal to the view's size per unit of
                // scale, so target divided by size gives the fitting scale directly.
                dv.ScaleDecimal = 1.0;
                double[] outline = ToDoubleArray(dv.GetOutline());
                if (outline == null || outline.Length < 4) return 0.0;
                // Indices 0 and 2 hold the x bounds and 1 and 3 the y bounds; Abs makes the result
                // independent of corner order.
                double width = Math.Abs(outline[2] - outline[0]);
                double height = Math.Abs(outline[3] - outline[1]);
                if (width <= 0.0 || height <= 0.0) return 0.0;
                // The tighter axis wins: a 0.2 by 0.1 outline in a 0.3 by 0.12 box gives min(1.5,
                // 1.2) = 1.2.
                return Math.Min(targetWidth / width, targetHeight / height);
            }
            catch
            {
                return 0.0;
            }
        }

        private static void ApplyViewScaleAndCenter(object view, double scale, double targetCenterX, double targetCenterY)
        {
            try
            {
                // A zero or negative scale, such as a failed GetRawFitScale result, leaves the
                // view untouched.
                if (view == null || scale <= 0.0) return;
                dynamic dv = view;
                TrySetSheetScale(dv, false);
                dv.ScaleDecimal = scale;

                // The outline is read after rescaling because scaling changes its size and centre.
                double[] outline = ToDoubleArray(dv.GetOutline());
                if (outline == null || outline.Length < 4) return;
                double outlineCenterX = (outline[0] + outline[2]) / 2.0;
                double outlineCenterY = (outline[1] + outline[3]) / 2.0;
                double[] pos = ToDoubleArray(dv.Position);
                if (pos == null || pos.Length < 2)
                {
                    // Without a readable position, the target point is written as the position
                    // directly.
                    dv.Position = new double[] { targetCenterX, targetCenterY };
                    return;
                }

                // Shifts the position by the outline centre's offset from the target. With the
                // outline centred at 0.15, a target of 0.2 and a position of 0.14, x moves by 0.05
                // to 0.19.
                pos[0] += (targetCenterX - outlineCenterX);
                pos[1] += (targetCenterY - outlineCenterY);
                dv.Position = pos;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing view center warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Each property is set in its own try block so a view lacking one still gets the other.
        /// Failures are silently ignored.
        /// </summary>
        private static void TrySetSheetScale(object view, bool useSheetScale)
        {
            try
            {
                dynamic dv = view;
                dv.UseSheetScale = useSheetScale;
            }
            catch
            {
            }

            try
            {
                dynamic dv = view;
                dv.UseParentScale = useSheetScale;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ignores non-positive inputs (e.g. 0.0 from a failed fit). If neither input is positive,
        /// 0.1 is the fallback.
        /// </summary>
        private static double SmallerPositiveScale(double first, double second)
        {
            if (first > 0.0 && second > 0.0) return Math.Min(first, second);
            if (first > 0.0) return first;
            if (second > 0.0) return second;
            return 0.1;
        }

        /// <summary>
        /// Returns the largest listed value not above fitScale, so the view never exceeds its fit:
        /// 0.7 gives 0.5. Anything under 0.01, including 0 or negatives, gives 0.005.
        /// </summary>
        private static double GetNearestLowerStandardScale(double fitScale)
        {
            // Standard/preferred sheet scales usually shown by the SolidWorks UI.
            if (fitScale >= 5.0) return 5.0;
            if (fitScale >= 4.0) return 4.0;
            if (fitScale >= 3.0) return 3.0;
            if (fitScale >= 2.0) return 2.0;
            if (fitScale >= 1.5) return 1.5;
            if (fitScale >= 1.25) return 1.25;
            if (fitScale >= 1.0) return 1.0;
            if (fitScale >= 0.5) return 0.5;
            if (fitScale >= 0.333333) return 0.333333;
            if (fitScale >= 0.25) return 0.25;
            if (fitScale >= 0.2) return 0.2;
            if (fitScale >= 0.166666) return 0.166666;
            if (fitScale >= 0.125) return 0.125;
            if (fitScale >= 0.1) return 0.1;
            if (fitScale >= 0.083333) return 0.083333;
            if (fitScale >= 0.066666) return 0.066666;
            if (fitScale >= 0.05) return 0.05;
            if (fitScale >= 0.04) return 0.04;
            if (fitScale >= 0.033333) return 0.033333;
            if (fitScale >= 0.025) return 0.025;
            if (fitScale >= 0.02) return 0.02;
            if (fitScale >= 0.01) return 0.01;
            return 0.005;
        }

        private static string StandardScaleLabel(double scale)
        {
            // Zero or negative scales give an empty label.
            if (scale <= 0.0) return string.Empty;
            // Standard/preferred scale values expressed as SolidWorks fractions.
            if (IsScaleClose(scale, 5.0)) return "5/1";
            if (IsScaleClose(scale, 4.0)) return "4/1";
            if (IsScaleClose(scale, 3.0)) return "3/1";
            if (IsScaleClose(scale, 2.0)) return "2/1";
            if (IsScaleClose(scale, 1.5)) return "3/2";
            if (IsScaleClose(scale, 1.25)) return "5/4";
            if (IsScaleClose(scale, 1.0)) return "1/1";
            if (IsScaleClose(scale, 0.75)) return "3/4";
            if (IsScaleClose(scale, 0.5)) return "1/2";
            if (IsScaleClose(scale, 0.4)) return "2/5";
            if (IsScaleClose(scale, 0.333333)) return "1/3";
            if (IsScaleClose(scale, 0.25)) return "1/4";
            if (IsScaleClose(scale, 0.2)) return "1/5";
            if (IsScaleClose(scale, 0.166666)) return "1/6";
            if (IsScaleClose(scale, 0.15)) return "3/20";
            if (IsScaleClose(scale, 0.125)) return "1/8";
            if (IsScaleClose(scale, 0.1)) return "1/10";
            if (IsScaleClose(scale, 0.083333)) return "1/12";
            if (IsScaleClose(scale, 0.075)) return "3/40";
            if (IsScaleClose(scale, 0.066666)) return "1/15";
            if (IsScaleClose(scale, 0.05)) return "1/20";
            if (IsScaleClose(scale, 0.04)) return "1/25";
            if (IsScaleClose(scale, 0.033333)) return "1/30";
            if (IsScaleClose(scale, 0.025)) return "1/40";
            if (IsScaleClose(scale, 0.02)) return "1/50";
            if (IsScaleClose(scale, 0.01)) return "1/100";
            if (IsScaleClose(scale, 0.005)) return "1/200";
            // A scale matching no listed value is printed with up to three decimals and a dot
            // separator in any culture: 0.3 gives "0.3".
            return scale.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool IsScaleClose(double actual, double expected)
        {
            // The tolerance is 1.5 percent of the expected value but never below 0.0005. Expected
            // 0.5 allows ±0.0075, while expected 0.01 allows ±0.0005.
            double tolerance = Math.Max(0.0005, expected * 0.015);
            return Math.Abs(actual - expected) <= tolerance;
        }

        private static double GetNearestLowerDetailedScale(double fitScale)
        {
            // Detailed workshop preset. These standard scale values are tested
            // from the largest readable scale down to the smallest usable one.
            if (fitScale >= 5.0) return 5.0;
            if (fitScale >= 4.0) return 4.0;
            if (fitScale >= 3.0) return 3.0;
            if (fitScale >= 2.0) return 2.0;
            if (fitScale >= 1.5) return 1.5;
            if (fitScale >= 1.25) return 1.25;
            if (fitScale >= 1.0) return 1.0;
            if (fitScale >= 0.75) return 0.75;
            if (fitScale >= 0.5) return 0.5;
            if (fitScale >= 0.4) return 0.4;
            if (fitScale >= 0.333333) return 0.333333;
            if (fitScale >= 0.25) return 0.25;
            if (fitScale >= 0.2) return 0.2;
            if (fitScale >= 0.15) return 0.15;
            if (fitScale >= 0.1) return 0.1;
            if (fitScale >= 0.075) return 0.075;
            if (fitScale >= 0.05) return 0.05;
            // Below 0.05, the fit is reduced by 8 percent instead of snapped, with a floor of
            // 0.02. A fit of 0.03 gives 0.0276, and any fit below about 0.0217 gives 0.02.
            return Math.Max(0.02, fitScale * 0.92);
        }
    }
}
