/*
 * Loads keyed translations from a JSON file and answers lookups for one culture. CreateFromJson
 * fills an internal map from key to language tag to text, both compared case-insensitively.
 * GetTranslations then flattens that map for a CultureInfo, preferring the full culture name, then
 * the two-letter language, then the English text or the key itself. Any failure while loading is
 * logged and rethrown as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace eInvoice.Abstractions.Utilities
{
    public class TranslationHelper
    {

        public const string DefaultLanguage = "en";

        /// <summary>
        /// The outer key is the translation key; the inner key is a culture name such as "de-AT" or
        /// a language code such as "de", both ignoring case.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The culture to use for translations.
        /// </summary>
        public CultureInfo Culture2Use { get; set; } = CultureInfo.CurrentCulture;
        public TranslationHelper() { }
        /// <summary>
        /// Builds a new dictionary on each call; when includeDefaultValue is false, keys without a
        /// match for ci are left out instead of falling back.
        /// </summary>
        public Dictionary<string, string> GetTranslations(CultureInfo ci, bool includeDefaultValue = true)
        {
            Dictionary<string, string> res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // When the requested language is not English, English text serves as the fallback;
            // otherwise the key is used.
            var isOtherThanDefaultLanguage = !ci.TwoLetterISOLanguageName
                .Equals(DefaultLanguage, StringComparison.CurrentCultureIgnoreCase);

            foreach (var translationPairs in _translations)
            {
                // With ci de-AT and an entry holding only "de", the first lookup misses and the
                // second returns the "de" text.
                if (translationPairs.Value.TryGetValue(ci.Name, out var translation))
                {
                    res[translationPairs.Key] = translation;
                }
                else if (translationPairs.Value.TryGetValue(ci.TwoLetterISOLanguageName, out translation))
                {
                    res[translationPairs.Key] = translation;
                }
                else if (includeDefaultValue)
                {
                    if (isOtherThanDefaultLanguage && translationPairs.Value.TryGetValue(DefaultLanguage, out var fallback))
                    {
                        res[translationPairs.Key] = fallback;
                    }
                    else
                    {
                        // Reached for English cultures, or when no "en" text exists, so the key
                        // itself is returned.
                        res[translationPairs.Key] = translationPairs.Key; // fallback to key if no translation found
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Create an instance of <see cref="TranslationHelper"/> from a JSON file containing translations.
        /// format see /Abstractions/Localizations/Translations.json
        /// </summary>
        /// <param name="filePath">Path to translations JSON file</param>
        /// <returns></returns>
        /// <exception cref="FileNotFoundException"></exception>
        /// <exception cref="InvalidDataException"></exception>
        public static TranslationHelper CreateFromJson(string filePath)
        {
            TranslationHelper res = new TranslationHelper();
            try
            {
                // This exception is caught below, so callers receive an InvalidDataException
                // rather than FileNotFoundException.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"The file '{filePath}' was not found.");
                }
                // Property names match regardless of case, and the JSON may contain comments and
                // trailing commas.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };
                // A JSON null literal deserializes to null and is rejected here.
                var lines = JsonSerializer.Deserialize<List<TranslationEntry>>(File.ReadAllText(filePath), options)
                    ?? throw new InvalidDataException($"The file '{filePath}' contains no translation data.");
                foreach (var entry in lines)
                {
                    // A single entry with an empty key or no translations aborts the whole load.
                    if (string.IsNullOrEmpty(entry.Key) || entry.Translations == null)
                    {
                        throw new InvalidDataException($"Translation entry is missing a key: {JsonSerializer.Serialize(entry)}");
                    }
                    // A duplicate key only logs a warning; the later entry replaces the earlier
                    // one.
                    if (res._translations.ContainsKey(entry.Key))
                    {
                        _log.Warn($"Duplicate translation key found: '{entry.Key}'. Take latest");
                    }
                    // Copied into a case-insensitive dictionary so culture lookups ignore case.
                    var trans = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var translation in entry.Translations)
                    {
                        trans[translation.Key] = translation.Value;
                    }
                    res._translations[entry.Key] = trans;
                }
                return res;
            }
            catch (Exception ex)
            {
                // Every exception, including those thrown above, ends up here and is replaced by a
                // new InvalidDataException that carries only the message text.
                string msg = $"Error reading tax data from JSON file '{filePath}':\r\n{ex.Message}";
                _log.Error(msg);
                throw new InvalidDataException(msg);
            }
        }
        // ---------Logging --------------------
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("TranslationHelper");
    }
}
