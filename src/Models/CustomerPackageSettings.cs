/*
 * Holds the options for building a customer package zip: which kinds of output go in and how the
 * archive is named.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class CustomerPackageSettings
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Unset, this defaults to OutputsOnly, the enum's zero value.
        /// </summary>
        public PackageMode PackageMode { get; set; }
        public bool IncludeDxf { get; set; } = true;
        public bool IncludePdf { get; set; } = true;
        public bool IncludeSheetFormat { get; set; } = true;
        public bool IncludePreview { get; set; } = true;
        public bool IncludeReports { get; set; } = true;
        public bool IncludeReadme { get; set; } = true;
        public bool IncludeMetadata { get; set; } = true;
        /// <summary>
        /// Unlike the other Include flags this defaults to false, so the active source file stays
        /// out unless turned on.
        /// </summary>
        public bool IncludeActiveSourceFile { get; set; }
        public bool WarnBeforeIncludingSource { get; set; } = true;
        /// <summary>
        /// The default keeps {SourceBaseName} and {Revision} placeholders as literal text; this
        /// class does no substitution.
        /// </summary>
        public string ZipFileNamePattern { get; set; } = "{SourceBaseName}_{Revision}_Package.zip";
    }
}
