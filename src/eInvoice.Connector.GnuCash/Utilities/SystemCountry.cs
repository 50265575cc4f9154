using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace eInvoice.Connector.GnuCash.Utilities;

public static class SystemCountry
{
	/// <summary>
	/// Gets the current system country (region) from the OS-level settings
	/// Falls back to current culture after region if OS settings are not accessible
	/// </summary>
	/// <returns>Country name of current system locale</returns>
	public static string? GetCountryName()
	{
		//E.g. "Germany"
		foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, CultureInfo.InstalledUICulture })
		{
			try
			{
				// The cultures are tried in order, and the first that maps to a region with a
				// non-empty name wins. Cultures that RegionInfo rejects, such as neutral ones, are
				// skipped silently.
				if (!string.IsNullOrEmpty(culture?.Name))
				{
					var r = new RegionInfo(culture.Name);
					if (!string.IsNullOrEmpty(r.DisplayName))
						return r.DisplayName;
				}
			}
			catch { }
		}

		// If the last fallback also fails, the result is null rather than an exception.
		try { return RegionInfo.CurrentRegion.DisplayName; } catch { return null; }
	}

	/// <summary>
	/// Gets the current system country (region) from the OS-level settings
	/// Falls back to current culture after region if OS settings are not accessible
	/// </summary>
	/// <returns>Country name of current system locale</returns>
	public static string? GetCountryEnglishName()
	{
		//E.g. "Germany"
		foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, CultureInfo.InstalledUICulture })
		{
			try
			{
				// Same lookup order as GetCountryName, but it returns the English name instead of
				// the localized display name.
				if (!string.IsNullOrEmpty(culture?.Name)) 
				{ var r = new RegionInfo(culture.Name); if (!string.IsNullOrEmpty(r.EnglishName)) return r.EnglishName; }
			}
			catch { }
		}

		try { return RegionInfo.CurrentRegion.EnglishName; } catch { return null; }
	}

	/// <summary>
	/// Gets the current system country based TwoLetterISORegionName RegionInfo
	/// </summary>
	/// <returns>Country code of current system locale</returns>
	public static string? GetTwoLetterISORegion()
	{
		return TryGetRegion(r => r?.TwoLetterISORegionName);
	}

	/// <summary>
	/// Tries to get a value from cultures. Returns first non-empty value.
	/// </summary>
	private static string? TryGetRegion(Func<RegionInfo?, string?> selector)
	{
		//E.g. "DE"
		try
		{
			// Only CurrentCulture is tried before CurrentRegion. Whatever the selector returns for
			// the first region that can be built is returned as is.
			var culture = CultureInfo.CurrentCulture ?? CultureInfo.InvariantCulture;
			if (!string.IsNullOrEmpty(culture.Name))
			{
				var r = new RegionInfo(culture.Name);
				return selector(r);
			}
		}
		catch { }

		try { return selector(RegionInfo.CurrentRegion); } catch { return null; }
	}

	/// <summary>
	/// Datumsformat des Betriebssystems als String (plattformabhängig).
	/// </summary>
	public static string GetDefaultDateFormat(bool forceDash = true)
	{
		var culture = CultureInfo.CurrentCulture ?? CultureInfo.InvariantCulture;
		// If no pattern is available, ISO order is used.
		string rawPattern = culture.DateTimeFormat?.ShortDatePattern ?? "yyyy-MM-dd";

		// Normalisieren (yy -> yyyy, M -> MM, d -> dd)
		string normalized = NormalizeDatePattern(rawPattern);

		// Wenn Parameter true ist: Trennzeichen prüfen und sicherstellen
		if (forceDash)
		{
			// The culture's own separator is replaced first. Then "/" and "." are replaced as
			// well, so "M/d/yy" ends up as "MM-dd-yyyy".
			string sep = culture.DateTimeFormat?.DateSeparator ?? "/";

			// Erst alle Vorkommen des aktuellen Trennzeichens durch '-' ersetzen
			normalized = normalized.Replace(sep, "-");

			// Falls noch spezielle Trennzeichen vorhanden sind, ebenfalls ersetzen
			normalized = normalized.Replace("/", "-").Replace(".", "-");
		}

		return normalized;
	}

	/// <summary>
	/// Wandelt Kurzformen wie yy, M, d in vollständige Formen um.
	/// </summary>
	private static string NormalizeDatePattern(string pattern)
	{
		if (string.IsNullOrEmpty(pattern))
			return "yyyy-MM-dd";

		// The lookarounds expand only lone tokens and leave "yyyy", "MM", "MMM" and "dd"
		// unchanged. Example: "d.M.yy" becomes "dd.MM.yyyy".
		pattern = Regex.Replace(pattern, @"(?<!y)yy(?!y)", "yyyy", RegexOptions.Compiled);
		pattern = Regex.Replace(pattern, @"(?<!M)M(?!M)", "MM", RegexOptions.Compiled);
		pattern = Regex.Replace(pattern, @"(?<!d)d(?!d)", "dd", RegexOptions.Compiled);
		return pattern;
	}
}
