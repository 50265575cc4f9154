namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// Helper class to structure invoice data
/// </summary>
public class InvoiceOverview : InvoiceBase
{
	/// <summary>
	/// Gesamtbetrag
	/// </summary>
	public decimal? Total { get; set; }

	/// <summary>
	/// Bemerkungen
	/// </summary>
	public string? Remarks => Notes.Line;

	/// <summary>
	/// Rechnungsempfänger Id
	/// </summary>
	public string? CustomerName => Buyer.Company?.Name;
}
