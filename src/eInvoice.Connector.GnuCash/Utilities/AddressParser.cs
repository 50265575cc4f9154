using System.Text.RegularExpressions;
using eInvoice.Abstractions.Dto;

namespace eInvoice.Connector.GnuCash.Utilities;

/// <summary>
/// Fills street, post code, city and country of an address from its lines:
/// a country line at the end, a "postcode city" line, and the street in the line before it.
/// </summary>
public static class AddressParser
{
	/// <summary>
	/// An optional 1 to 3 letter prefix and a dash, then a 4 to 6 digit post code; e.g. "D-10115
	/// Berlin" gives 10115 and Berlin.
	/// </summary>
	private static readonly Regex PostCodeCity = new Regex(@"^(?:[A-Z]{1,3}-)?(\d{4,6})\s+(.+)$", RegexOptions.Compiled);

	public static void Parse(AddressData address, string? defaultCountry)
	{
		if (address.AddrLines.Count == 0) return;
		// Null lines become empty strings, so the street check below can test Length safely.
		var lines = address.AddrLines.ConvertAll(l => (l ?? string.Empty).Trim());
		int end = lines.Count;

		var country = end > 0 ? CountryHelper.FindCountry(lines[end - 1]) : null;
		if (country != null)
		{
			address.Country = lines[end - 1];
			end--;
		}
		else
		{
			country = CountryHelper.FindCountry(defaultCountry);
			// An unknown default clears Country and leaves CountryCode and Culture as they were.
			address.Country = country != null ? defaultCountry : null;
		}
		if (country != null)
		{
			address.CountryCode = country.TwoLetterISORegionName;
			address.Culture = CountryHelper.GetCulture(country);
		}

		// Searched from the bottom, so the last post code line wins; the street is taken only from
		// a non-empty line right above it.
		for (int i = end - 1; i >= 0; i--)
		{
			var match = PostCodeCity.Match(lines[i]);
			if (!match.Success) continue;
			address.PostCode = match.Groups[1].Value;
			address.City = match.Groups[2].Value.Trim();
			if (i > 0 && lines[i - 1].Length > 0) address.Street = lines[i - 1];
			break;
		}
	}
}
