using System;
using System.Collections.Generic;
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Interfaces;

namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// Helper class to structure invoice data
/// </summary>
public class Invoice : InvoiceBase, IInvoice
{
	/// <summary>
	/// Kundenlieferanschrift vorhanden?
	/// </summary>
	public bool HasDeliveryAddress
	{
		get
		{
			return false;
		}
	}

	/// <summary>
	/// Hat die Rechnung einzelne Positionenrabatte?
	/// </summary>
	public bool HasItemsDiscount
	{
		get
		{
			// True as soon as one item has a nonzero discount value.
			foreach (InvoiceEntry item in localItems)
				if (item.DiscountValue != 0) return true;
			return false;
		}
	}

	/// <summary>
	/// Invoice type.
	/// </summary>
	public string InvoiceType { get; set; } = string.Empty;

	/// <summary>
	/// Invoice Type.
	/// </summary>
	public InvoiceTypes InvoiceTypeName { get; set; }

	/// <summary>
	/// Culture for language, currency and number formats
	/// </summary>
	public System.Globalization.CultureInfo CI { get; set; } = System.Globalization.CultureInfo.CurrentCulture;

	/// <summary>
	/// Gets or sets SellerData.
	/// </summary>
	/// <value>The seller.</value>
	public SellerData Seller { get; set; } = new SellerData();

	/// <summary>
	/// Is the invoice a credit note?
	/// </summary>
	public bool IsCreditNote = false;

	/// <summary>
	/// Lieferdatum
	/// </summary>
	public DateTime? DeliveryDate { get; set; }

	#region Project

	/// <summary>
	/// Projekt-Id
	/// </summary>
	public string ProjectId { get; set; } = string.Empty;

	/// <summary>
	/// Projektname
	/// </summary>
	public string ProjectName { get; set; } = string.Empty;
	#endregion Project

	#region Terms

	/// <summary>
	/// Terms
	/// </summary>
	public BillTerms Terms { get; set; } = null!;

	/// <summary>
	/// Zahlungsziel in Tagen
	/// </summary>
	public int TermsDueDays => Terms?.DueDays ?? 0;

	/// <summary>
	/// Zahlungsziel e.g.: "14 Tage"
	/// </summary>
	public string TermsDescription { get; set; } = string.Empty;
	#endregion Terms

	#region Reference

	/// <summary>
	/// True when any project, contract or order reference is set.
	/// </summary>
	public bool HasReference =>
		!string.IsNullOrEmpty(ProjectId) ||
		!string.IsNullOrEmpty(ProjectName) ||
		!string.IsNullOrEmpty(Contract) ||
		!string.IsNullOrEmpty(PurchaseOrder) ||
		!string.IsNullOrEmpty(SalesOrder);

	/// <summary>
	/// Vertrags-Reference
	/// </summary>
	public string Contract { get; set; } = string.Empty;

	/// <summary>
	/// Einkaufsreferenz/ Auftragsnummer
	/// </summary>
	public string PurchaseOrder { get; set; } = string.Empty;

	/// <summary>
	/// Buyers order number
	/// </summary>
	public string SalesOrder { get; set; } = string.Empty;
	#endregion Reference

	#region Items
	/// <summary>
	/// Invoice Position
	/// </summary>
	public List<IInvoiceEntry> Items
	{
		// Returns a new list on each call; adding to it does not change the invoice.
		get
		{
			List<IInvoiceEntry> items = new List<IInvoiceEntry>();
			for (int i = 0; i < localItems.Count; i++)
				items.Add(localItems[i]);
			return items;
		}
	}

	/// <summary>
	/// Invoice Position
	/// </summary>
	public List<InvoiceEntry> SumItems
	{
		// Running totals, one per item; a new list on each call.
		get
		{
			List<InvoiceEntry> items = new List<InvoiceEntry>();
			for (int i = 0; i < localSumItems.Count; i++)
				items.Add(localSumItems[i]);
			return items;
		}
	}

