using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace eInvoice.Connector.GnuCash.Utilities;

public static class StaticHelpers
{
	/// <summary>
	/// Builds a concatenated message from an exception and its inner exceptions.
	/// </summary>
	/// <param name="ex">The exception to format.</param>
	/// <param name="identChar">Character used to indent each message level (default: space).</param>
	/// <returns>A formatted string containing all exception messages with indentation.</returns>
	public static string ExtMessage(this Exception? ex, char identChar = ' ')
	{
		if (ex == null) return string.Empty;

		var sb = new StringBuilder(capacity: 256);
		int level = 1;
		// Each nesting level gets one more indent character. The outer message gets one, its inner
		// exception two, and every message ends with a newline.
		for (Exception? current = ex; current != null; current = current.InnerException)
		{
			// Indentation per level
			sb.Append(identChar, level);
			sb.AppendLine(current.Message);
			level++;
		}
		return sb.ToString();
	}

	/// <summary>
	/// Returns the value for the given key or the specified default when the key is missing or null.
	/// </summary>
	public static string GetOrDefault(this IReadOnlyDictionary<string, string> dict, string key, string defaultValue)
	{
		// A null key returns the default instead of letting TryGetValue throw.
		if (key == null)
			return defaultValue;

		if (dict.TryGetValue(key, out var value))
			return value;

		return defaultValue;
	}

	/// <summary>
	/// Reads a simple key/value text file where each line has the form
	/// "key: value" (lines starting with # are treated as comments).
	/// Returns a dictionary with keys and values trimmed and non-empty.
	/// </summary>
	public static Dictionary<string, string> ReadKeyValueFile(string filePath, char separator = ':')
	{
		if (string.IsNullOrWhiteSpace(filePath))
			throw new ArgumentException("filePath must be provided", nameof(filePath));

		if (!File.Exists(filePath))
			throw new FileNotFoundException("Key/value file not found", filePath);

		// Keys are case-insensitive, so "Host" and "host" collide and the later line wins.
		var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		// Read line by line; tolerate blank lines and comments starting with '#'
		foreach (var rawLine in File.ReadLines(filePath, Encoding.UTF8))
		{
			if (rawLine is null) continue;
			string line = rawLine.Trim();
			if (line.Length == 0) continue;
			if (line.StartsWith("#")) continue; // comment line

			int sepIndex = line.IndexOf(separator);
			// A line that starts with the separator has no key and is skipped.
			if (sepIndex <= 0) continue; // require a key before separator

			string key = line.Substring(0, sepIndex).Trim();
			string value = line.Substring(sepIndex + 1).Trim();
			// Lines with an empty value are dropped, so GetOrDefault falls back to its default for
			// them.
			if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value)) continue;

			// Later entries override earlier ones
			dict[key] = value;
		}

		return dict;
	}
}
