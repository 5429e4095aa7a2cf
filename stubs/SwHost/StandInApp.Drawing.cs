// Stand-in for SolidWorks (not part of the add-in): the application members that only drawings
// use. Placeholders here; the drawing stand-in (issue 7) owns this file.
using SolidWorks.Interop.sldworks;

namespace SolidWorksStandIn
{
    public partial class StandInApp
    {
        public string GetUserPreferenceStringValue(int UserPreference) => string.Empty;

        public object NewDocument(string TemplateName, int PaperSize, double Width, double Height) => null;

        public object GetExportFileData(int FileType) => null;

        public object GetImportFileData(string FileName) => null;

        public string GetDocumentTemplate(int Mode, string TemplateName, int PaperSize, double Width, double Height) => string.Empty;

        /// <summary>OpenDoc6 for swDocDRAWING: the drawing at <paramref name="path"/>, or null.</summary>
        private ModelDoc2 OpenDrawing(string path) => null;
    }
}
