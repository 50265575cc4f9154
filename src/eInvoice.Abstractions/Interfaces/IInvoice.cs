/*
 * Declares the read-only contract for an invoice and its line entries: header data, parties,
 * dates, flags, items, tax codes and summary amounts. InvoiceTypes lists the document kinds, with
 * ERROR as one of its values. Consumers read an implementation through these getters only; the one
 * setter is on an entry's TaxData.
 */
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace eInvoice.Abstractions.Interfaces
{
    public interface IInvoice
    {
        bool Valid { get; }
        string ErrorMsg { get; }
        string InvoiceId { get; }
        string InvoiceType { get; }
        InvoiceTypes InvoiceTypeName { get; }
        CultureInfo CI { get; }
        string Symbol { get; }
        string Currency { get; }

        /// <summary>
        /// The dates are nullable, so an implementation may leave any of them unset.
        /// </summary>
        DateTime? InvoiceDate { get; }
        DateTime? DueDate { get; }
        DateTime? DeliveryDate { get; }
        string TermsDescription { get; }
        NotesParser Notes { get; }

        decimal? Payed { get; }
        /// <summary>
        /// Actions is keyed by action name and maps each one to a flag.
        /// </summary>
        Dictionary<string, bool> Actions { get; }
        bool HasReference { get; }
        bool HasVat { get; }
        bool HasMultipleVat { get; }
        bool HasDeliveryAddress { get; }
        bool HasItemsDiscount { get; }
        bool HasTaxCodes { get; }
        bool NeedsTaxCodesColumn { get; }
        string? ProjectId { get; }
        string? ProjectName { get; }
        string? Contract { get; }
        string? PurchaseOrder { get; }
        string? SalesOrder { get; }
        SellerData Seller { get; }
        CustomerData Buyer { get; }
        /// <summary>
        /// Items and TaxCodes are returned as List instances, so a caller holding the reference can
        /// change their contents.
        /// </summary>
        List<IInvoiceEntry> Items { get; }
        List<TaxData> TaxCodes { get; }
        /// <summary>
        /// These four summary amounts are separate getters, so their sums are not derived anywhere
        /// in this interface.
        /// </summary>
        decimal NetAmountSum { get; } // For invoice Summaries

        decimal TaxSum { get; } // For invoice Summaries
        decimal RoundingDiff { get; } // For invoice Summaries
        decimal GrossAmountSum { get; } // For invoice Summaries
    }
    public enum InvoiceTypes
    {
        ERROR,
        INVOICE,
        CREDITNOTE,
        PURCHASEORDER,
        PRICEREQUEST,
        INVOICENOTBILLED,
        ORDER,
        COLLECTIVE_SMALL_INVOICE
    }

    public interface IInvoiceEntry
    {
        string? Position { get; }
        string Description { get; }
        /// <summary>
        /// TaxData is the only settable member of an entry, so a tax category can be assigned after
        /// the entry exists.
        /// </summary>
        TaxData TaxData { get; set; }
        DiscountHows DiscountHow { get; }
        decimal Quantity { get; }
        decimal Price { get; }
        decimal TaxAmount { get; }
        bool TaxIncluded { get; }
        decimal NetAmount { get; }
        /// <summary>
        /// Netto
        /// </summary>
        decimal DiscountValue { get; }
        /// <summary>
        /// Netto
        /// </summary>
        decimal PriceElement { get; }
        decimal GrossAmount { get; }
        /// <summary>
        /// Percents
        /// </summary>
        decimal TaxPercent { get; }
        /// <summary>
        /// HasAction and GetAction look up a single action by name.
        /// </summary>
        bool HasAction(string action);
        string GetAction(string action);
        NotesParser Notes { get; }
    }
}
