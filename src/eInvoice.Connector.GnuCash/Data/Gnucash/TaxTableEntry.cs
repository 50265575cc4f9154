namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// One line of a tax table. Amount is treated as a percentage only when TaxType is Percent.
/// </summary>
public class TaxTableEntry
{
	/// <summary>Reference to the tax table.</summary>
	public TaxTable? TaxTableRef { get; set; }

	/// <summary>Reference to the account where the tax is posted.</summary>
	public AccountDef? AccountRef { get; set; }

	/// <summary>Tax amount or percentage, depending on the tax type.</summary>
	public decimal Amount { get; set; }

	/// <summary>Type of tax (Percent, Fixed Amount, etc.).</summary>
	public TaxTypes TaxType { get; set; }
}
