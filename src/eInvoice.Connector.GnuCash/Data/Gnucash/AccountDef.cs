namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// Plain field holder for one GnuCash account. Guid, Name and Description are marked non-null but
/// stay null until something assigns them.
/// </summary>
public class AccountDef
{
	/// <summary>GUID of the account.</summary>
	public string Guid = null!;

	/// <summary>Account name in GnuCash.</summary>
	public string Name = null!;

	/// <summary>Account type in GnuCash.</summary>
	public AccountTypes AccountType;

	/// <summary>Account description in GnuCash.</summary>
	public string Description = null!;

	/// <summary>Account commodity in GnuCash.</summary>
	public string? Commodity;

	/// <summary>Account code in GnuCash.</summary>
	public string? Code;

	/// <summary>Hidden flag in GnuCash.</summary>
	public bool Hidden;

	/// <summary>Placeholder flag in GnuCash.</summary>
	public bool Placeholder;
}
