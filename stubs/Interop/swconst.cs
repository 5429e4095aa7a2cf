// Stand-in for the SolidWorks interop (SolidWorks.Interop.swconst), written for flat2dxf from
// the enum values its code uses (see shared/solidworks-api.md, section 3). Values are small
// distinct numbers except where the code depends on the real ones (noted below).
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e
    {
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3,
    }

    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent = 1,
        swOpenDocOptions_ReadOnly = 2,
    }

    public enum swRebuildOnActivation_e
    {
        swUserDecision = 0,
        swDontRebuildActiveDoc = 1,
        swRebuildActiveDoc = 2,
    }

    public enum swExportToDWG_e
    {
        swExportToDWG_ExportSheetMetal = 1,
    }

    public enum swComponentVisibilityState_e
    {
        swComponentHidden = 0,
        swComponentVisible = 1,
    }

    public enum swComponentSuppressionState_e
    {
        swComponentResolved = 1,
    }

    public enum swSuppressionError_e
    {
        swSuppressionChangeOk = 0,
    }

    public enum swStandardViews_e
    {
        swIsometricView = 1,
    }

    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 0,
    }

    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1,
    }

    public enum swUserPreferenceStringValue_e
    {
        swDefaultTemplateDrawing = 1,
    }

    // swDwgTemplateCustom must be 12: the code passes it as a paper size, interchangeably with
    // swDwgPapersUserDefined (also 12).
    public enum swDwgTemplates_e
    {
        swDwgTemplateNone = 0,
        swDwgTemplateCustom = 12,
    }

    // swDwgPapersUserDefined must be 12 (the code uses the literal 12 for it).
    public enum swDwgPaperSizes_e
    {
        swDwgPaperA1size = 1,
        swDwgPaperA2size = 2,
        swDwgPaperA3size = 3,
        swDwgPaperA4size = 4,
        swDwgPapersUserDefined = 12,
    }

    public enum swExportDataFileType_e
    {
        swExportPdfData = 1,
    }

    // Real numbers: the code also writes the literal 1 for a PDF sheets option.
    public enum swExportDataSheetsToExport_e
    {
        swExportData_ExportCurrentSheet = 1,
        swExportData_ExportAllSheets = 2,
    }

    public enum swCustomInfoType_e
    {
        swCustomInfoText = 1,
    }

    public enum swCustomPropertyAddOption_e
    {
        swCustomPropertyReplaceValue = 1,
    }

    // No named value is used: the code casts the real toggle numbers 57 (shadows) and
    // 610 (silhouette edges) to this type and back to int.
    public enum swUserPreferenceToggle_e
    {
    }
}
