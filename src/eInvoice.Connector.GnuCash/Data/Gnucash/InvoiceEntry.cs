using System;
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Interfaces;
using eInvoice.Abstractions.Utilities;

namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// Contains the position data of the invoice that contains the total amount.
/// </summary>
public class BaseInvoiceEntry
{
	/// <summary>
	/// GUID of the entry
	/// </summary>
	public string Guid { get; internal set; }

	/// <summary>
	/// Position in the invoice document
	/// </summary>
	public string Position { get; internal set; } = string.Empty;

	/// <summary>
	/// Date the order was placed
	/// </summary>
	public DateTime? Date { get; internal set; }

	/// <summary>
	/// Buchungsdatum
	/// </summary>
	public DateTime? DateEntered { get; internal set; }

	/// <summary>
	/// Description of the item
	/// </summary>
	public string Description { get; internal set; } = string.Empty;

	/// <summary>
	/// Quantity of the item
	/// </summary>
	public decimal Quantity { get; internal set; }

	/// <summary>
	/// Price of the item
	/// </summary>
	public decimal Price { get; internal set; }

	/// <summary>
	/// Tax amount
	/// </summary>
	public decimal TaxAmount { get; internal set; }

	/// <summary>
	/// Taxation Flag
	/// </summary>
	public bool Taxable { get; internal set; }

	/// <summary>
	/// Taxable Inclusive Flag
	/// </summary>
	public bool TaxIncluded { get; internal set; }

	/// <summary>
	/// Eine Referenz auf den Steuertarif
	/// </summary>
	public TaxTable TaxTableRef { get; internal set; }

	/// <summary>
	/// Rabattsatz
	/// </summary>
	public decimal Discount { get; internal set; }

	/// <summary>
	/// Art des Rabattsatzes
	/// </summary>
	public DiscountTypes DiscountType { get; internal set; }

	/// <summary>
	/// Art des Rabattwirkung
	/// </summary>
	public DiscountHows DiscountHow { get; internal set; }

	public BaseInvoiceEntry Clone()
	{
		// This is a shallow copy, so TaxTableRef still points to the same TaxTable instance as the
		// original entry.
		return (BaseInvoiceEntry)this.MemberwiseClone();
	}
}

public class InvoiceTaxEntry
{
	public string TaxId { get; internal set; }
	public decimal TaxRate { get; internal set; }
	public decimal TaxSum { get; internal set; }
	public decimal Netto { get; internal set; }
}

/// <summary>
/// A single invoice line, with its computed amounts and the notes attached to it.
/// </summary>
public class InvoiceEntry : BaseInvoiceEntry, IInvoiceEntry
{
	public decimal NetAmount { get; internal set; }
	public decimal DiscountValue { get; internal set; }
	public decimal PriceElement { get; internal set; }
	public decimal GrossAmount { get; internal set; }
	public decimal TaxValue { get; internal set; }
	public string TaxCategory { get; internal set; } = string.Empty;
	public NotesParser Notes { get; internal set; } = new NotesParser();
	public TaxData TaxData { get; set; }
	public decimal TaxPercent
	{
		get
		{
			// The rate is reported only for a taxable line whose table has exactly one Percent
			// entry. For example, one Percent entry of 19 gives 19m. Two entries, a non-percent
			// type, a missing table or Taxable false all give 0m.
			if (Taxable && TaxTableRef?.TableEntries is { Count: 1 } list && list[0].TaxType == TaxTypes.Percent)
				return list[0].Amount;
			return 0m;
		}
	}

	/// <summary>
	/// Both Notes and the action value must be non-null for this to be true.
	/// </summary>
	public bool HasAction(string action) => Notes is not null && Notes[action] is not null;

	/// <summary>
	/// Returns an empty string instead of null when the action has no value.
	/// </summary>
	public string GetAction(string action) => Notes[action] ?? string.Empty;
}
