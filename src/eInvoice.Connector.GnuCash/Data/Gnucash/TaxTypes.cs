/*
 * Tax kinds with explicit codes: 1 for Value, 2 for Percent.
 */
namespace eInvoice.Connector.GnuCash.Data.Gnucash
{
    public enum TaxTypes
    {
        Value = 1,
        Percent = 2,
    }
}
