using System;

namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// Help class to structure transaction data
/// </summary>
public class Transaction
{
	/// <summary>
	/// Posted date (maps to tx_posted).
	/// In gnucash's default timezone. Use ConvertToGnuCashDate to convert it into GnuCash's expected format.
	/// </summary>
	public DateTime Date { get; set; }

	/// <summary>
	/// The description of the transaction (maps to description)
	/// </summary>
	public string Description { get; set; }

	/// <summary>
	/// The transaction number field (maps to num)
	/// (Can be used for invoice Ids or other arbitrary back-reference)
	/// </summary>
	public string Reference { get; set; }

	/// <summary>
	/// Transaction currency guid (maps to currency_guid)
	/// </summary>
	public string? Currency { get; set; }

	/// <summary>
	/// The database guid for this transaction.
	/// </summary>
	public string Guid { get; set; }
}
