using System;
using System.Collections.Generic;

namespace eInvoice.Connector.GnuCash.Utilities;

/// <summary>
/// Lookups through the alias table (config/AliasTable.txt, lines "alias: name")
/// </summary>
public static class AliasTable
{
	/// <summary>
	/// Maps a name through the alias table; a name that is no alias stays as it is.
	/// </summary>
	public static string? Filter(this IReadOnlyDictionary<string, string> aliasTable, string? value)
	{
		return value != null && aliasTable.TryGetValue(value, out var name) ? name : value;
	}

	/// <summary>
	/// Finds the value of a key, or of any alias of it, in the notes.
	/// </summary>
	public static string? FindUsingAlias(this IReadOnlyDictionary<string, string> dict, IReadOnlyDictionary<string, string> aliasTable, string key)
	{
		if (string.IsNullOrEmpty(key)) return null;
		var name = aliasTable.Filter(key)!;
		// The key as given is tried before the name it maps to.
		if (dict.TryGetValue(key, out var value) || dict.TryGetValue(name, out value)) return value;

		// Last resort is any other alias of the same name. With "Tel: Phone", the key "Phone" also
		// finds a note stored under "Tel".
		foreach (var alias in aliasTable)
		{
			if (string.Equals(alias.Value, name, StringComparison.OrdinalIgnoreCase) && dict.TryGetValue(alias.Key, out value))
				return value;
		}
		return null;
	}
}
