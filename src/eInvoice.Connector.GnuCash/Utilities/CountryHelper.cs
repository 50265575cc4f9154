using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;

namespace eInvoice.Connector.GnuCash.Utilities;

/// <summary>
/// Knows the countries by name (English and native) and by ISO 3166 code, with a culture for each.
/// </summary>
public static class CountryHelper
{
	private static readonly object _lock = new object();
	private static Dictionary<string, RegionInfo>? _countries;
	private static Dictionary<string, string>? _cultures;

	public static void Initialize(ILog log)
	{
		lock (_lock)
		{
			if (_countries != null) return;
			var countries = new Dictionary<string, RegionInfo>(StringComparer.OrdinalIgnoreCase);
			var cultures = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			// Sorted by name so that, for a name shared by several cultures, the same region wins
			// on every run.
			foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures).OrderBy(c => c.Name, StringComparer.Ordinal))
			{
				RegionInfo region;
				// A culture that yields no region is skipped.
				try { region = new RegionInfo(culture.Name); }
				catch { continue; }
				// Only regions with a two-letter code are kept.
				if (region.TwoLetterISORegionName.Length != 2) continue;
				foreach (var name in new[] { region.TwoLetterISORegionName, region.ThreeLetterISORegionName, region.EnglishName, region.NativeName, region.DisplayName })
				{
					// TryAdd keeps the first region for a name. DisplayName follows the UI culture
					// of the process.
					if (!string.IsNullOrWhiteSpace(name)) countries.TryAdd(name, region);
				}
				if (!cultures.TryGetValue(region.TwoLetterISORegionName, out var list))
					cultures[region.TwoLetterISORegionName] = list = new List<string>();
				list.Add(culture.Name);
			}
			// The culture of a country: its own language (de-DE, fr-FR), else German, else English, else the first
			_cultures = cultures.ToDictionary(kv => kv.Key, kv =>
				kv.Value.FirstOrDefault(c => c.Equals(kv.Key.ToLowerInvariant() + "-" + kv.Key, StringComparison.OrdinalIgnoreCase))
				?? kv.Value.FirstOrDefault(c => c.Equals("de-" + kv.Key, StringComparison.OrdinalIgnoreCase))
				?? kv.Value.FirstOrDefault(c => c.Equals("en-" + kv.Key, StringComparison.OrdinalIgnoreCase))
				?? kv.Value[0], StringComparer.OrdinalIgnoreCase);
			// Assigned last, and this is what the check above tests. FindCountry returns null
			// until both tables are built.
			_countries = countries;
			log.Debug($"{cultures.Count} countries known");
		}
	}

	/// <summary>
	/// Finds a country by its name or ISO code; null if unknown.
	/// </summary>
	public static RegionInfo? FindCountry(string? nameOrCode)
	{
		// Before Initialize, every lookup returns null.
		if (string.IsNullOrWhiteSpace(nameOrCode) || _countries == null) return null;
		return _countries.TryGetValue(nameOrCode.Trim(), out var region) ? region : null;
	}

	/// <summary>
	/// The culture name used for documents to this country, e.g. "de-DE".
	/// </summary>
	public static string? GetCulture(RegionInfo region)
	{
		return _cultures != null && _cultures.TryGetValue(region.TwoLetterISORegionName, out var culture) ? culture : null;
	}
}
