/*
 * Groups buyer data (identifiers, terms, company, optional billing and shipping addresses, notes)
 * and seller data (company, address, bank account) as plain field holders.
 */
using eInvoice.Abstractions.Utilities;

namespace eInvoice.Abstractions.Dto
{
    public class CustomerData
    {
        public string Guid;
        public string? Id;
        public string? BuyerReference;
        public BillTerms Terms;
        public CompanyData Company;
        public AddressData? Address;
        public AddressData? ShipAddress;
        public NotesParser Notes;
    }
    public class SellerData
    {
        public CompanyData Company;
        public AddressData Address;
        public AccountData Account;
    }
}
