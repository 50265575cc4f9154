using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace eInvoice.Connector.GnuCash.Utilities;

/// <summary>
/// Helper class to resolve currency symbols from ISO currency codes.
/// </summary>
public static class CurrencyHelper
{
	/// <summary>
	/// Gets the symbol.
	/// </summary>
	/// <param name="currencyISO">The ISO currency code.</param>
	public static string GetCurrencySymbol(string currencyISO)
	{
		if (string.IsNullOrEmpty(currencyISO))
			return string.Empty;

		// Results are cached per code, including the fallback, so the scan over all cultures runs
		// only once per code. Lookup is case-sensitive, so "eur" and "EUR" are cached separately.
		if (!_currencyToSymbol.TryGetValue(currencyISO, out string symbol))
		{
			// A code that no region uses is returned unchanged, for example "XYZ" gives "XYZ".
			if (!TryGetCurrencySymbol(currencyISO, out symbol)) // Wenn nicht gefunden, nimm das ISO-Symbol
				symbol = currencyISO;

			// Caching
			_currencyToSymbol[currencyISO] = symbol;
		}
		return symbol;
	}
	private static readonly Dictionary<string, string> _currencyToSymbol = new();

	public static bool TryGetCurrencySymbol(string isoCurrencySymbol, [NotNullWhen(true)] out string? symbol)
	{
		// The first region whose ISO code matches wins, so the symbol found depends on the order
		// of the culture list.
		symbol = CultureInfo.GetCultures(CultureTypes.AllCultures)
			.Where(c => !c.IsNeutralCulture)
			.Select(culture =>
			{
				try
				{
					// Cultures with an empty name, and any culture that RegionInfo rejects, are
					// skipped instead of aborting the scan.
					if (string.IsNullOrEmpty(culture.Name))
						return null;

					return new RegionInfo(culture.Name);
				}
				catch
				{
					return null;
				}
			})
			.Where(ri => ri != null && ri.ISOCurrencySymbol == isoCurrencySymbol)
			.Select(ri => ri!.CurrencySymbol)
			.FirstOrDefault();

		if (symbol != null)
			return true;

		return false;
	}
}
