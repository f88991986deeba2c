using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace rootdetector2
{
    /// <summary>
    /// The texts of the program in <see cref="MainForm.CurrentLanguage"/>, from the rootdetector2.strings resources.
    /// </summary>
    internal static class Translations
    {
        /// <returns>The text, or null for an unknown or empty key.</returns>
        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            // A null CurrentLanguage falls back to the UI culture. Any culture is mapped to a
            // supported one, so the lookup always gets en-US or hu-HU.
            var language = AllTranslations.GetClosestSupportedLanguage(MainForm.CurrentLanguage ?? CultureInfo.CurrentUICulture);
            return AllTranslations.GetTranslator(language).Get(key);
        }
    }

    internal static class AllTranslations
    {
        private const string ResourceBaseName = "rootdetector2.strings";

        /// <summary>The keys of the texts that the Zennorio library windows look up.</summary>
        private static readonly string[] WinFormsLibraryKeyPrefixes = { "SendFileForm_", "UpdaterForm_", "ErrorReportForm_" };

        /// <summary>
        /// One translator per language, made on first use and then shared across threads.
        /// </summary>
        private static readonly ConcurrentDictionary<CultureInfo, Translator> translators = new ConcurrentDictionary<CultureInfo, Translator>();

        /// <summary>English (the resources' neutral language) first, then Hungarian.</summary>
        public static CultureInfo[] SupportedLanguages { get; } = { CultureInfo.GetCultureInfo("en-US"), CultureInfo.GetCultureInfo("hu-HU") };

        /// <summary>The same language, else the same language of another country, else English.</summary>
        public static CultureInfo GetClosestSupportedLanguage(CultureInfo culture)
        {
            // Example: neutral "hu" fails the name test but matches "hu" on its two-letter name,
            // giving hu-HU. "de-DE" and null both give en-US.
            return SupportedLanguages.FirstOrDefault(l => l.Name == culture?.Name)
                ?? SupportedLanguages.FirstOrDefault(l => l.TwoLetterISOLanguageName == culture?.TwoLetterISOLanguageName)
                ?? SupportedLanguages[0];
        }

        internal static Translator GetTranslator(CultureInfo language)
        {
            return translators.GetOrAdd(language, l => new Translator(ResourceBaseName, typeof(AllTranslations).Assembly, l));
        }

        /// <summary>All texts of a language; with <paramref name="isForWinForms"/> only those of the Zennorio library windows.</summary>
        public static IReadOnlyDictionary<string, string> GetDict(CultureInfo culture, bool isForWinForms)
        {
            var translator = GetTranslator(GetClosestSupportedLanguage(culture));
            // Keys come from the neutral resource set, so every key is listed even where a
            // language lacks it. The values come from the chosen language's translator.
            var keys = strings.ResourceManager
                .GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: true)
                .Cast<DictionaryEntry>()
                .Select(entry => (string)entry.Key)
                .Where(key => !isForWinForms || WinFormsLibraryKeyPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal)));
            return keys.ToDictionary(key => key, key => translator.Get(key));
        }
    }
}
