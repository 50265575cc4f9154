/*
 * Lists account categories that AccountReader matches, case-insensitively, against each row's
 * account_type text; unparsable text falls back to NONE.
 */
namespace eInvoice.Connector.GnuCash.Data.Gnucash
{
    public enum AccountTypes
    {
        NONE,
        BANK,
        CASH,
        CREDIT,
        ASSET,
        LIABILITY,
        STOCK,
        MUTUAL,
        CURRENCY,
        INCOME,
        EXPENSE,
        EQUITY,
        RECEIVABLE,
        PAYABLE,
        ROOT,
        TRADING,
        CHECKING,
        SAVINGS,
        MONEYMRKT,
        CREDITLINE,
    }
}
