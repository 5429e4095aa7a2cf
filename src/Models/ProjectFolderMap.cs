/*
 * Holds resolved folder paths for one job: the root, the nested customer, project, base-name and
 * revision levels, and one folder for each kind of output.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class ProjectFolderMap
    {
        public string Root { get; set; }
        public string CustomerFolder { get; set; }
        public string ProjectFolder { get; set; }
        public string SourceBaseNameFolder { get; set; }
        public string RevisionFolder { get; set; }
        /// <summary>
        /// These are only stored strings; nothing here creates the folders or checks that they
        /// exist or sit under Root.
        /// </summary>
        public string SourceLink { get; set; }
        public string Dxf { get; set; }
        public string Pdf { get; set; }
        public string Step { get; set; }
        public string SolidWorks { get; set; }
        public string SheetFormats { get; set; }
        public string Preview { get; set; }
        public string Reports { get; set; }
        public string Logs { get; set; }
        public string Archive { get; set; }
        public string SourceCopy { get; set; }
    }
}
