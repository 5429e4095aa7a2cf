/*
 * Saves a SolidWorks model as an isometric PNG, then post-processes the image so the background
 * turns transparent and the picture is enlarged to twice its size. TrySaveIsometricPng switches
 * two user preference toggles off for the capture. In its finally block it puts back whatever
 * values it could read, so the user's settings survive a failed save. The saved file is checked
 * for existence and non-zero size before and after CleanAndScalePng. CleanAndScalePng rewrites the
 * image through a temporary file and leaves the saved PNG untouched if any step throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using GdiRect = System.Drawing.Rectangle;
using GdiColor = System.Drawing.Color;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter
{
    internal static class SolidWorksImageExporter
    {
        /// <summary>
        /// The toggle ids are cast from raw numbers; TrySaveIsometricPng reads, switches off and
        /// restores both as a pair.
        /// </summary>
        private const swUserPreferenceToggle_e ShadowsToggle = (swUserPreferenceToggle_e)57;
        private const swUserPreferenceToggle_e SilhouetteToggle = (swUserPreferenceToggle_e)610;

        public static bool TrySaveIsometricPng(ModelDoc2 model, string pngPath, ISldWorks swApp = null)
        {
            if (model == null || string.IsNullOrWhiteSpace(pngPath))
                return false;

            // Null means the current value could not be read, in which case the finally block
            // leaves that toggle as it is.
            bool? oldShadows = null;
            bool? oldSilhouette = null;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pngPath));

                // Removing any old file first means the existence and size checks after SaveAs
                // reflect this save rather than a stale image.
                if (File.Exists(pngPath))
                    File.Delete(pngPath);

                oldShadows = TryGetToggle(swApp, ShadowsToggle);
                oldSilhouette = TryGetToggle(swApp, SilhouetteToggle);

                TrySetToggle(swApp, ShadowsToggle, false);
                TrySetToggle(swApp, SilhouetteToggle, false);

                // View, zoom and redraw failures are swallowed one by one, so the capture still
                // goes ahead with whatever view the model has.
                try
                {
                    model.ShowNamedView2("*Isometric", (int)swStandardViews_e.swIsometricView);
                }
                catch { }

                try { model.ViewZoomtofit2(); } catch { }
                try { model.GraphicsRedraw2(); } catch { }

                int err = 0, warn = 0;

                bool saved = model.Extension.SaveAs(
                    pngPath,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    null,
                    ref err,
                    ref warn
                );

                if (!saved)
                    Logger.WriteLine($"PNG export returned false. path={pngPath}, err={err}, warn={warn}");

                if (saved && File.Exists(pngPath) && new FileInfo(pngPath).Length > 0)
                {
                    CleanAndScalePng(pngPath);
                }

                // Checked again after cleaning; a cleaning failure does not change the result
                // because it leaves the saved PNG in place.
                return saved && File.Exists(pngPath) && new FileInfo(pngPath).Length > 0;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("TrySaveIsometricPng hata: " + ex.Message);
                return false;
            }
            finally
            {
                if (oldShadows.HasValue)
                    TrySetToggle(swApp, ShadowsToggle, oldShadows.Value);

                if (oldSilhouette.HasValue)
                    TrySetToggle(swApp, SilhouetteToggle, oldSilhouette.Value);
            }
        }

        /// <summary>
        /// Returns null when swApp is null or the call throws.
        /// </summary>
        private static bool? TryGetToggle(ISldWorks swApp, swUserPreferenceToggle_e toggle)
        {
            try { return swApp?.GetUserPreferenceToggle((int)toggle); }
            catch { return null; }
        }

        private static void TrySetToggle(ISldWorks swApp, swUserPreferenceToggle_e toggle, bool value)
        {
            try { swApp?.SetUserPreferenceToggle((int)toggle, value); }
            catch { }
        }

        /// <summary>
        /// SolidWorks arka planı yine de yerleşkesiz PNG'lerde düz renk (beyaz-gri karışık) bırakabiliyor.
        /// Buradaki post-process:
        ///  - 4 köşedeki pikselden baskın arka plan rengini tahmin eder,
        ///  - ona yakın olan piksellere (veya açık beyaz/gri boşluklara)
        ///    alfa=0 (tamamıyla şeffaf) verir,
        ///  - sonucu 2x bicubic büyütür (SmoothingMode.HighQuality, PixelOffsetMode.HighQuality).
        /// </summary>
        private static void CleanAndScalePng(string pngPath)
        {
            string tempOut = null;
            try
            {
                tempOut = Path.Combine(Path.GetTempPath(), "flat2dxf_img_" + Guid.NewGuid().ToString("N") + ".png");

                using (var src = new Bitmap(pngPath))
                {
                    var background = EstimateBackground(src);

                    using (var cleanedRaw = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb))
                    {
                        for (int y = 0; y < src.Height; y++)
                        {
                            for (int x = 0; x < src.Width; x++)
                            {
                                var p = src.GetPixel(x, y);

                                // Distance is the sum of the channel differences. Against a
                                // background of 200,200,200, the pixel 220,215,210 scores 45,
                                // which is at least 34, so it stays opaque; 210,205,200 scores 15
                                // and turns transparent.
                                int diffFromBg = Math.Abs(p.R - background.R) + Math.Abs(p.G - background.G) + Math.Abs(p.B - background.B);
                                // Pixels above 242 in every channel become transparent even when
                                // they are far from the estimated background, so white areas of
                                // the model are cleared as well.
                                bool nearWhite = p.R > 242 && p.G > 242 && p.B > 242;
                                bool drawnPixel = diffFromBg >= 34 && !nearWhite; // arka rengin kendisi şeffaflaşsın

                                if (drawnPixel)
                                {
                                    cleanedRaw.SetPixel(x, y, Color.FromArgb(255, p.R, p.G, p.B));
                                }
                                else
                                {
                                    cleanedRaw.SetPixel(x, y, Color.FromArgb(0, p.R, p.G, p.B));
                                }
                            }
                        }

                        // A 300 by 200 image becomes 600 by 400.
                        int targetW = Math.Max(1, cleanedRaw.Width * 2);
                        int targetH = Math.Max(1, cleanedRaw.Height * 2);

                        using (var scaled = new Bitmap(targetW, targetH, PixelFormat.Format32bppArgb))
                        using (var g = Graphics.FromImage(scaled))
                        {
                            g.Clear(Color.Transparent);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.DrawImage(cleanedRaw, new GdiRect(0, 0, targetW, targetH));
                            scaled.Save(tempOut, ImageFormat.Png);
                        }
                    }
                }

                // The copy runs only after the source Bitmap is disposed, because a Bitmap opened
                // from a file keeps that file locked. A missing or empty temp file leaves the
                // original PNG as saved.
                if (File.Exists(tempOut) && new FileInfo(tempOut).Length > 0)
                {
                    File.Copy(tempOut, pngPath, true);
                    File.Delete(tempOut);
                }
            }
            catch (Exception ex)
            {
                // Temizleme/ölçekleme başarısız olursa orijinal PNG bozulmasın; sadece günlüğe düşelim.
                Logger.WriteLine("CleanAndScalePng warning: " + ex.Message);
            }
            finally
            {
                // Removes the temp file when the copy did not happen or the delete after it
                // failed.
                if (!string.IsNullOrEmpty(tempOut) && File.Exists(tempOut))
                {
                    try { File.Delete(tempOut); } catch { }
                }
            }
        }

        /// <summary>4 köşenin ortalama rengini al (arka plan baskındır).</summary>
        private static GdiColor EstimateBackground(Bitmap bmp)
        {
            // For an image one pixel wide or tall, the clamped coordinates make some corners the
            // same pixel.
            var corners = new[]
            {
                bmp.GetPixel(0, 0),
                bmp.GetPixel(Math.Max(0, bmp.Width - 1), 0),
                bmp.GetPixel(0, Math.Max(0, bmp.Height - 1)),
                bmp.GetPixel(Math.Max(0, bmp.Width - 1), Math.Max(0, bmp.Height - 1))
            };
            int r = 0, g = 0, b = 0;
            foreach (var c in corners) { r += c.R; g += c.G; b += c.B; }
            // The average uses integer division: three white corners and one black corner give
            // 191,191,191, since 765 divided by 4 is 191.
            return GdiColor.FromArgb(r / corners.Length, g / corners.Length, b / corners.Length);
        }
    }
}
