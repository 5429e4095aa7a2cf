// Stand-in for the SolidWorks interop (SolidWorks.Interop.sldworks), written for flat2dxf from
// the members its code calls (see shared/solidworks-api.md, section 1). Compile-time only:
// every SolidWorks reference type is an interface, as in the real interop.
using System;

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        object ActiveDoc { get; }
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
        string RevisionNumber();
        ITaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip);
        ITaskpaneView CreateTaskpaneView3(object ImageList, string ToolTip);
        string GetCurrentLanguage();
        object GetOpenDocumentByName(string DocumentName);
        ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings);
        object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors);
        void CloseDoc(string Name);
        object GetDocuments();
        bool GetUserPreferenceToggle(int UserPreferenceValue);
        void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag);
        string GetUserPreferenceStringValue(int UserPreference);
        object NewDocument(string TemplateName, int PaperSize, double Width, double Height);
        object GetExportFileData(int FileType);
        object GetImportFileData(string FileName);
        string GetDocumentTemplate(int Mode, string TemplateName, int PaperSize, double Width, double Height);
    }

    /// <summary>
    /// The interop's SldWorks also carries a CoClass attribute, so "new SldWorks()" starts
    /// SolidWorks there; this interface has none, so that expression does not compile against the
    /// stub.
    /// </summary>
    public interface SldWorks : ISldWorks
    {
    }

    public interface IModelDoc2
    {
        // Hides object.GetType() at call sites, as the real interop member does; the compiler
        // sees nothing to hide on an interface, hence the pragma.
#pragma warning disable CS0109
        new int GetType();
#pragma warning restore CS0109
        string GetTitle();
        string GetPathName();
        bool ShowConfiguration2(string ConfigurationName);
        bool ForceRebuild3(bool TopOnly);
        void GraphicsRedraw2();
        object FirstFeature();
        ModelDocExtension Extension { get; }
        ConfigurationManager ConfigurationManager { get; }
        void ShowNamedView2(string VName, int ViewId);
        void ViewZoomtofit2();
        void ClearSelection2(bool All);
        object SelectionManager { get; }
        bool Save3(int Options, ref int Errors, ref int Warnings);
        bool SaveAs4(string Name, int Version, int Options, ref int Errors, ref int Warnings);
        object GetConfigurationNames();
        void EditDelete();
        FeatureManager FeatureManager { get; }
        void InsertSketch2(bool UpdateEditRebuild);
        SketchManager SketchManager { get; }
        object InsertNote(string Text);
        object InsertSketchPicture(string FileName);
    }

    public interface ModelDoc2 : IModelDoc2
    {
    }

    public interface PartDoc
    {
        bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile,
            object Alignment, bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object Views);
    }

    public interface AssemblyDoc
    {
        object GetComponents(bool ToplevelOnly);
    }

    public interface Component2
    {
        bool IsSuppressed();
        int Visible { get; }
        object GetModelDoc2();
        int SetSuppression2(int State);
        string ReferencedConfiguration { get; }
    }

    public interface DrawingDoc
    {
        object CreateDrawViewFromModelView3(string ModelName, string ViewName, double LocX, double LocY, double LocZ);
        object GetCurrentSheet();
        object GetViews();
        object GetFirstView();
        object GetSheetNames();
        bool ActivateSheet(string Name);
        bool ActivateView(string ViewName);
        object InsertModelAnnotations3(int Option, int Types, bool AllViews, bool DuplicateDims, bool HiddenFeatureDims, bool UsePlacementInSketch);
    }

    public interface ISheet
    {
        string GetName();
        bool SetName(string NameIn);
        void GetSize(ref double Width, ref double Height);
    }

    public interface Sheet : ISheet
    {
    }

    public interface View
    {
        object GetNextView();
        Annotation GetFirstAnnotation3();
        object GetSketch();
    }

    public interface Annotation
    {
        object GetSpecificAnnotation();
        Annotation GetNext3();
        bool SetPosition2(double X, double Y, double Z);
    }

    public interface Note
    {
        string GetText();
        bool SetText(string TextIn);
        object GetAnnotation();
    }

    public interface Feature
    {
        string GetTypeName2();
        object GetNextFeature();
        object GetDefinition();
        object GetFirstSubFeature();
        object GetNextSubFeature();
        object GetSpecificFeature2();
    }

    public interface SheetMetalFeatureData
    {
        bool AccessSelections(object TopDoc, object Component);
        double Thickness { get; }
        void ReleaseSelectionAccess();
    }

    public interface FeatureManager
    {
        Feature InsertDwgOrDxfFile2(string FileName, object ImportData);
    }

    /// <summary>
    /// This interface has no members, unlike the interop's Sketch, so here it can only be passed
    /// around or cast.
    /// </summary>
    public interface Sketch
    {
    }

    /// <summary>
    /// This interface is also empty, unlike the interop's SketchSegment; the segments returned by
    /// SketchManager can only be held as values.
    /// </summary>
    public interface SketchSegment
    {
    }

    public interface SketchManager
    {
        SketchSegment CreateLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
        SketchSegment CreateCircleByRadius(double XC, double YC, double Zc, double Radius);
        SketchSegment CreateArc(double XC, double YC, double Zc, double X1, double Y1, double Z1,
            double X2, double Y2, double Z2, short Direction);
        object InsertSketchPicture2(string FileName, bool UseTransparency);
    }

    public interface ISketchPicture
    {
        bool SetSize(double Width, double Height, bool KeepAspectRatio);
        bool SetOrigin(double X, double Y);
        void GetOrigin(ref double X, ref double Y);
        void GetSize(ref double Width, ref double Height);
    }

    public interface ModelDocExtension
    {
        /// <summary>Emulates the COM indexed property: <c>ext.CustomPropertyManager[config]</c>.</summary>
        CustomPropertyManagerIndexer CustomPropertyManager { get; }
        CustomPropertyManager get_CustomPropertyManager(string ConfigName);
        bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings);
        bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption);
    }

    /// <summary>
    /// Small indexer standing in for the COM indexed property ModelDocExtension.CustomPropertyManager
    /// (C# cannot declare indexed properties); <c>this[config]</c> is get_CustomPropertyManager(config).
    /// </summary>
    public class CustomPropertyManagerIndexer
    {
        private readonly Func<string, CustomPropertyManager> _get;

        public CustomPropertyManagerIndexer(Func<string, CustomPropertyManager> get)
        {
            _get = get ?? throw new ArgumentNullException(nameof(get));
        }

        public CustomPropertyManager this[string config] => _get(config);
    }

    public interface CustomPropertyManager
    {
        int Get5(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved);
    }

    public interface ConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
    }

    public interface Configuration
    {
        string Name { get; }
    }

    public interface ITaskpaneView
    {
        object AddControl(string ProgId, string LicenseKey);
        bool DeleteView();
    }
}
