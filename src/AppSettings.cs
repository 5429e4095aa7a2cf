using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SheetMetalDxfExporter
{
    /// <summary>
    /// The user's settings, kept as settings.json in the add-in's per-user folder beside
    /// SheetMetalStandardProfile.json. Each Load returns a fresh copy; callers change it and Save.
    /// </summary>
    [DataContract(Name = "AppSettings")]
    public sealed class AppSettings
    {
        public static string FolderPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "flat2dxf");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(FolderPath, "settings.json"); }
        }

        [DataMember] public string LanguagePreference { get; set; }
        [DataMember] public double BendNotchWidthMm { get; set; }
        [DataMember] public double BendNotchDepthMm { get; set; }
        [DataMember] public double BendNotchLengthMm { get; set; }
        [DataMember] public string BendNotchShape { get; set; }
        [DataMember] public string DxfOutputMode { get; set; }
        [DataMember] public string CustomerName { get; set; }
        [DataMember] public string ProjectName { get; set; }
        [DataMember] public string DrawingTemplatePath { get; set; }
        [DataMember] public string ReportOrientation { get; set; }

        [DataMember] public string TitleBlockCompanyName { get; set; }
        [DataMember] public string TitleBlockDrawingTitle { get; set; }
        [DataMember] public string TitleBlockDrawingNumber { get; set; }
        [DataMember] public string TitleBlockRevision { get; set; }
        [DataMember] public string TitleBlockMaterial { get; set; }
        [DataMember] public string TitleBlockWeight { get; set; }
        [DataMember] public string TitleBlockSurfaceTreatment { get; set; }
        [DataMember] public string TitleBlockSurfaceRoughness { get; set; }
        [DataMember] public string TitleBlockToleranceLinear { get; set; }
        [DataMember] public string TitleBlockToleranceAngular { get; set; }
        [DataMember] public string TitleBlockDeburrNote { get; set; }
        [DataMember] public string TitleBlockUnitNote { get; set; }
        [DataMember] public string TitleBlockCopyrightNote { get; set; }
        [DataMember] public string TitleBlockDrawnBy { get; set; }
        [DataMember] public string TitleBlockCheckedBy { get; set; }
        [DataMember] public string TitleBlockApprovedBy { get; set; }
        [DataMember] public string TitleBlockDrawingDate { get; set; }
        [DataMember] public string TitleBlockScale { get; set; }
        [DataMember] public string TitleBlockFontFamily { get; set; }
        [DataMember] public string TitleBlockPaperSize { get; set; }
        [DataMember] public string TitleBlockOrientation { get; set; }

        /// <summary>
        /// Never null and never throws: a missing or unreadable file gives the defaults (blank
        /// values mean "use the default" to every reader).
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(File.ReadAllText(FilePath))))
                    {
                        AppSettings loaded = serializer.ReadObject(stream) as AppSettings;
                        if (loaded != null) return loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("AppSettings.Load: " + ex.Message);
            }
            return new AppSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(FolderPath);
            var serializer = new DataContractJsonSerializer(typeof(AppSettings));
            using (MemoryStream memory = new MemoryStream())
            {
                serializer.WriteObject(memory, this);
                File.WriteAllText(FilePath, Encoding.UTF8.GetString(memory.ToArray()), new UTF8Encoding(true));
            }
        }
    }
}
