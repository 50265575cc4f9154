/*
 * Plain holder for one bank account's owner, bank, IBAN, optional BIC and type.
 */
namespace eInvoice.Abstractions.Dto
{
    public class AccountData
    {
        public string? Type;
        public string Owner;
        public string? BIC;
        public string IBAN;
        public string Bank;
    }
}
