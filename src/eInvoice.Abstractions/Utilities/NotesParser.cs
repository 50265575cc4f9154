using System;
using System.Collections.Generic;
using System.Linq;

namespace eInvoice.Abstractions.Utilities
{
    /// <summary>
    /// Parses GnuCash notes: lines "key&lt;delimiter&gt;value" become entries of <see cref="Dict"/>,
    /// all other lines are the free text (<see cref="List"/>, <see cref="Line"/>).
    /// </summary>
    public class NotesParser
    {
        public const string DefaultDelimiter = ":=";

        /// <summary>Key/value entries, keys case-insensitive</summary>
        public Dictionary<string, string> Dict { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Free text lines</summary>
        public string[] List { get; private set; } = Array.Empty<string>();

        /// <summary>Free text lines joined</summary>
        public string Line { get; private set; } = string.Empty;

        public NotesParser() { }

        /// <param name="notes">The notes text</param>
        /// <param name="delimiter">Separates key and value, default ":="</param>
        /// <param name="lineDelimiter">Optional, splits one line into several entries</param>
        public NotesParser(string? notes, string? delimiter, string? lineDelimiter = null)
        {
            // A null or empty delimiter falls back to ":=".
            if (string.IsNullOrEmpty(delimiter)) delimiter = DefaultDelimiter;
            if (string.IsNullOrEmpty(notes)) return;

            // Splits on all three line-ending styles; "\r\n" comes first so that a Windows line
            // end is not split into two lines.
            IEnumerable<string> lines = notes.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            if (!string.IsNullOrEmpty(lineDelimiter))
                lines = lines.SelectMany(l => l.Split(lineDelimiter));

            var text = new List<string>();
            foreach (var line in lines)
            {
                int ix = line.IndexOf(delimiter, StringComparison.Ordinal);
                // A key needs at least one non-blank character before the delimiter, so ":=x" and
                // " :=x" stay free text. Key and value are trimmed, e.g. " vat := DE1 " gives
                // "vat" = "DE1". A repeated key overwrites the earlier value.
                if (ix > 0 && line.Substring(0, ix).Trim().Length > 0)
                    Dict[line.Substring(0, ix).Trim()] = line.Substring(ix + delimiter.Length).Trim();
                else
                    text.Add(line);
            }
            while (text.Count > 0 && string.IsNullOrWhiteSpace(text[^1])) text.RemoveAt(text.Count - 1);
            while (text.Count > 0 && string.IsNullOrWhiteSpace(text[0])) text.RemoveAt(0);
            // Blank lines at the start and end of the free text were dropped above; blank lines in
            // between are kept.
            List = text.ToArray();
            UpdateLine();
        }

        /// <summary>The value of a key, or null</summary>
        public string? this[string key] => key != null && Dict.TryGetValue(key, out var value) ? value : null;

        /// <summary>Rebuilds <see cref="Line"/> from <see cref="List"/></summary>
        public void UpdateLine()
        {
            Line = string.Join("\n", List);
        }
    }
}
