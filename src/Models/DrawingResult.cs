/*
 * Collects the outcome of one drawing run: a success flag, a message, output paths, and warning
 * and error lists. The helper methods filter the text they add and can raise a manual-check flag.
 */
using System.Collections.Generic;

namespace SheetMetalDxfExporter.Models
{
    public sealed class DrawingResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        public string PdfPath { get; set; }
        public string SlddrwPath { get; set; }
        public bool RequiresManualVerification { get; set; }

        /// <summary>
        /// Drops null or blank text and exact, case-sensitive duplicates, so a repeated warning
        /// appears once.
        /// </summary>
        public void AddWarning(string message)
        {
            if (!string.IsNullOrWhiteSpace(message) && !Warnings.Contains(message)) Warnings.Add(message);
        }

        /// <summary>
        /// Sets the flag on every call, even when the resulting text is already listed. For
        /// example, detail "holes" yields "...verification - holes".
        /// </summary>
        public void AddDrawingCheckWarning(string detail)
        {
            RequiresManualVerification = true;
            string text = "DRAWING CHECK REQUIRED: Automatic dimensions require manual verification";
            if (!string.IsNullOrWhiteSpace(detail)) text += " - " + detail;
            AddWarning(text);
        }

        /// <summary>
        /// Unlike warnings, identical errors are all kept.
        /// </summary>
        public void AddError(string message)
        {
            if (!string.IsNullOrWhiteSpace(message)) Errors.Add(message);
        }
    }
}
