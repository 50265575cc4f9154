using System.Collections.Generic;

namespace eInvoice.Abstractions.Utilities
{
    /// <summary>
    /// One entry of a translation file: the key and its translations by culture or language name
    /// </summary>
    public class TranslationEntry
    {
        public string? Key { get; set; }
        /// <summary>
        /// Keys are culture names such as "de-DE" or two-letter language names such as "de";
        /// TranslationHelper looks up both.
        /// </summary>
        public Dictionary<string, string>? Translations { get; set; }
    }
}
