// Stand-in for SolidWorks (not part of the add-in): an assembly read from a sample .SLDASM text
// file, and its components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksStandIn
{
    public partial class StandInAssembly : StandInModel, AssemblyDoc
    {
        public StandInAssembly(StandInApp app, string path, SampleFile file)
            : base(app, path, (int)swDocumentTypes_e.swDocASSEMBLY, file)
        {
            // "component: <path relative to this file> | <configuration> | hidden suppressed lightweight"
            string folder = Path.GetDirectoryName(path) ?? string.Empty;
            foreach (string line in Sample.All("component"))
            {
                string[] fields = line.Split('|').Select(f => f.Trim()).ToArray();
                string flags = fields.Length > 2 ? fields[2].ToLowerInvariant() : string.Empty;
                Components.Add(new StandInComponent(app, Path.GetFullPath(Path.Combine(folder, fields[0])),
                    fields.Length > 1 && fields[1].Length > 0 ? fields[1] : "Default",
                    flags.Contains("suppressed"), flags.Contains("hidden"), flags.Contains("lightweight")));
            }
        }

        /// <summary>The top-level components, in file order.</summary>
        public List<StandInComponent> Components { get; } = new List<StandInComponent>();

        /// <summary>Components of every level when <paramref name="ToplevelOnly"/> is false.</summary>
        public object GetComponents(bool ToplevelOnly)
        {
            List<object> all = new List<object>();
            foreach (StandInComponent component in Components)
            {
                all.Add(component);
                if (!ToplevelOnly && component.Model is StandInAssembly sub)
                    all.AddRange((object[])sub.GetComponents(false));
            }
            return all.ToArray();
        }

        public override IEnumerable<StandInPart> PictureParts()
        {
            return Components.Where(c => !c.IsSuppressed() && c.Visible != (int)swComponentVisibilityState_e.swComponentHidden && c.Model != null)
                .SelectMany(c => c.Model.PictureParts());
        }
    }

    public class StandInComponent : Component2
    {
        private readonly StandInApp _app;
        private bool _suppressed;
        private bool _lightweight;
        private StandInModel _model;

        public StandInComponent(StandInApp app, string path, string configuration, bool suppressed, bool hidden, bool lightweight)
        {
            _app = app;
            Path = path;
            ReferencedConfiguration = configuration;
            _suppressed = suppressed;
            _lightweight = lightweight;
            Visible = (int)(hidden ? swComponentVisibilityState_e.swComponentHidden : swComponentVisibilityState_e.swComponentVisible);
        }

        public string Path { get; }

        public string ReferencedConfiguration { get; }

        public int Visible { get; }

        /// <summary>The component's document, loaded on first use (null when the file is missing).</summary>
        public StandInModel Model => _model ?? (_model = _app.LoadDocument(Path));

        public bool IsSuppressed() => _suppressed;

        /// <summary>Null while suppressed or lightweight, as in SolidWorks.</summary>
        public object GetModelDoc2() => _suppressed || _lightweight ? null : Model;

        /// <summary>Resolving loads the document; 0 (swSuppressionChangeOk), or 1 when it can't be loaded.</summary>
        public int SetSuppression2(int State)
        {
            if (State != (int)swComponentSuppressionState_e.swComponentResolved) return 1;
            if (Model == null) return 1;
            _suppressed = _lightweight = false;
            return (int)swSuppressionError_e.swSuppressionChangeOk;
        }
    }
}
