/*
 * Selects between two file formats, XML and SQLite.
 */
namespace eInvoice.Connector.GnuCash.Data.Gnucash
{
    public enum GnuCashFileFormats
    {
        XML,
        SQLite
    }
}
