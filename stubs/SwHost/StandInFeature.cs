// Stand-in for SolidWorks (not part of the add-in): the feature tree of a sample document and
// the sheet-metal feature's definition.
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace SolidWorksStandIn
{
    public partial class StandInFeature : Feature
    {
        private readonly object _definition;
        private StandInFeature _next;
        private List<StandInFeature> _subFeatures = new List<StandInFeature>();
        private StandInFeature _parent;

        public StandInFeature(string name, string typeName, object definition)
        {
            Name = name;
            TypeName = typeName;
            _definition = definition;
        }

        public string Name { get; }

        public string TypeName { get; }

        /// <summary>Links the features in order (GetNextFeature) and returns the list.</summary>
        public static List<StandInFeature> Chain(List<StandInFeature> features)
        {
            for (int i = 0; i + 1 < features.Count; i++) features[i]._next = features[i + 1];
            return features;
        }

        public StandInFeature WithSubFeatures(params StandInFeature[] subFeatures)
        {
            _subFeatures = Chain(new List<StandInFeature>(subFeatures));
            foreach (StandInFeature sub in _subFeatures) sub._parent = this;
            return this;
        }

        public string GetTypeName2() => TypeName;

        public object GetNextFeature() => _parent == null ? _next : null;

        public object GetDefinition() => _definition;

        public object GetFirstSubFeature() => _subFeatures.Count > 0 ? _subFeatures[0] : null;

        public object GetNextSubFeature() => _parent != null ? _next : null;

        /// <summary>
        /// Always null in this stub; SolidWorks returns the feature's specific object, such as a
        /// Sketch for a sketch feature.
        /// </summary>
        public virtual object GetSpecificFeature2() => null;
    }

    public class StandInSheetMetalData : SheetMetalFeatureData
    {
        public StandInSheetMetalData(double thicknessMetres, double bendRadiusMetres)
        {
            Thickness = thicknessMetres;
            BendRadius = bendRadiusMetres;
        }

        public double Thickness { get; }

        public double BendRadius { get; }

        /// <summary>
        /// Always true and rolls nothing back, unlike SolidWorks.
        /// </summary>
        public bool AccessSelections(object TopDoc, object Component) => true;

        public void ReleaseSelectionAccess()
        {
        }
    }
}
