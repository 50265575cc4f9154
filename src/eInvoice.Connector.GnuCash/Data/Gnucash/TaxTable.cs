using System.Collections.Generic;

namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// A GnuCash tax table. TableEntries starts as an empty list, and ParentRef stays null when there
/// is no parent table.
/// </summary>
public class TaxTable
{
	/// <summary>GUID of the tax table.</summary>
	public string? Guid { get; set; }

	/// <summary>Name of the tax table.</summary>
	public string? Name { get; set; }

	/// <summary>List of tax table entries.</summary>
	public List<TaxTableEntry> TableEntries { get; set; } = new List<TaxTableEntry>();

	/// <summary>Parent tax table, if any.</summary>
	public TaxTable? ParentRef { get; set; }

	/// <summary>Invisible flag for the tax table.</summary>
	public bool Invisible { get; set; }

	/// <summary>Reference count for the tax table.</summary>
	public long RefCount { get; set; }
}
