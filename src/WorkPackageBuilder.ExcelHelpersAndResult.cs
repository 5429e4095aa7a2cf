/*
 * Helpers for a work-package build: picking a usable PNG path, packing RGB into an OLE color
 * value, releasing COM objects, and a result holder for the produced file paths.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace SheetMetalDxfExporter
{
    internal static partial class WorkPackageBuilder
    {
        /// <summary>
        /// Returns the path unchanged only when it names an existing file with a .png extension in
        /// any letter case, so "logo.PNG" passes, while a missing file or "logo.jpg" yields an
        /// empty string.
        /// </summary>
        private static string GetValidPng(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return string.Empty;
            }

            if (!string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return path;
        }

        /// <summary>
        /// Example: r=255, g=128, b=0 gives 255 + 128*256 = 33023.
        /// </summary>
        private static int ColorToOle(int r, int g, int b)
        {
            // OLE colors keep red in the low byte, then green, then blue.
            return r | g << 8 | b << 16;
        }

        /// <summary>
        /// Skips null and non-COM objects, and swallows any exception from the release so a failed
        /// release does not stop the caller.
        /// </summary>
        private static void ReleaseCom(object o)
        {
            try
            {
                if (o != null && Marshal.IsComObject(o))
                {
                    Marshal.ReleaseComObject(o);
                }
            }
            catch
            {
            }
        }

        public sealed class Result
        {
            public string ZipPath { get; set; }
            /// <summary>
            /// Getter-only and created once, so callers add paths to this list rather than
            /// replacing it.
            /// </summary>
            public List<string> MaterialPdfPaths { get; } = new List<string>();
            public string QualityReportPath { get; set; }
        }
    }
}
