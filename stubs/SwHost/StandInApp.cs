// Stand-in for SolidWorks (not part of the add-in): the application object handed to the
// add-in's ConnectToSW. It opens the plain-text sample documents of stubs/samples and keeps the
// open documents, the active one, the add-in's task pane views and user preference toggles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksStandIn
{
    public partial class StandInApp : SldWorks
    {
        /// <summary>swFileNotFoundError.</summary>
        public const int FileNotFoundError = 2;

        private readonly List<ModelDoc2> _documents = new List<ModelDoc2>();
        private readonly Dictionary<int, bool> _toggles = new Dictionary<int, bool>();
        private ModelDoc2 _activeDoc;
        /// <summary>Documents that have had a window, most recently active last.</summary>
        private readonly List<ModelDoc2> _windows = new List<ModelDoc2>();

        public List<StandInTaskpaneView> TaskpaneViews { get; } = new List<StandInTaskpaneView>();

        /// <summary>What the add-in passed to SetAddinCallbackInfo2.</summary>
        public object AddinCallbacks { get; private set; }

        public int AddinCookie { get; private set; }

        public object ActiveDoc => _activeDoc;

        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie)
        {
            this.AddinCallbacks = AddinCallbacks;
            AddinCookie = Cookie;
            return true;
        }

        public string RevisionNumber() => "stand-in " + typeof(StandInApp).Assembly.GetName().Version;

        public ITaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip)
        {
            StandInTaskpaneView view = new StandInTaskpaneView(this, ToolTip, Bitmap);
            TaskpaneViews.Add(view);
            return view;
        }

        public ITaskpaneView CreateTaskpaneView3(object ImageList, string ToolTip) => CreateTaskpaneView2(null, ToolTip);

        public string GetCurrentLanguage() => "english";

        public object GetOpenDocumentByName(string DocumentName) => Find(DocumentName);

        /// <summary>
        /// Opens (or finds the open) document and makes it the active one. Null, with
        /// <paramref name="Errors"/> set, when the file is missing, unreadable or of another type.
        /// </summary>
        public ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
        {
            ModelDoc2 doc = Type == (int)swDocumentTypes_e.swDocDRAWING ? (Find(FileName) ?? OpenDrawing(FileName)) : LoadDocument(FileName);
            if (doc == null || doc.GetType() != Type)
            {
                Errors = FileNotFoundError;
                return null;
            }
            if (!string.IsNullOrEmpty(Configuration) && !doc.ShowConfiguration2(Configuration))
                Warnings = 1;
            AddDocument(doc, true);
            return doc;
        }

        /// <summary>Adds a document to the open ones (once) and optionally activates it.</summary>
        public void AddDocument(ModelDoc2 doc, bool activate)
        {
            if (!_documents.Contains(doc)) _documents.Add(doc);
            if (activate) Activate(doc);
        }

        /// <summary>Activates a document's window; closing the active one brings back the one before.</summary>
        private void Activate(ModelDoc2 doc)
        {
            _windows.Remove(doc);
            _windows.Add(doc);
            _activeDoc = doc;
        }

        /// <summary>
        /// The open document of that path, else the sample file read as a part (.SLDPRT) or an
        /// assembly (.SLDASM) and added to the open documents without activating it; null when
        /// the file is missing or unreadable.
        /// </summary>
        public StandInModel LoadDocument(string path)
        {
            if (Find(path) is StandInModel open) return open;
            StandInModel doc;
            try
            {
                string fullPath = Path.GetFullPath(path);
                string extension = Path.GetExtension(fullPath).ToUpperInvariant();
                if (extension == ".SLDPRT") doc = new StandInPart(this, fullPath, SampleFile.Read(fullPath));
                else if (extension == ".SLDASM") doc = new StandInAssembly(this, fullPath, SampleFile.Read(fullPath));
                else return null;
            }
            catch (Exception)
            {
                return null;
            }
            AddDocument(doc, false);
            return doc;
        }

        /// <summary>The open document whose path, file name or title is <paramref name="name"/>.</summary>
        private ModelDoc2 Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string fullPath = null;
            try { fullPath = Path.GetFullPath(name); } catch (Exception) { }
            return _documents.FirstOrDefault(d =>
                string.Equals(d.GetPathName(), fullPath, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d.GetTitle(), name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFileName(d.GetPathName()), name, StringComparison.OrdinalIgnoreCase));
        }

        public object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors)
        {
            ModelDoc2 doc = Find(Name);
            if (doc == null)
            {
                Errors = 1;
                return null;
            }
            Activate(doc);
            return doc;
        }

        public void CloseDoc(string Name)
        {
            ModelDoc2 doc = Find(Name);
            if (doc == null) return;
            _documents.Remove(doc);
            _windows.Remove(doc);
            if (_activeDoc == doc) _activeDoc = _windows.LastOrDefault();
        }

        public object GetDocuments() => _documents.Cast<object>().ToArray();

        public bool GetUserPreferenceToggle(int UserPreferenceValue) => _toggles.TryGetValue(UserPreferenceValue, out bool on) && on;

        public void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag)
        {
            _toggles[UserPreferenceValue] = OnFlag;
        }
    }
}
