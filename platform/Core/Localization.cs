/*
 * Resolves display labels by metadata id and culture, and reads the language settings that decide
 * which culture applies. Localizer looks labels up in a cache kept per file path and filled from
 * the label file on first use. Its lookup falls back from the full culture to its language, then
 * to en-US. The culture comes from a per-thread override or else the system language, which
 * LocalizationConfigurationManager reads from configuration on every access. The same manager maps
 * a technician's stored language id to a supported culture, and LanguagePreferenceHelper turns
 * stored ids into language codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TrackIt.Core.Configuration;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.Localization
{
    /// <summary>
    /// Labels by metadata id and culture, read from the tab-separated label file (setting
    /// TrackIt.LabelsFile: id, culture, text), and the language settings of the
    /// TrackIt.Core.Localization configuration.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// ThreadStatic gives each thread its own value, so setting DefaultCultureName on one
        /// thread does not change what another thread reads. A thread that never set it, or set it
        /// to null, gets the system culture.
        /// </summary>
        [ThreadStatic]
        private static string _defaultCultureName;

        /// <summary>
        /// Keyed by the label file path. Each file is parsed by Localizer.Load on first use and
        /// then served from memory.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, Dictionary<string, string>> LabelFiles =
            new ConcurrentDictionary<string, Dictionary<string, string>>();

        public static string SystemCultureName
        {
            // Each read builds a new configuration manager and reads the configuration again.
            get { return ConfigurationManager.SystemLanguageConfiguration.SystemLanguage.CultureName; }
        }

        /// <summary>
        /// The culture of the current request's labels; the system culture until set.
        /// </summary>
        public static string DefaultCultureName
        {
            get { return _defaultCultureName ?? SystemCultureName; }
            set { _defaultCultureName = value; }
        }

        public static LocalizationConfigurationManager ConfigurationManager
        {
            get { return new LocalizationConfigurationManager(); }
        }

        public static Localizer GetDefaultLocalizer()
        {
            return new Localizer(DefaultCultureName);
        }
    }

    public class Localizer
    {
        public Localizer(string cultureName)
        {
            CultureName = cultureName;
        }

        public string CultureName { get; private set; }

        public string this[int metadataId]
        {
            get { return GetLabelLocalized(metadataId); }
        }

        /// <summary>
        /// The label in this culture, else in its language, else in en-US; "[id]" when none.
        /// </summary>
        public string GetLabelLocalized(int metadataId)
        {
            var path = SettingsUtility.GetPath("TrackIt.LabelsFile");
            // GetOrAdd parses the file only when its path is not yet cached. If Load throws,
            // nothing is cached and the exception reaches the caller.
            var labels = Localization.LabelFiles.GetOrAdd(path, Load);
            // The language is the part before the first hyphen: "fr-CA" gives "fr", and a null
            // culture gives an empty string.
            var language = (CultureName ?? String.Empty).Split('-')[0];
            string text;
            // Keys are the id and culture joined by "|" and compared without case. For id 42 and
            // "fr-CA" the lookups are "42|fr-CA", then "42|fr", then "42|en-US"; if none exists
            // the result is "[42]".
            if (labels.TryGetValue(metadataId + "|" + CultureName, out text) ||
                labels.TryGetValue(metadataId + "|" + language, out text) ||
                labels.TryGetValue(metadataId + "|en-US", out text))
            {
                return text;
            }
            return "[" + metadataId + "]";
        }

        private static Dictionary<string, string> Load(string path)
        {
            var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Empty lines and lines starting with "#" are skipped. Every other line must have at
            // least three tab-separated fields, or the indexing below throws
            // IndexOutOfRangeException.
            foreach (var fields in File.ReadAllLines(path).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t')))
            {
                // A later line with the same id and culture replaces an earlier one. A backslash
                // followed by n in the text becomes a real line break.
                labels[fields[0] + "|" + fields[1]] = fields[2].Replace("\\n", "\n");
            }
            return labels;
        }
    }

    /// <summary>
    /// Language ids as stored for technicians and users.
    /// </summary>
    public enum LanguagePreference
    {
        English = 1,
        French = 2,
        German = 3,
        Spanish = 4,
        Custom1 = 101,
        Custom2 = 102
    }

    public static class LanguagePreferenceHelper
    {
        private const int FirstCustomLanguageId = 101;

        public static bool IsCustom(int languageId)
        {
            // Ids from 101 up are custom: 102 gives true and 4 gives false.
            return languageId >= FirstCustomLanguageId;
        }

        public static string GetLanguageCode(LanguagePreference language)
        {
            switch (language)
            {
                case LanguagePreference.French:
                    return "fr";
                case LanguagePreference.German:
                    return "de";
                case LanguagePreference.Spanish:
                    return "es";
                // English, both custom languages and any unnamed value land here and give "en".
                default:
                    return "en";
            }
        }
    }

    public class SupportedLanguage
    {
        public int TranslatId { get; set; }
        public string CultureName { get; set; }
    }

    public class SystemLanguageConfiguration
    {
        public List<SupportedLanguage> SupportedLanguages { get; set; }
        public SupportedLanguage SystemLanguage { get; set; }
    }

    public class TechnicianLanguageConfiguration
    {
        public SupportedLanguage LanguagePreference { get; set; }
    }

    /// <summary>
    /// Reads the Languages section of the TrackIt.Core.Localization configuration: its
    /// SystemLanguage parameter and one parameter per supported culture with its translatId.
    /// </summary>
    public class LocalizationConfigurationManager
    {
        public SystemLanguageConfiguration SystemLanguageConfiguration
        {
            get
            {
                ConfigurationSection languages;
                using (var reader = ConfigurationFactory.GetInstance())
                {
                    languages = reader.GetRootSection(ConfigurationLocatorFactory.GetRampConfigurationLocator("TrackIt.Core.Localization"))
                                      .GetSubsection("Languages");
                }
                // Each parameter under SupportedLanguages is one culture: its key is the culture
                // name, and its translatId attribute is the id. The id is parsed with int.Parse,
                // so a non-numeric value throws FormatException.
                var supported = languages.GetSubsection("SupportedLanguages").GetParameters()
                    .Select(p => new SupportedLanguage { CultureName = p.Key, TranslatId = int.Parse(p.Value.GetAttributeValue("translatId")) })
                    .ToList();
                // Single needs exactly one supported language with the SystemLanguage id; none or
                // several throw InvalidOperationException.
                int systemId = int.Parse(languages.GetStringParameterValue("SystemLanguage", true));
                return new SystemLanguageConfiguration
                {
                    SupportedLanguages = supported,
                    SystemLanguage = supported.Single(l => l.TranslatId == systemId)
                };
            }
        }

        /// <summary>
        /// The technician's own language, or the system language when the technician has none.
        /// </summary>
        public TechnicianLanguageConfiguration GetTechnicianLanguageConfiguration(string principalName)
        {
            var system = SystemLanguageConfiguration;
            var rows = DataAccess.DataAccess.Query("SELECT LanguageId FROM Technician WHERE Name = @p0", principalName);
            // With no matching technician or a NULL LanguageId, the system language id is used.
            // When several rows match, the first one decides.
            var languageId = rows.Rows.Count == 0 || rows.Rows[0][0] is DBNull ? system.SystemLanguage.TranslatId : Convert.ToInt32(rows.Rows[0][0]);
            return new TechnicianLanguageConfiguration
            {
                LanguagePreference = system.SupportedLanguages.FirstOrDefault(l => l.TranslatId == languageId)
                                     ?? new SupportedLanguage { TranslatId = languageId }
            };
        }
    }
}
