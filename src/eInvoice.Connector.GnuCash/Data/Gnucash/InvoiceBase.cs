using System;
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Utilities;

namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// Header data shared by all invoice views. Valid starts true and ErrorMsg starts empty, so an
/// invoice counts as valid until it is explicitly marked otherwise.
/// </summary>
public class InvoiceBase
{
	/// <summary>
	/// GUID assigned by the Gnucash XMl file format
	/// </summary>
	public string Guid { get; set; }

	/// <summary>GUID of the posted lot</summary>
	public string PostLotGuid { get; set; }

	/// <summary>GUID of the posted transaction</summary>
	public string PostTxnGuid { get; set; }

	/// <summary>GUID of the billing terms</summary>
	public string TermsGuid { get; set; }

	/// <summary>
	/// Validität der Rechnung.
	/// </summary>
	public bool Valid { get; set; } = true;

	/// <summary>
	/// Fehlermeldung beim Einlesen des Invoice.
	/// </summary>
	public string ErrorMsg { get; set; } = string.Empty;

	/// <summary>
	/// Rechnungsnummer
	/// </summary>
	public string InvoiceId { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets CustomerData
	/// </summary>
	/// <value>The buyer.</value>
	public CustomerData Buyer { get; set; } = new CustomerData();

	/// <summary>
	/// Bemerkungen
	/// </summary>
	public NotesParser Notes { get; set; } = new NotesParser();

	/// <summary>
	/// Invoice Date
	/// </summary>
	public DateTime? InvoiceDate { get; set; }

	/// <summary>
	/// Fälligkeitsdatum
	/// </summary>
	public DateTime? DueDate { get; set; }

	/// <summary>
	/// Einfügedatum
	/// </summary>
	public DateTime? DateOpened { get; set; }

	/// <summary>
	/// Job data
	/// </summary>
	public Job JobData { get; set; }

	/// <summary>
	/// Rechnung geöffnet, das heißt, noch nicht bezahlt?
	/// </summary>
	public bool Active { get; set; }

	/// <summary>
	/// Fälliger Zahlbetrag
	/// </summary>
	public decimal? AmountToPay { get; set; }

	/// <summary>
	/// Geflossenes Zahlung
	/// </summary>
	public decimal? Payed { get; set; }

	/// <summary>
	/// Währungsabkürzung
	/// </summary>
	public string Currency { get; set; } = string.Empty;

	/// <summary>
	/// Währungssymbol
	/// </summary>
	public string Symbol { get; set; } = string.Empty;

	/// <summary>
	/// Ist der Rechnung in Gnucash gebucht ?
	/// </summary>
	public bool Booked { get; set; }

	public InvoiceBase Clone()
	{
		// This is a shallow copy. Buyer, Notes and JobData stay shared with the original, so
		// changing them through the clone also changes the original.
		return (InvoiceBase)this.MemberwiseClone();
	}
}
