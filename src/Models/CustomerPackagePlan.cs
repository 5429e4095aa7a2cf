using System.Collections.Generic;

namespace SheetMetalDxfExporter.Models
{
    /// <summary>
    /// What CustomerPackageBuilder plans to put into one customer ZIP, with the problems found
    /// while planning.
    /// </summary>
    public sealed class CustomerPackagePlan
    {
        public PackageMode PackageMode { get; set; }
        public string ZipOutputPath { get; set; }
        public List<CustomerPackageFile> Files { get; set; } = new List<CustomerPackageFile>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    public sealed class CustomerPackageResult
    {
        public bool Success { get; set; }
        public string ZipPath { get; set; }
        public int FilesIncluded { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// One file an export wrote; FileName is the bare name used inside the ZIP.
    /// </summary>
    public sealed class GeneratedOutputFile
    {
        public OutputFileType Type { get; set; }
        public string Path { get; set; }
        public string FileName { get; set; }
    }

    public sealed class SourceShortcutResult
    {
        public bool Success { get; set; }
        public string ShortcutPath { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class SourceTextReferenceResult
    {
        public bool Success { get; set; }
        public string TextPath { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }
}
