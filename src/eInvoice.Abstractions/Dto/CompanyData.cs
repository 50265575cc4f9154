/*
 * Plain holder for a company's names, tax identifiers, web and electronic address and legal text,
 * all optional.
 */
namespace eInvoice.Abstractions.Dto
{
    public class CompanyData
    {
        public string? Name;
        public string? TradingName;
        public string? Vat;
        public string? Tin;
        public string? Url;
        public string? TaxRegistration;
        public string? LegalInformation;
        public string? ElectronicAddress;
    }
}
