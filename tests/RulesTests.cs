/*
 * Tests the helpers that the invoice jobs rely on, each called directly without starting the
 * program. They cover parsing of note text into entries and free lines, lookups through an alias
 * table, splitting of address lines with a default country, and template expansion with culture
 * and HTML encoding. They also cover the connection key, which must round-trip and reject altered
 * bytes.
 */
using System.Globalization;
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Utilities;
using eInvoice.Connector.GnuCash.Utilities;
using eInvoice.Core;
using eInvoice.Core.Common;
using Xunit;

namespace eInvoiceShuttle.Tests;

/// <summary>The rules the jobs rest on: notes, aliases, addresses, templates, connection keys.</summary>
public class RulesTests
{
    [Fact]
    public void Notes_SplitIntoEntriesAndFreeText()
    {
        // Lines holding the ":=" separator become entries, and all other lines become free text.
        // Both CRLF and LF end a line. Keys are looked up without regard to case, and the spaces
        // around the separator are dropped.
        var notes = new NotesParser("Project:=P-1\r\nFirst line\nVAT := DE1\n\nSecond line\n", ":=");
        Assert.Equal("P-1", notes["project"]);
        Assert.Equal("DE1", notes.Dict["vat"]);
        // A missing key gives null, not an exception.
        Assert.Null(notes["missing"]);
        // The empty line between the free-text lines is kept, but nothing follows the final line
        // break.
        Assert.Equal(new[] { "First line", "", "Second line" }, notes.List);
        notes.List[0] = "Changed";
        // Line is rebuilt from the free-text list alone, joined with LF, so the entries are not
        // written back.
        notes.UpdateLine();
        Assert.Equal("Changed\n\nSecond line", notes.Line);

        // The third argument sets ";" as the entry separator, so several entries fit on one line.
        var action = new NotesParser("Unit:=HUR;Pos:=7", ":=", ";");
        Assert.Equal(("HUR", "7"), (action["Unit"], action["Pos"]));
    }

    [Fact]
    public void AliasTable_FindsValueUnderNameOrAlias()
    {
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["UStId"] = "vat", ["Reverse Charge"] = "AE" };
        var notes = new NotesParser("ustid:=DE42", ":=");
        // The key "ustid" is stored in the notes, and the alias table maps UStId, ignoring case,
        // to "vat". Asking for "vat" therefore finds DE42.
        Assert.Equal("DE42", notes.Dict.FindUsingAlias(aliases, "vat"));
        Assert.Null(notes.Dict.FindUsingAlias(aliases, "tin"));
        Assert.Equal("AE", aliases.Filter("Reverse Charge"));
        // Filter returns the mapped value for a known name and returns the input unchanged for any
        // other.
        Assert.Equal("USt19", aliases.Filter("USt19"));
    }

    [Fact]
    public void Address_CountryLinePostCodeCityAndDefaultCountry()
    {
        // The country helper is initialized before any address is parsed.
        CountryHelper.Initialize(log4net.LogManager.GetLogger("test"));
        var address = new AddressData("", new[] { "Firma X", "Ringstraße 3", "A-1010 Wien", "Österreich" }, "", "", "");
        AddressParser.Parse(address, "Germany");
        // The last line is recognized as a country and overrides the default Germany, which sets
        // the code AT and the culture de-AT. The "A-" prefix is removed from the post code, and
        // the first line is not taken as the street.
        Assert.Equal(("Ringstraße 3", "1010", "Wien", "Österreich", "AT", "de-AT"), (address.Street, address.PostCode, address.City, address.Country, address.CountryCode, address.Culture));

        address = new AddressData("", new[] { "Weg 2", "01067 Dresden" }, "", "", "");
        AddressParser.Parse(address, "DE");
        // With no country line, the default "DE" supplies the country code and the culture de-DE.
        Assert.Equal(("Weg 2", "01067", "Dresden", "DE", "de-DE"), (address.Street, address.PostCode, address.City, address.CountryCode, address.Culture));

        address = new AddressData("", new[] { "Somewhere" }, "", "", "");
        AddressParser.Parse(address, null);
        // A single line without a post code, and no default country, leaves post code, country
        // code and culture null.
        Assert.Equal((null, null, null), (address.PostCode, address.CountryCode, address.Culture));
    }

    [Fact]
    public void Template_ExpandsWithCultureAndEncodesOnlyHtml()
    {
        var values = new Dictionary<string, string> { ["name"] = "Müller & Söhne" };
        // The de-DE culture writes 1234.5 as "1234,5" without a thousands separator. The .html
        // extension makes the ampersand in the value encoded.
        var html = FluidSupport.TryExpand("{{ name }} {{ 1234.5 }}", null, new CultureInfo("de-DE"), ".html", values);
        Assert.Equal("Müller &amp; Söhne 1234,5", html.Value);
        // For a .txt template the same value is inserted as it is.
        var text = FluidSupport.TryExpand("{{ name }}", null, CultureInfo.InvariantCulture, ".txt", values);
        Assert.Equal("Müller & Söhne", text.Value);
        var broken = FluidSupport.TryExpand("{% if %}", null, CultureInfo.InvariantCulture);
        // A template that cannot be parsed yields a failed result carrying a message, and no
        // exception is thrown.
        Assert.True(broken.IsFailure);
        Assert.Contains("Cannot parse template", broken.ErrorMessage);
    }

    [Fact]
    public void ConnectionKey_RoundTripsWithoutReadablePassword()
    {
        var config = new DatabaseConfiguration { DatabaseType = eInvoice.Connector.GnuCash.DatabaseHelper.DatabaseTypes.MySQL, Host = "db", Port = 3307, User = "u", Password = "secret-pw", DatabaseName = "gc" };
        var key = config.Serialize();
        // The key is Base64, and the password must not appear in the decoded bytes.
        Assert.DoesNotContain("secret-pw", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(key)));
        var back = DatabaseConfiguration.Deserialize(key);
        Assert.Equal((config.DatabaseType, "db", 3307, "u", "secret-pw", "gc"), (back.DatabaseType, back.Host, back.Port, back.User, back.Password, back.DatabaseName));

        var tampered = Convert.FromBase64String(key);
        // Flipping one bit in the last byte must make Deserialize reject the key with
        // InvalidDataException, so altered keys are detected.
        tampered[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => DatabaseConfiguration.Deserialize(Convert.ToBase64String(tampered)));
    }
}
