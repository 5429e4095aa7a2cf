namespace SheetMetalDxfExporter
{
    /// <summary>
    /// One progress step of an export. A null StatusText keeps the current status; 0/0 steps
    /// means the assembly is still being scanned.
    /// </summary>
    public sealed class ProgressReport
    {
        public int CurrentStep { get; set; }
        public int TotalSteps { get; set; }
        public string StatusText { get; set; }
        public string LogLine { get; set; }
    }
}
