using System;
using SheetMetalDxfExporter;
using SolidWorks.Interop.sldworks;

namespace SheetMetalDxfExporter.Localization
{
    /// <summary>
    /// Central i18n hub for the plugin. The active language is resolved in this priority order:
    /// 1) The user's explicit language preference — if not "auto".
    /// 2) SolidWorks' own UI language (ISldWorks.GetCurrentLanguage()), then the OS UI culture.
    /// 3) English as the last-resort default.
    /// </summary>
    public static class LocalizationManager
    {
        public const string DefaultLanguage = "en";
        public static readonly LanguageInfo[] SupportedLanguages = new[]
        {
            new LanguageInfo("auto", "Auto (SolidWorks)"),
            new LanguageInfo("tr", "Türkçe"),
            new LanguageInfo("en", "English"),
            new LanguageInfo("de", "Deutsch"),
            new LanguageInfo("es", "Español"),
            new LanguageInfo("it", "Italiano"),
        };

        private static string _activeLanguage = DefaultLanguage;
        /// <summary>
        /// "auto" means follow SolidWorks, then the OS culture, then English.
        /// </summary>
        private static string _userPreference = "auto";

        public static event Action LanguageChanged;

        public static string ActiveLanguage => _activeLanguage;
        public static string UserPreference => _userPreference;

        /// <summary>Called once at startup to seed the active language by consulting the SW COM API.</summary>
        public static void Initialize(ISldWorks swApp)
        {
            try
            {
                // A missing preference in the settings is treated as "auto".
                _userPreference = AppSettings.Load().LanguagePreference ?? "auto";

                if (_userPreference == "auto")
                    _activeLanguage = DetectFromSolidWorks(swApp) ?? DefaultLanguage;
                else if (LanguageStrings.IsSupported(_userPreference))
                    _activeLanguage = _userPreference;
                else
                    _activeLanguage = DefaultLanguage;

                Logger.WriteLine($"Localization: pref={_userPreference}, active={_activeLanguage}");
            }
            catch (Exception ex)
            {
                Logger.WriteLine("LocalizationManager.Initialize hatası: " + ex.Message);
                // Keeps _userPreference as already assigned; only the active language is reset.
                _activeLanguage = DefaultLanguage;
            }
        }

        public static void SetUserPreference(string code, ISldWorks swApp)
        {
            // The raw code is persisted even when unsupported; only the active language falls back
            // to English.
            _userPreference = code ?? "auto";
            _activeLanguage = code == "auto"
                ? (DetectFromSolidWorks(swApp) ?? DefaultLanguage)
                : (LanguageStrings.IsSupported(code) ? code : DefaultLanguage);

            var settings = AppSettings.Load();
            settings.LanguagePreference = _userPreference;
            settings.Save();

            // Raised after saving, on the caller's thread; subscribers such as ActivationForm
            // update controls, so this must be called on the UI thread.
            LanguageChanged?.Invoke();
        }

        /// <summary>Look up a string in the active language.</summary>
        public static string T(string key)
        {
            return LanguageStrings.Get(_activeLanguage, key);
        }

        /// <summary>Format helper: looks up the string and formats it with the given arguments.</summary>
        public static string T(string key, params object[] args)
        {
            var fmt = LanguageStrings.Get(_activeLanguage, key);
            // A malformed translation or too few arguments returns the unformatted string instead
            // of throwing into UI code.
            try { return string.Format(fmt, args); }
            catch { return fmt; }
        }

        /// <summary>Map ISldWorks.GetCurrentLanguage() to one of our supported codes.</summary>
        private static string DetectFromSolidWorks(ISldWorks swApp)
        {
            if (swApp == null) return null;

            try
            {
                // Match the SolidWorks UI language name against known language names.
                var languageName = (swApp.GetCurrentLanguage() ?? "").ToLowerInvariant();

                // Order matters: the first match wins, and English is tested last so a name
                // containing both another language and "english" picks the other language.
                if (languageName.Contains("turk") || languageName.Contains("türk")) return "tr";
                if (languageName.Contains("german") || languageName.Contains("deutsch")) return "de";
                if (languageName.Contains("spanish") || languageName.Contains("español") || languageName.Contains("espanol")) return "es";
                if (languageName.Contains("italian") || languageName.Contains("italiano")) return "it";
                if (languageName.Contains("english") || languageName.Contains("ingiliz") || languageName.Contains("englisch")) return "en";

                // Last resort: the OS UI culture.
                var cultureCode = System.Threading.Thread.CurrentThread.CurrentUICulture?.TwoLetterISOLanguageName;
                if (LanguageStrings.IsSupported(cultureCode)) return cultureCode;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("DetectFromSolidWorks hatası: " + ex.Message);
            }

            return null;
        }
    }

    public sealed class LanguageInfo
    {
        public string Code { get; }
        public string DisplayName { get; }

        public LanguageInfo(string code, string displayName)
        {
            Code = code;
            DisplayName = displayName;
        }

        /// <summary>
        /// Lets a combo box show the display name directly when LanguageInfo items are bound.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
