/*
 * Works out where each drawing view goes and at what scale, and then applies that layout to live
 * view objects through late binding. CreateFirstSheetLayout and CreateFlatPatternSheetLayout turn
 * the sheet size into DrawingViewInfo slots. Each slot holds a center, a box given as fractions of
 * the sheet, and a scale from ResolveBaseScale. FitViewToSlot then reads a placed view's outline
 * and shrinks the view if it overflows its box. It moves the view to the slot center through
 * SetScale and SetPosition. The class keeps no state, and most failing view calls are logged
 * instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SheetMetalDxfExporter.Models;

namespace SheetMetalDxfExporter.Services
{
    public sealed class DrawingViewLayoutService
    {
        /// <summary>
        /// The sheet size is divided by these values, so sheetWidth and sheetHeight must be in
        /// meters too. They only affect the default scale.
        /// </summary>
        private const double A3WidthMeters = 0.42;
        private const double A3HeightMeters = 0.297;
        /// <summary>
        /// This floor is applied to slot scales, to explicit option scales and to every scale
        /// written to a view.
        /// </summary>
        private const double MinimumScale = 0.02;
        /// <summary>
        /// This caps only the automatic scale. An explicit options.Scale can go higher.
        /// </summary>
        private const double MaximumDefaultScale = 0.22;

        public IList<DrawingViewInfo> CreateFirstSheetLayout(
            double sheetWidth,
            double sheetHeight,
            DrawingExportOptions options)
        {
            options = options ?? new DrawingExportOptions();
            List<DrawingViewInfo> slots = new List<DrawingViewInfo>();
            // Every slot shares this scale, except the isometric view, which uses 82% of it.
            double baseScale = ResolveBaseScale(sheetWidth, sheetHeight, options);

            if (options.IncludeFrontView)
            {
                // Positions are fractions of the sheet. On a 0.42 m wide sheet, the front view is
                // centered at x = 0.126 in a box 0.1764 wide.
                slots.Add(CreateSlot("Front", "*Front", sheetWidth * 0.30, sheetHeight * 0.72,
                    sheetWidth * 0.42, sheetHeight * 0.24, baseScale));
            }

            // Right and Left share the box beside the front view. When both are enabled, each takes
            // one half of it, Right on the left and Left on the right.
            bool bothSideViews = options.IncludeRightView && options.IncludeLeftView;
            if (options.IncludeRightView)
            {
                // A single side box is centered at 0.78 and is 0.25 wide, so it spans 0.655 to
                // 0.905. Split in half, the halves span 0.655 to 0.78 (center 0.7175) and 0.78 to
                // 0.905 (center 0.8425).
                slots.Add(CreateSlot("Right", "*Right", sheetWidth * (bothSideViews ? 0.7175 : 0.78), sheetHeight * 0.72,
                    sheetWidth * (bothSideViews ? 0.125 : 0.25), sheetHeight * 0.24, baseScale));
            }

            if (options.IncludeLeftView)
            {
                slots.Add(CreateSlot("Left", "*Left", sheetWidth * (bothSideViews ? 0.8425 : 0.78), sheetHeight * 0.72,
                    sheetWidth * (bothSideViews ? 0.125 : 0.25), sheetHeight * 0.24, baseScale));
            }

            if (options.IncludeTopView)
            {
                slots.Add(CreateSlot("Top", "*Top", sheetWidth * 0.70, sheetHeight * 0.43,
                    sheetWidth * 0.34, sheetHeight * 0.20, baseScale));
            }

            if (options.IncludeIsometricView)
            {
                slots.Add(CreateSlot("Isometric", "*Isometric", sheetWidth * 0.30, sheetHeight * 0.30,
                    sheetWidth * 0.44, sheetHeight * 0.32, baseScale * 0.82));
            }

            // The flat pattern appears on the first sheet only when it does not get its own sheet.
            // Otherwise CreateFlatPatternSheetLayout places it in a larger box.
            if (options.IncludeFlatPatternView && !options.CreateSeparateFlatPatternSheet)
            {
                slots.Add(CreateSlot("Flat Pattern", "Flat Pattern", sheetWidth * 0.66, sheetHeight * 0.30,
                    sheetWidth * 0.34, sheetHeight * 0.22, baseScale, true));
            }

            return slots;
        }

        public DrawingViewInfo CreateFlatPatternSheetLayout(
            double sheetWidth,
            double sheetHeight,
            DrawingExportOptions options)
        {
            // options is not null-checked here because ResolveBaseScale already accepts null.
            double baseScale = ResolveBaseScale(sheetWidth, sheetHeight, options);
            return CreateSlot("Flat Pattern", "Flat Pattern", sheetWidth * 0.45, sheetHeight * 0.58,
                sheetWidth * 0.76, sheetHeight * 0.56, baseScale, true);
        }

        public void FitViewToSlot(object view, DrawingViewInfo slot)
        {
            if (view == null || slot == null)
            {
                return;
            }

            try
            {
                dynamic solidWorksView = view;
                double[] outline = ToDoubleArray(solidWorksView.GetOutline());
                // At least four values are needed. Math.Abs on the differences makes the order of
                // the corners irrelevant.
                if (outline == null || outline.Length < 4)
                {
                    return;
                }

                double width = Math.Abs(outline[2] - outline[0]);
                double height = Math.Abs(outline[3] - outline[1]);
                if (width <= 0.0001 || height <= 0.0001)
                {
                    return;
                }

                // The 0.92 factor leaves a margin. Example: a box 0.1 wide and a view 0.2 wide
                // give 0.5 × 0.92 = 0.46, so a view scale of 0.1 becomes 0.046. A factor of 0.98
                // or more leaves the scale unchanged, so views are only ever shrunk.
                double fitScale = Math.Min(slot.BoxWidth / width, slot.BoxHeight / height) * 0.92;
                if (fitScale > 0 && fitScale < 0.98)
                {
                    // If the view's own scale can't be read, or is not positive, the slot's
                    // planned scale is used as the base instead.
                    double current = GetScale(view, slot.Scale);
                    SetScale(view, Math.Max(MinimumScale, current * fitScale));
                }

                // The view is moved to the slot center even when its scale stays the same.
                SetPosition(view, slot.CenterX, slot.CenterY);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing view fit warning: " + ex.Message);
            }
        }

        public void SetScale(object view, double scale)
        {
            if (view == null)
            {
                return;
            }

            try
            {
                dynamic solidWorksView = view;
                // Parent scale is cleared before the scale is assigned, so the view keeps its own
                // value.
                solidWorksView.UseParentScale = false;
                solidWorksView.ScaleDecimal = Math.Max(MinimumScale, scale);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing view scale warning: " + ex.Message);
            }
        }

        public void SetPosition(object view, double centerX, double centerY)
        {
            if (view == null)
            {
                return;
            }

            try
            {
                dynamic solidWorksView = view;
                // Assigning the Position property is tried first. Any exception falls through
                // silently to the SetPosition method, and only a failure of that second try is
                // logged.
                solidWorksView.Position = new double[] { centerX, centerY };
                return;
            }
            catch
            {
            }

            try
            {
                dynamic solidWorksView = view;
                solidWorksView.SetPosition(centerX, centerY);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Technical drawing view position warning: " + ex.Message);
            }
        }

        private static DrawingViewInfo CreateSlot(
            string name,
            string swName,
            double x,
            double y,
            double boxWidth,
            double boxHeight,
            double scale,
            bool flat = false)
        {
            return new DrawingViewInfo
            {
                Name = name,
                SolidWorksViewName = swName,
                CenterX = x,
                CenterY = y,
                BoxWidth = boxWidth,
                BoxHeight = boxHeight,
                Scale = Math.Max(MinimumScale, scale),
                IsFlatPattern = flat
            };
        }

        private static double ResolveBaseScale(
            double sheetWidth,
            double sheetHeight,
            DrawingExportOptions options)
        {
            // A positive explicit scale wins. It is raised to the floor but never capped.
            if (options != null && options.Scale > 0)
            {
                return Math.Max(MinimumScale, options.Scale);
            }

            // The scale grows with sheet size relative to A3. An A3 sheet gives 0.18. An A4 sheet
            // (0.297 × 0.21) gives 0.707 × 0.18 ≈ 0.127. An A2 sheet gives 0.255, which is capped
            // to 0.22. Every result is kept between 0.05 and 0.22.
            double fitScale = Math.Min(sheetWidth / A3WidthMeters, sheetHeight / A3HeightMeters);
            return Math.Max(0.05, Math.Min(MaximumDefaultScale, fitScale * 0.18));
        }

        private static double GetScale(object view, double fallback)
        {
            try
            {
                dynamic solidWorksView = view;
                double value = solidWorksView.ScaleDecimal;
                return value > 0 ? value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static double[] ToDoubleArray(object value)
        {
            double[] direct = value as double[];
            if (direct != null)
            {
                return direct;
            }

            object[] objects = value as object[];
            if (objects != null)
            {
                double[] converted = new double[objects.Length];
                for (int index = 0; index < objects.Length; index++)
                {
                    converted[index] = Convert.ToDouble(objects[index], CultureInfo.InvariantCulture);
                }

                return converted;
            }

            Array array = value as Array;
            if (array != null)
            {
                double[] converted = new double[array.Length];
                for (int index = 0; index < array.Length; index++)
                {
                    converted[index] = Convert.ToDouble(array.GetValue(index), CultureInfo.InvariantCulture);
                }

                return converted;
            }

            return null;
        }
    }
}
