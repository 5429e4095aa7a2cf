// Stand-in for SolidWorks (not part of the add-in): the sheets of a stand-in drawing, their
// views (whose outlines come from the part's geometry and the view scale), notes and dimensions,
// sketch entities and pictures, and the PDF export data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksStandIn
{
    public class StandInSheet : Sheet
    {
        /// <summary>
        /// The notes of the stand-in's sheet format (title block), as SolidWorks' default formats
        /// carry them; a sheet made with a format file or drawing template gets them, bottom right.
        /// </summary>
        public static readonly string[] TitleBlockNotes =
        {
            "TITLE:", "DWG NO.", "REVISION", "SCALE:1:1", "WEIGHT:", "FINISH:", "MATERIAL:", "Material <not specified>",
            "NAME", "SIGNATURE", "DATE", "DRAWN", "CHK'D", "APPV'D", "MFG", "Q.A",
            "UNLESS OTHERWISE SPECIFIED:\r\nDIMENSIONS ARE IN MILLIMETERS\r\nSURFACE FINISH:\r\nTOLERANCES:\r\n   LINEAR:\r\n   ANGULAR:",
            "DEBURR AND\r\nBREAK SHARP\r\nEDGES", "DIMENSIONS ARE IN MILLIMETRES - DO NOT SCALE DRAWING"
        };

        public StandInSheet(StandInDrawing drawing, string name, double width, double height, double scale)
        {
            Drawing = drawing;
            Name = name;
            Width = width;
            Height = height;
            Scale = scale;
            SheetView = new StandInView(this, name, null, null, null);
        }

        public StandInDrawing Drawing { get; }

        public string Name { get; private set; }

        public double Width { get; private set; }

        public double Height { get; private set; }

        public double Scale { get; set; }

        public string FormatPath { get; set; } = string.Empty;

        /// <summary>The sheet itself, first in the GetFirstView/GetNextView chain; it holds the sheet's notes.</summary>
        public StandInView SheetView { get; }

        public List<StandInView> Views { get; } = new List<StandInView>();

        /// <summary>Sketch entities as polylines, sheet meters ({x1, y1, x2, y2, …}).</summary>
        public List<double[]> Segments { get; } = new List<double[]>();

        public List<StandInSketchPicture> Pictures { get; } = new List<StandInSketchPicture>();

        /// <summary>Replaces the title-block notes of the former format with those of the new one (none without a format).</summary>
        public void ApplyFormat(string formatPath)
        {
            FormatPath = formatPath ?? string.Empty;
            SheetView.Notes.RemoveAll(n => n.Kind == StandInNote.FormatKind);
            if (FormatPath.Length == 0) return;
            // Four columns of one-line fields, then the two blocks of lines and the unit note under them.
            for (int i = 0; i < TitleBlockNotes.Length; i++)
            {
                double x = i < 16 ? Width - 0.19 + i % 4 * 0.045 : i == 17 ? Width - 0.1 : Width - 0.19;
                SheetView.AddNote(StandInNote.FormatKind, TitleBlockNotes[i], x, i < 16 ? 0.075 - i / 4 * 0.009 : i < 18 ? 0.039 : 0.018, 0.0025);
            }
        }

        /// <summary>Standard ISO sizes for A1–A4 (landscape), else the width and height given.</summary>
        public static void ResolvePaper(int paper, double width, double height, out double w, out double h)
        {
            switch (paper)
            {
                case (int)swDwgPaperSizes_e.swDwgPaperA1size: w = 0.841; h = 0.594; break;
                case (int)swDwgPaperSizes_e.swDwgPaperA2size: w = 0.594; h = 0.420; break;
                case (int)swDwgPaperSizes_e.swDwgPaperA3size: w = 0.420; h = 0.297; break;
                case (int)swDwgPaperSizes_e.swDwgPaperA4size: w = 0.297; h = 0.210; break;
                default: w = width; h = height; break;
            }
        }

        public string GetName() => Name;

        /// <summary>False when another sheet has the name.</summary>
        public bool SetName(string NameIn)
        {
            if (string.IsNullOrWhiteSpace(NameIn) || Drawing.Sheets.Any(s => s != this && string.Equals(s.Name, NameIn, StringComparison.OrdinalIgnoreCase))) return false;
            Name = SheetView.Name = NameIn;
            return true;
        }

        public void GetSize(ref double Width, ref double Height)
        {
            Width = this.Width;
            Height = this.Height;
        }

        /// <summary>Late-bound.</summary>
        public bool SetSize(int PaperSize, double Width, double Height)
        {
            ResolvePaper(PaperSize, Width, Height, out double w, out double h);
            if (w <= 0 || h <= 0) return false;
            this.Width = w;
            this.Height = h;
            return true;
        }

        /// <summary>Late-bound: the sheet format file.</summary>
        public string GetTemplateName() => FormatPath;
    }

    public class StandInView : View
    {
        public StandInView(StandInSheet sheet, string name, string orientation, string modelPath, StandInPart part)
        {
            Sheet = sheet;
            Name = name;
            Orientation = orientation;
            ModelPath = modelPath ?? string.Empty;
            Part = part;
        }

        public StandInSheet Sheet { get; }

        public string Name { get; set; }

        /// <summary>"*Front"… or the flat pattern; null for the sheet's own view.</summary>
        public string Orientation { get; }

        public string ModelPath { get; }

        /// <summary>Null when the referenced part could not be loaded.</summary>
        public StandInPart Part { get; }

        public bool IsFlatPattern => Orientation == StandInDrawing.FlatPatternViewName;

        /// <summary>The flat face shows in the flat pattern and from the top or bottom.</summary>
        public bool ShowsFlatFace => IsFlatPattern || Orientation == "*Top" || Orientation == "*Bottom";

        public List<StandInNote> Notes { get; } = new List<StandInNote>();

        /// <summary>Centre of the view on the sheet, meters.</summary>
        public double X { get; set; }

        public double Y { get; set; }

        public double ScaleDecimal { get; set; } = 1.0;

        public bool UseSheetScale { get; set; }

        public bool UseParentScale { get; set; }

        public string ReferencedConfiguration { get; set; }

        public bool ShowSheetMetalBendNotes { get; set; }

        public double[] Position
        {
            get => new[] { X, Y };
            set
            {
                X = value[0];
                Y = value[1];
            }
        }

        public void SetPosition(double X, double Y)
        {
            this.X = X;
            this.Y = Y;
        }

        public string GetName2() => Name;

        public bool Select(bool Append) => Sheet.Drawing.Select(this, Append);

        public bool SelectEntity(bool Append) => Select(Append);

        /// <summary>[xmin, ymin, xmax, ymax] on the sheet: the model's extent in this view times the scale.</summary>
        public double[] GetOutline()
        {
            double[] size = ModelSize();
            double w = size[0] / 1000 * ScaleDecimal, h = size[1] / 1000 * ScaleDecimal;
            return new[] { X - w / 2, Y - h / 2, X + w / 2, Y + h / 2 };
        }

        /// <summary>
        /// Width and height (mm) of the part as this view shows it: the flat pattern's outline, or
        /// the formed part's box seen from the named side; the isometric view shows the box's
        /// three edges at 30°.
        /// </summary>
        public double[] ModelSize()
        {
            if (Part == null || Part.Outline.Count < 3) return new double[2];
            if (IsFlatPattern) return new[] { Extent(Part.Outline, 0), Extent(Part.Outline, 1) };
            double[] box = FormedBox(Part);
            switch (Orientation)
            {
                case "*Top":
                case "*Bottom": return new[] { box[0], box[1] };
                case "*Left":
                case "*Right": return new[] { box[1], box[2] };
                case "*Isometric": return new[] { (box[0] + box[1]) * Math.Cos(Math.PI / 6), box[2] + (box[0] + box[1]) * Math.Sin(Math.PI / 6) };
                default: return new[] { box[0], box[2] };
            }
        }

        /// <summary>A point of the flat pattern (mm) on the sheet, for a flat-pattern view.</summary>
        public double[] ToSheet(double x, double y)
        {
            double cx = (Part.Outline.Min(p => p[0]) + Part.Outline.Max(p => p[0])) / 2, cy = (Part.Outline.Min(p => p[1]) + Part.Outline.Max(p => p[1])) / 2;
            return new[] { X + (x - cx) / 1000 * ScaleDecimal, Y + (y - cy) / 1000 * ScaleDecimal };
        }

        /// <summary>
        /// Width, depth and height (mm) of the formed part: each bend line folds what lies beyond
        /// it by 90°, up or down, and the widest strip between bend lines stays flat.
        /// </summary>
        public static double[] FormedBox(StandInPart part)
        {
            double[] flat = new double[2];
            double up = 0, down = 0;
            for (int axis = 0; axis < 2; axis++)
            {
                double min = part.Outline.Min(p => p[axis]), max = part.Outline.Max(p => p[axis]);
                // Bend lines across this axis, at their position along it.
                var bends = part.Bends.Where(b => Math.Abs(b.Line[axis] - b.Line[axis + 2]) < Math.Abs(b.Line[1 - axis] - b.Line[3 - axis]))
                    .Select(b => new { At = (b.Line[axis] + b.Line[axis + 2]) / 2, b.Up }).OrderBy(b => b.At).ToList();
                List<double> edges = new[] { min }.Concat(bends.Select(b => b.At)).Concat(new[] { max }).ToList();
                int flatStrip = Enumerable.Range(0, edges.Count - 1).OrderByDescending(i => edges[i + 1] - edges[i]).First();
                flat[axis] = edges[flatStrip + 1] - edges[flatStrip];
                if (flatStrip > 0)
                {
                    if (bends[flatStrip - 1].Up) up = Math.Max(up, edges[flatStrip] - min);
                    else down = Math.Max(down, edges[flatStrip] - min);
                }
                if (flatStrip < bends.Count)
                {
                    if (bends[flatStrip].Up) up = Math.Max(up, max - edges[flatStrip + 1]);
                    else down = Math.Max(down, max - edges[flatStrip + 1]);
                }
            }
            double thickness = part.SheetMetal != null ? part.SheetMetal.Thickness * 1000 : 0;
            return new[] { flat[0], flat[1], up + down + thickness };
        }

        private static double Extent(List<double[]> points, int axis) => points.Max(p => p[axis]) - points.Min(p => p[axis]);

        /// <summary>The next view of the sheet (after the sheet's own view, its first).</summary>
        public object GetNextView()
        {
            if (Orientation == null) return Sheet.Views.FirstOrDefault();
            int index = Sheet.Views.IndexOf(this);
            return index < 0 ? null : Sheet.Views.ElementAtOrDefault(index + 1);
        }

        public Annotation GetFirstAnnotation3() => Notes.FirstOrDefault();

        public object GetSketch() => null;

        public StandInNote AddNote(string kind, string text, double x, double y, double height)
        {
            StandInNote note = new StandInNote(this, kind, text ?? string.Empty) { X = x, Y = y, CharHeight = height };
            Notes.Add(note);
            return note;
        }
    }

    /// <summary>A note, title-block note or dimension: its own annotation, placed by its upper-left corner.</summary>
    public class StandInNote : Note, Annotation
    {
        public const string NoteKind = "note", FormatKind = "format", DimensionKind = "dimension";
        public const double DefaultHeight = 0.0035;

        public StandInNote(StandInView owner, string kind, string text)
        {
            Owner = owner;
            Kind = kind;
            Text = text;
        }

        public StandInView Owner { get; }

        public string Kind { get; }

        public string Text { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>Text height, meters.</summary>
        public double CharHeight { get; set; }

        public int Color { get; set; }

        public string GetText() => Text;

        public bool SetText(string TextIn)
        {
            Text = TextIn ?? string.Empty;
            return true;
        }

        public object GetAnnotation() => this;

        public object GetSpecificAnnotation() => this;

        public Annotation GetNext3()
        {
            int index = Owner.Notes.IndexOf(this);
            return index < 0 ? null : Owner.Notes.ElementAtOrDefault(index + 1);
        }

        public bool SetPosition2(double X, double Y, double Z)
        {
            this.X = X;
            this.Y = Y;
            return true;
        }

        /// <summary>Late-bound: the one text format of the note.</summary>
        public object GetTextFormat(int Index) => new StandInTextFormat { CharHeight = CharHeight };

        public bool SetTextFormat(int Index, bool UseDoc, object TextFormat)
        {
            if (!(TextFormat is StandInTextFormat format) || format.CharHeight <= 0) return false;
            CharHeight = format.CharHeight;
            return true;
        }

        public bool SetColor(int Color)
        {
            this.Color = Color;
            return true;
        }
    }

    public class StandInTextFormat
    {
        public double CharHeight { get; set; }
    }

    /// <summary>The PDF export data (GetExportFileData): all sheets unless SheetsOption asks for the current one.</summary>
    public class StandInPdfData
    {
        public bool ViewPdfAfterSaving { get; set; }

        public bool ExportAs3D { get; set; }

        public int SheetsOption { get; set; } = (int)swExportDataSheetsToExport_e.swExportData_ExportAllSheets;

        public bool SetSheets(int Which, object Sheets)
        {
            SheetsOption = Which;
            return true;
        }
    }

    /// <summary>Sketch entities go on the drawing's current sheet as polylines.</summary>
    public class StandInSketchManager : SketchManager
    {
        private readonly StandInDrawing _drawing;

        public StandInSketchManager(StandInDrawing drawing)
        {
            _drawing = drawing;
        }

        public SketchSegment CreateLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2) => Add(new[] { X1, Y1, X2, Y2 });

        public SketchSegment CreateCircleByRadius(double XC, double YC, double Zc, double Radius) => Arc(XC, YC, Radius, 0, 2 * Math.PI);

        /// <summary>Counterclockwise from the start point to the end point for a positive direction.</summary>
        public SketchSegment CreateArc(double XC, double YC, double Zc, double X1, double Y1, double Z1, double X2, double Y2, double Z2, short Direction)
        {
            double start = Math.Atan2(Y1 - YC, X1 - XC), end = Math.Atan2(Y2 - YC, X2 - XC);
            double sweep = Direction > 0 ? end - start : start - end;
            if (sweep <= 0) sweep += 2 * Math.PI;
            return Arc(XC, YC, Math.Sqrt((X1 - XC) * (X1 - XC) + (Y1 - YC) * (Y1 - YC)), start, Direction > 0 ? sweep : -sweep);
        }

        private SketchSegment Arc(double xc, double yc, double radius, double start, double sweep)
        {
            const int steps = 24;
            double[] points = new double[2 * (steps + 1)];
            for (int i = 0; i <= steps; i++)
            {
                points[2 * i] = xc + radius * Math.Cos(start + sweep * i / steps);
                points[2 * i + 1] = yc + radius * Math.Sin(start + sweep * i / steps);
            }
            return Add(points);
        }

        private SketchSegment Add(double[] points)
        {
            if (_drawing.CurrentSheet == null) return null;
            _drawing.CurrentSheet.Segments.Add(points);
            return new StandInSketchSegment();
        }

        /// <summary>A picture of the image file at the sheet origin, 0.1 m wide; null when the file is missing.</summary>
        public object InsertSketchPicture2(string FileName, bool UseTransparency)
        {
            if (_drawing.CurrentSheet == null || !File.Exists(FileName)) return null;
            StandInSketchPicture picture = new StandInSketchPicture { FileName = FileName, Width = 0.1, Height = 0.1 };
            _drawing.CurrentSheet.Pictures.Add(picture);
            return picture;
        }
    }

    public class StandInSketchSegment : SketchSegment
    {
    }

    public class StandInSketchPicture : ISketchPicture
    {
        public string FileName { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public bool SetSize(double Width, double Height, bool KeepAspectRatio)
        {
            if (Width <= 0 || Height <= 0) return false;
            this.Width = Width;
            this.Height = Height;
            return true;
        }

        public bool SetOrigin(double X, double Y)
        {
            this.X = X;
            this.Y = Y;
            return true;
        }

        public void GetOrigin(ref double X, ref double Y)
        {
            X = this.X;
            Y = this.Y;
        }

        public void GetSize(ref double Width, ref double Height)
        {
            Width = this.Width;
            Height = this.Height;
        }
    }
}
