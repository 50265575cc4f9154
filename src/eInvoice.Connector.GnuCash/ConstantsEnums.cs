using System.Linq;

namespace eInvoice.Connector.GnuCash;

/// <summary>
/// Holds fixed key strings and file names; changing a value changes what gets looked up or loaded.
/// </summary>
internal class ConstantsEnums
{
    public const string TaxCategoryKey = "taxCategory";

    /// <summary>
    /// Specifies the key used to retrieve VAT ID information from a dictionary.
    /// </summary>
    public const string VatIdKey = "vat";
    public const string TinIdKey = "tin";
    public const string TradingNameKey = "tradingname";
    public const string TaxDataFile = "TaxData.json";
    public const string InvoiceTypeFile = "InvoiceTypes.json";
    public const string DeliveryDateKey = "DeliveryDate";
}
