namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// Help class to structure transaction data
/// </summary>
public class TransactionSplit
{
	/// <summary>
	/// Account Name
	/// </summary>
	public string? AccountName { get; set; }

	/// <summary>
	/// Memo, optional
	/// </summary>
	public string? Memo { get; set; }

	/// <summary>
	/// Is this gnucash Debit or Credit?
	/// </summary>
	public string? Action { get; set; }

	/// <summary>
	/// Value (Debit, -Credit)
	/// </summary>
	public decimal Value { get; set; }

	/// <summary>
	/// Reference to the account
	/// </summary>
	public AccountDef AccountRef { get; internal set; }

	/// <summary>
	/// Database GUID
	/// </summary>
	public string Guid { get; internal set; }

	/// <summary>
	/// Reference to the transaction instance
	/// </summary>
	public Transaction TransactionRef { get; internal set; }
}
