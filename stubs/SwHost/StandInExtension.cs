// Stand-in for SolidWorks (not part of the add-in): a document's extension, custom properties
// and configurations.
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace SolidWorksStandIn
{
    public partial class StandInExtension : ModelDocExtension
    {
        /// <summary>
        /// Only the constructor, CustomPropertyManager, SaveAs and SelectByID2 are given bodies
        /// here. In SaveAs, Version and Options are ignored, and any failure reports Errors as 1
        /// and leaves Warnings unchanged.
        /// </summary>
        public StandInExtension(StandInModel model)
        {
            Model = model;
            CustomPropertyManager = new CustomPropertyManagerIndexer(get_CustomPropertyManager);
        }

        public StandInModel Model { get; }

        public CustomPropertyManagerIndexer CustomPropertyManager { get; }

        public CustomPropertyManager get_CustomPropertyManager(string ConfigName)
        {
            return new StandInPropertyManager(Model.PropertiesOf(ConfigName));
        }

        public bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings)
        {
            try
            {
                if (Model.SaveTo(Name, ExportData)) return true;
            }
            catch (Exception)
            {
            }
            Errors = 1;
            return false;
        }

        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption)
        {
            return Model.SelectByID2(Name, Type, X, Y, Z, Append, Mark, Callout, SelectOption);
        }
    }

    /// <summary>The custom properties of one configuration (or of the file, for "").</summary>
    public class StandInPropertyManager : CustomPropertyManager
    {
        private readonly Dictionary<string, string> _properties;

        public StandInPropertyManager(Dictionary<string, string> properties)
        {
            _properties = properties;
        }

        /// <summary>0 when the property is missing, 2 (resolved value) otherwise.</summary>
        public int Get5(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved)
        {
            WasResolved = _properties.TryGetValue(FieldName ?? string.Empty, out ValOut);
            ValOut = ValOut ?? string.Empty;
            // UseCached is ignored and the resolved value is the stored text itself, whereas
            // SolidWorks evaluates linked or computed values into ResolvedValOut.
            ResolvedValOut = ValOut;
            return WasResolved ? 2 : 0;
        }

        /// <summary>Late-bound.</summary>
        public int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved, out bool LinkToProperty)
        {
            // Always false here, even for a value that refers to another property.
            LinkToProperty = false;
            return Get5(FieldName, UseCached, out ValOut, out ResolvedValOut, out WasResolved);
        }

        /// <summary>Late-bound: adds the property, or replaces its value (the only option the add-in passes).</summary>
        public int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting)
        {
            // FieldType and OverwriteExisting are ignored, so an existing value is always
            // replaced; SolidWorks leaves an existing property alone when only new ones may be
            // added.
            _properties[FieldName] = FieldValue ?? string.Empty;
            return 0;
        }

        /// <summary>Late-bound: sets the value of an existing property.</summary>
        public int Set2(string FieldName, string FieldValue)
        {
            if (!_properties.ContainsKey(FieldName)) return 1;
            _properties[FieldName] = FieldValue ?? string.Empty;
            return 0;
        }
    }

    public class StandInConfigurationManager : ConfigurationManager
    {
        private readonly StandInModel _model;

        public StandInConfigurationManager(StandInModel model)
        {
            _model = model;
        }

        public Configuration ActiveConfiguration => new StandInConfiguration(_model.ActiveConfigurationName);
    }

    public class StandInConfiguration : Configuration
    {
        public StandInConfiguration(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