	/// <summary>
	/// Invoice Position
	/// </summary>
	public List<InvoiceTaxEntry> TaxEntries
	{
		// Comes out in ascending tax rate order because _taxEntries is sorted by rate.
		get
		{
			List<InvoiceTaxEntry> entries = new List<InvoiceTaxEntry>();
			foreach (KeyValuePair<decimal, InvoiceTaxEntry> pair in _taxEntries)
				entries.Add(pair.Value);
			return entries;
		}
	}

	/// <summary>
	/// Number of items
	/// </summary>
	public int ItemsCount => localItems.Count;

	/// <summary>
	/// Alle Zahlungen eingegangen?
	/// </summary>
	public bool AllPayed { get; set; }

	/// <summary>
	/// Runden-Rest von dem Gesamtnetto
	/// </summary>
	public decimal RoundingDiff { get; internal set; }

	/// <summary>
	/// Gesamt Nettoeinzelbetrag in Rechnung Positionen
	/// </summary>
	public decimal NetAmountSum { get; internal set; }

	/// <summary>
	/// Gesamt Steuereinzelbetrag in Rechnung Positionen
	/// </summary>
	public decimal TaxSum { get; internal set; }

	/// <summary>
	/// Gesamt Bruttoeinzelbetrag in Rechnung Positionen
	/// </summary>
	public decimal GrossAmountSum { get; internal set; }

	internal List<InvoiceEntry> localItems { get; set; } = new List<InvoiceEntry>();
	internal List<InvoiceEntry> localSumItems { get; set; } = new List<InvoiceEntry>();
	/// <summary>
	/// Keyed by tax rate in percent, e.g. 19; one entry per rate that produced tax.
	/// </summary>
	internal SortedDictionary<decimal, InvoiceTaxEntry> _taxEntries = new SortedDictionary<decimal, InvoiceTaxEntry>();
	#endregion Items

	#region TaxAreas
	/// <summary>
	/// Hat die Rechnung Steuersätze ungleich null?
	/// </summary>
	public bool HasVat
	{
		get
		{
			foreach (KeyValuePair<decimal, InvoiceTaxEntry> pair in _taxEntries)
				if (pair.Value.TaxRate != 0) return true;
			return false;
		}
	}

	/// <summary>
	/// Hat die Rechnung mehrere Steuersätze?
	/// </summary>
	public bool HasMultipleVat
	{
		get
		{
			// Counts distinct nonzero rates, so one nonzero rate plus a zero rate does not count
			// as multiple.
			HashSet<decimal> nonZeroVatRates = new HashSet<decimal>();
			foreach (KeyValuePair<decimal, InvoiceTaxEntry> pair in _taxEntries)
				if (pair.Value.TaxRate != 0)
					nonZeroVatRates.Add(pair.Value.TaxRate);
			return nonZeroVatRates.Count > 1;
		}
	}
	#endregion TaxAreas

	#region TaxCodes
	/// <summary>
	/// Steuercodes der Rechnung
	/// </summary>
	public List<TaxData> TaxCodes { get; internal set; } = new List<TaxData>();

	/// <summary>
	/// Befinden sich TaxCodes in der Rechnung ?
	/// </summary>
	public bool HasTaxCodes => TaxCodes != null && TaxCodes.Count > 0;


	/// <summary>
	/// A column is needed only when the items use more than one tax category; with zero or one item
	/// this is false.
	/// </summary>
	public bool NeedsTaxCodesColumn
	{
		get
		{
			HashSet<string> categories = new HashSet<string>();
			foreach (InvoiceEntry item in localItems)
				categories.Add(item.TaxCategory);
			return categories.Count > 1;
		}
	}
	#endregion TaxCodes

	#region Actions
	/// <summary>
	/// Keys are the action names found in the item notes; each one found is set to true.
	/// </summary>
	public Dictionary<string, bool> Actions { get; internal set; } = new Dictionary<string, bool>();
	#endregion Actions

	/// <summary>
	/// List of related transactions, generated by the GnuCash Connector
	/// </summary>
	internal List<TransactionSplit> Transactions { get; set; } = new List<TransactionSplit>();
}
