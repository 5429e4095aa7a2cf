// Stand-in for SolidWorks (not part of the add-in): the application members that only drawings
// use: new drawings from a template, the PDF export data and reopening a saved drawing. The
// stand-in has no installation, so it knows no default drawing template.
using System;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksStandIn
{
    public partial class StandInApp
    {
        public string GetUserPreferenceStringValue(int UserPreference) => string.Empty;

        /// <summary>
        /// A drawing from an existing .drwdot template: one sheet "Sheet1" of the paper size (or
        /// the width and height for a user-defined size) with the template's title block. It
        /// becomes the active document; null for any other template.
        /// </summary>
        public object NewDocument(string TemplateName, int PaperSize, double Width, double Height)
        {
            if (string.IsNullOrWhiteSpace(TemplateName) || !File.Exists(TemplateName) ||
                !string.Equals(Path.GetExtension(TemplateName), ".drwdot", StringComparison.OrdinalIgnoreCase))
                return null;
            StandInDrawing drawing = new StandInDrawing(this, string.Empty, new SampleFile());
            StandInSheet.ResolvePaper(PaperSize, Width, Height, out double width, out double height);
            drawing.AddSheet("Sheet1", width, height, 1.0, TemplateName);
            AddDocument(drawing, true);
            return drawing;
        }

        public object GetExportFileData(int FileType) => FileType == (int)swExportDataFileType_e.swExportPdfData ? new StandInPdfData() : null;

        public object GetImportFileData(string FileName) => null;

        public string GetDocumentTemplate(int Mode, string TemplateName, int PaperSize, double Width, double Height) => string.Empty;

        /// <summary>OpenDoc6 for swDocDRAWING: the drawing at <paramref name="path"/>, or null.</summary>
        private ModelDoc2 OpenDrawing(string path)
        {
            try
            {
                return File.Exists(path) ? DrawingFile.Open(this, Path.GetFullPath(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
