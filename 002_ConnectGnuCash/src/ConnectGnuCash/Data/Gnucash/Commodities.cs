namespace eInvoice.Connector.GnuCash.Data.Gnucash;

public class Commodities
{
	public string Guid = null!;
	public string CurrencySymbol = null!;
	public long Fraction;
}
