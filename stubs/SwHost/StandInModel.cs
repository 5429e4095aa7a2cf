// Stand-in for SolidWorks (not part of the add-in): a document (ModelDoc2) read from a
// plain-text sample file. Parts and assemblies derive from it; a drawing can too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorksStandIn
{
    public partial class StandInModel : ModelDoc2
    {
        protected readonly StandInApp App;
        protected readonly SampleFile Sample;
        private readonly int _type;
        private string _path;
        private string _activeConfiguration;
        private List<StandInFeature> _features;

        /// <summary>Custom properties per configuration; "" holds the file-level ones.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> Properties =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public readonly List<string> Configurations = new List<string>();

        public StandInModel(StandInApp app, string path, int type, SampleFile file)
        {
            App = app;
            _path = path ?? string.Empty;
            _type = type;
            Sample = file ?? new SampleFile();
            Configurations.AddRange(Sample.All("configuration"));
            if (Configurations.Count == 0) Configurations.Add("Default");
            _activeConfiguration = Configurations[0];
            // "property: Material = S235JR" is file-level, "property Long: Description = x" is
            // specific to the configuration "Long".
            foreach (KeyValuePair<string, string> line in Sample.Lines)
            {
                if (!line.Key.StartsWith("property", StringComparison.OrdinalIgnoreCase)) continue;
                int eq = line.Value.IndexOf('=');
                if (eq <= 0) continue;
                PropertiesOf(line.Key.Substring("property".Length).Trim())[line.Value.Substring(0, eq).Trim()] = line.Value.Substring(eq + 1).Trim();
            }
            Extension = new StandInExtension(this);
            ConfigurationManager = new StandInConfigurationManager(this);
        }

        public Dictionary<string, string> PropertiesOf(string config)
        {
            config = config ?? string.Empty;
            if (!Properties.TryGetValue(config, out Dictionary<string, string> props))
                Properties[config] = props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return props;
        }

        public string ActiveConfigurationName => _activeConfiguration;

        /// <summary>The feature tree; built once from the file by <see cref="BuildFeatures"/>.</summary>
        public List<StandInFeature> Features => _features ?? (_features = StandInFeature.Chain(BuildFeatures()));

        protected virtual List<StandInFeature> BuildFeatures()
        {
            return new List<StandInFeature> { new StandInFeature("Origin", "OriginProfileFeature", null) };
        }

        /// <summary>Sets the path of a document saved under a new name.</summary>
        protected void SetPathName(string path)
        {
            _path = path ?? string.Empty;
        }

        public new int GetType() => _type;

        public virtual string GetTitle() => _path.Length == 0 ? "Untitled" : Path.GetFileName(_path);

        public string GetPathName() => _path;

        public bool ShowConfiguration2(string ConfigurationName)
        {
            string found = Configurations.FirstOrDefault(c => string.Equals(c, ConfigurationName, StringComparison.OrdinalIgnoreCase));
            if (found == null) return false;
            _activeConfiguration = found;
            return true;
        }

        public bool ForceRebuild3(bool TopOnly) => true;

        public void GraphicsRedraw2()
        {
        }

        public object FirstFeature() => Features.FirstOrDefault();

        public ModelDocExtension Extension { get; }

        public ConfigurationManager ConfigurationManager { get; }

        /// <summary>The last named view shown (the picture written by SaveAs does not depend on it).</summary>
        public string ViewName { get; private set; } = "*Front";

        public void ShowNamedView2(string VName, int ViewId)
        {
            ViewName = VName;
        }

        public void ViewZoomtofit2()
        {
        }

        public object GetConfigurationNames() => Configurations.Cast<object>().ToArray();

        /// <summary>Late-bound (ModelDoc2.GetSwApp through IDispatch).</summary>
        public object GetSwApp() => App;

        /// <summary>Late-bound (a PartDoc member reached through the document): the "material:" line.</summary>
        public string GetMaterialPropertyName2(string ConfigName, out string Database)
        {
            string material = Sample.First("material") ?? string.Empty;
            Database = material.Length == 0 ? string.Empty : "stand-in materials";
            return material;
        }

        /// <summary>
        /// Extension.SaveAs: writes the document to <paramref name="path"/> by its extension.
        /// The model itself writes only pictures (.png); a drawing adds its own formats.
        /// </summary>
        public virtual bool SaveTo(string path, object exportData)
        {
            if (!string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)) return false;
            StandInPicture.Save(this, path);
            return true;
        }

        /// <summary>The flat outlines this document shows in a picture, with their offsets (mm).</summary>
        public virtual IEnumerable<StandInPart> PictureParts() => Enumerable.Empty<StandInPart>();
    }
}
