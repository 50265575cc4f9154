/*
 * Database kinds, with Unknown as the default zero value.
 */
namespace eInvoice.Connector.GnuCash.DatabaseHelper
{
    public enum DatabaseTypes
    {
        Unknown,
        SQLite,
        MySQL,
        PostgreSQL
    }
}
