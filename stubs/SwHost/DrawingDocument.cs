// Stand-in for SolidWorks (not part of the add-in): a drawing document. It keeps its sheets, the
// views placed on them from the parts' geometry, notes and model dimensions, sketch lines and
// pictures, and saves itself as a plain-text .slddrw of its own (read back by OpenDoc6) or as a
// plain PDF page per sheet (DrawingFile.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksStandIn
{
    public class StandInDrawing : StandInModel, DrawingDoc
    {
        /// <summary>The View Palette's name for the flat pattern of a sheet-metal part.</summary>
        public const string FlatPatternViewName = "Flat pattern";

        private static readonly string[] StandardViews = { "*Front", "*Back", "*Top", "*Bottom", "*Left", "*Right", "*Isometric" };
        private static int _untitledCount;
        private readonly string _untitledTitle = "Draw" + ++_untitledCount;
        private readonly List<object> _selection = new List<object>();
        private StandInView _activeView;
        private string _paletteModelPath;

        public StandInDrawing(StandInApp app, string path, SampleFile file)
            : base(app, path, (int)swDocumentTypes_e.swDocDRAWING, file)
        {
        }

        public List<StandInSheet> Sheets { get; } = new List<StandInSheet>();

        public StandInSheet CurrentSheet { get; private set; }

        /// <summary>Names new views "Drawing View1", "Drawing View2"… across the sheets.</summary>
        public int ViewCount { get; set; }

        public StandInApp Application => App;

        public override string GetTitle() => GetPathName().Length == 0 ? _untitledTitle : base.GetTitle();

        public StandInSheet AddSheet(string name, double width, double height, double scale, string formatPath)
        {
            StandInSheet sheet = new StandInSheet(this, name, width, height, scale);
            sheet.ApplyFormat(formatPath);
            Sheets.Add(sheet);
            CurrentSheet = sheet;
            _activeView = null;
            return sheet;
        }

        public StandInSheet FindSheet(string name) => Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public object GetCurrentSheet() => CurrentSheet;

        public object GetSheetNames() => Sheets.Select(s => (object)s.Name).ToArray();

        /// <summary>One array of views per sheet (the sheets themselves left out).</summary>
        public object GetViews() => Sheets.Select(s => (object)s.Views.Cast<object>().ToArray()).ToArray();

        /// <summary>The current sheet, as the view that holds its sheet-format notes.</summary>
        public object GetFirstView() => CurrentSheet?.SheetView;

        public bool ActivateSheet(string Name)
        {
            StandInSheet sheet = FindSheet(Name);
            if (sheet == null) return false;
            CurrentSheet = sheet;
            _activeView = null;
            return true;
        }

        /// <summary>A view of the current sheet; the empty name leaves no view active.</summary>
        public bool ActivateView(string ViewName)
        {
            _activeView = CurrentSheet?.Views.FirstOrDefault(v => string.Equals(v.Name, ViewName, StringComparison.OrdinalIgnoreCase));
            return _activeView != null || string.IsNullOrEmpty(ViewName);
        }

        public bool NewSheet4(string Name, int PaperSize, int TemplateIn, double Scale1, double Scale2, bool FirstAngle, string TemplateName,
            double Width, double Height, string PropertyViewName, double ZoneLeftMargin, double ZoneRightMargin, double ZoneTopMargin,
            double ZoneBottomMargin, int ZoneRow, int ZoneCol)
        {
            return NewSheet2(Name, PaperSize, TemplateIn, Scale1, Scale2, FirstAngle, TemplateName, Width, Height, PropertyViewName);
        }

        public bool NewSheet3(string Name, int PaperSize, int TemplateIn, double Scale1, double Scale2, bool FirstAngle, string TemplateName,
            double Width, double Height, string PropertyViewName, double ZoneLeftMargin, double ZoneRightMargin, double ZoneTopMargin,
            double ZoneBottomMargin)
        {
            return NewSheet2(Name, PaperSize, TemplateIn, Scale1, Scale2, FirstAngle, TemplateName, Width, Height, PropertyViewName);
        }

        /// <summary>
        /// Adds and activates a sheet; false for a taken or blank name, or a custom sheet format
        /// that does not exist. Without a custom format the sheet has no title block.
        /// </summary>
        public bool NewSheet2(string Name, int PaperSize, int TemplateIn, double Scale1, double Scale2, bool FirstAngle, string TemplateName,
            double Width, double Height, string PropertyViewName)
        {
            bool custom = TemplateIn == (int)swDwgTemplates_e.swDwgTemplateCustom;
            if (string.IsNullOrWhiteSpace(Name) || FindSheet(Name) != null || (custom && !File.Exists(TemplateName))) return false;
            StandInSheet.ResolvePaper(PaperSize, Width, Height, out double width, out double height);
            AddSheet(Name, width, height, Scale2 > 0 ? Scale1 / Scale2 : 1.0, custom ? TemplateName : null);
            return true;
        }

        /// <summary>Sets up an existing sheet: size, scale and (with a custom template) its format.</summary>
        public bool SetupSheet5(string Name, int PaperSize, int TemplateIn, double Scale1, double Scale2, bool FirstAngle, string TemplateName,
            double Width, double Height, string PropertyViewName, bool RemoveModifiedNotes)
        {
            StandInSheet sheet = FindSheet(Name);
            bool custom = TemplateIn == (int)swDwgTemplates_e.swDwgTemplateCustom;
            if (sheet == null || (custom && !File.Exists(TemplateName))) return false;
            StandInSheet.ResolvePaper(PaperSize, Width, Height, out double width, out double height);
            sheet.SetSize(PaperSize, width, height);
            sheet.Scale = Scale2 > 0 ? Scale1 / Scale2 : 1.0;
            if (custom) sheet.ApplyFormat(TemplateName);
            return true;
        }

        /// <summary>A named model view of the part (*Front, *Top, *Isometric…) centred at x, y.</summary>
        public object CreateDrawViewFromModelView3(string ModelName, string ViewName, double LocX, double LocY, double LocZ)
        {
            string orientation = StandardViews.FirstOrDefault(v => string.Equals(v, ViewName, StringComparison.OrdinalIgnoreCase));
            return orientation == null ? null : CreateView(ModelName, orientation, LocX, LocY);
        }

        public object CreateFlatPatternViewFromModelView3(string ModelName, string ConfigName, double LocX, double LocY, double LocZ, bool HideBendLines, bool FlipView)
        {
            return CreateView(ModelName, FlatPatternViewName, LocX, LocY);
        }

        public object CreateFlatPatternViewFromModelView2(string ModelName, string ConfigName, double LocX, double LocY, double LocZ, bool HideBendLines)
        {
            return CreateView(ModelName, FlatPatternViewName, LocX, LocY);
        }

        /// <summary>Fills the View Palette with the standard views, plus the flat pattern of a sheet-metal part.</summary>
        public bool GenerateViewPaletteViews(string FileName)
        {
            _paletteModelPath = App.LoadDocument(FileName) is StandInPart ? FileName : null;
            return _paletteModelPath != null;
        }

        public object DropDrawingViewFromPalette2(string PaletteViewName, double LocX, double LocY, double LocZ)
        {
            if (_paletteModelPath == null) return null;
            if (string.Equals(PaletteViewName, FlatPatternViewName, StringComparison.OrdinalIgnoreCase))
                return CreateView(_paletteModelPath, FlatPatternViewName, LocX, LocY);
            return CreateDrawViewFromModelView3(_paletteModelPath, PaletteViewName, LocX, LocY, LocZ);
        }

        /// <summary>
        /// Null when the model is not a part, its geometry shows nothing from that side, or a flat
        /// pattern is asked of a part that is not sheet metal.
        /// </summary>
        private StandInView CreateView(string modelPath, string orientation, double x, double y)
        {
            StandInPart part = App.LoadDocument(modelPath) as StandInPart;
            if (CurrentSheet == null || part == null || (orientation == FlatPatternViewName && part.SheetMetal == null)) return null;
            StandInView view = new StandInView(CurrentSheet, "Drawing View" + (ViewCount + 1), orientation, part.GetPathName(), part)
            {
                X = x,
                Y = y,
                ScaleDecimal = CurrentSheet.Scale,
                ReferencedConfiguration = part.ActiveConfigurationName
            };
            if (view.ModelSize().Any(size => size <= 0)) return null;
            ViewCount++;
            CurrentSheet.Views.Add(view);
            return view;
        }

        /// <summary>A note at the origin of the active view, or of the sheet when no view is active.</summary>
        public override object InsertNote(string Text) => AddNote(StandInNote.NoteKind, Text, 0, 0, StandInNote.DefaultHeight);

        public object CreateText2(string TextString, double TextX, double TextY, double TextZ, double TextHeight, double TextAngle)
        {
            return AddNote(StandInNote.NoteKind, TextString, TextX, TextY, TextHeight);
        }

        private StandInNote AddNote(string kind, string text, double x, double y, double height)
        {
            StandInView owner = _activeView ?? CurrentSheet?.SheetView;
            return owner?.AddNote(kind, text, x, y, height);
        }

        /// <summary>
        /// The overall model dimensions of the selected views (of every view of the current sheet
        /// with <paramref name="AllViews"/>); the isometric view takes none.
        /// </summary>
        public object InsertModelAnnotations3(int Option, int Types, bool AllViews, bool DuplicateDims, bool HiddenFeatureDims, bool UsePlacementInSketch)
        {
            List<object> inserted = new List<object>();
            IEnumerable<StandInView> views = AllViews ? CurrentSheet.Views : _selection.OfType<StandInView>();
            foreach (StandInView view in views.Where(v => v.Part != null && v.Orientation != "*Isometric").ToList())
            {
                double[] size = view.ModelSize();
                double[] outline = view.GetOutline();
                inserted.Add(view.AddNote(StandInNote.DimensionKind, Mm(size[0]), (outline[0] + outline[2]) / 2, outline[1] - 0.004, StandInNote.DefaultHeight));
                inserted.Add(view.AddNote(StandInNote.DimensionKind, Mm(size[1]), outline[0] - 0.012, (outline[1] + outline[3]) / 2, StandInNote.DefaultHeight));
            }
            return inserted.ToArray();
        }

        /// <summary>Late-bound: the same overall dimensions for the selected views; 0 when any were added.</summary>
        public int AutoDimension(int EntitiesToDimension, int HorizontalScheme, int HorizontalPlacement, int VerticalScheme, int VerticalPlacement)
        {
            return ((object[])InsertModelAnnotations3(0, 0, false, false, false, true)).Length > 0 ? 0 : 1;
        }

        /// <summary>Late-bound: a callout of the holes the selected view shows, at x, y; null when it shows none.</summary>
        public object InsertHoleCallout2(int Option, double X, double Y, double Z)
        {
            StandInView view = _selection.OfType<StandInView>().FirstOrDefault();
            if (view?.Part == null || view.Part.Holes.Count == 0 || !view.ShowsFlatFace) return null;
            string text = string.Join("\r\n", view.Part.Holes.GroupBy(h => h[2]).Select(g => g.Count() + "x Ø" + Mm(g.Key)));
            return view.AddNote(StandInNote.NoteKind, text, X, Y, StandInNote.DefaultHeight);
        }

        /// <summary>Reflection-called: a note at the middle of each bend line of the selected flat-pattern views.</summary>
        public bool InsertBendNotes()
        {
            bool any = false;
            foreach (StandInView view in _selection.OfType<StandInView>().Where(v => v.IsFlatPattern && v.Part != null))
            {
                foreach (StandInPart.Bend bend in view.Part.Bends)
                {
                    double[] at = view.ToSheet((bend.Line[0] + bend.Line[2]) / 2, (bend.Line[1] + bend.Line[3]) / 2);
                    view.AddNote(StandInNote.NoteKind, (bend.Up ? "UP" : "DOWN") + " 90° R" + Mm(view.Part.SheetMetal.BendRadius * 1000), at[0], at[1], StandInNote.DefaultHeight);
                    any = true;
                }
            }
            return any;
        }

        public override void ClearSelection2(bool All)
        {
            _selection.Clear();
        }

        /// <summary>Selects a view of the current sheet by name ("DRAWINGVIEW"); other types are not selectable here.</summary>
        public override bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption)
        {
            StandInView view = CurrentSheet?.Views.FirstOrDefault(v => string.Equals(v.Name, Name, StringComparison.OrdinalIgnoreCase));
            return string.Equals(Type, "DRAWINGVIEW", StringComparison.OrdinalIgnoreCase) && Select(view, Append);
        }

        public bool Select(object item, bool append)
        {
            if (item == null) return false;
            if (!append) _selection.Clear();
            if (!_selection.Contains(item)) _selection.Add(item);
            return true;
        }

        /// <summary>Deletes the selected views.</summary>
        public override void EditDelete()
        {
            foreach (StandInView view in _selection.OfType<StandInView>()) view.Sheet.Views.Remove(view);
            _selection.Clear();
        }

        /// <summary>Sketch mode on or off; sketch entities go on the current sheet either way.</summary>
        public bool SketchActive { get; private set; }

        public override void InsertSketch2(bool UpdateEditRebuild)
        {
            SketchActive = !SketchActive;
        }

        public override SketchManager SketchManager => new StandInSketchManager(this);

        public override object InsertSketchPicture(string FileName) => new StandInSketchManager(this).InsertSketchPicture2(FileName, false);

        public override bool Save3(int Options, ref int Errors, ref int Warnings)
        {
            if (GetPathName().Length > 0 && SaveTo(GetPathName(), null)) return true;
            Errors = 1;
            return false;
        }

        public override bool SaveAs4(string Name, int Version, int Options, ref int Errors, ref int Warnings)
        {
            if (SaveTo(Name, null)) return true;
            Errors = 1;
            return false;
        }

        /// <summary>.slddrw: the drawing itself, which then takes that path; .pdf: one page per sheet (or the current one).</summary>
        public override bool SaveTo(string path, object exportData)
        {
            string extension = Path.GetExtension(path).ToUpperInvariant();
            if (extension == ".SLDDRW")
            {
                File.WriteAllText(path, DrawingFile.Write(this));
                SetPathName(Path.GetFullPath(path));
                return true;
            }
            if (extension != ".PDF") return base.SaveTo(path, exportData);
            bool currentOnly = (exportData as StandInPdfData)?.SheetsOption == (int)swExportDataSheetsToExport_e.swExportData_ExportCurrentSheet;
            DrawingFile.WritePdf(path, currentOnly ? new List<StandInSheet> { CurrentSheet } : Sheets);
            return true;
        }

        public static string Mm(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
