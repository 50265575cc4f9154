/*
 * Holds a party's contact details and address lines; the constructor turns blank contact values
 * into null and drops trailing blank address lines.
 */
using System.Collections.Generic;

namespace eInvoice.Abstractions.Dto
{
    public class AddressData
    {
        public bool HasAddress { get; private set; } = false;
        public string? Contact;
        public string? Phone;
        public string? Fax;
        public string? Mail;
        public List<string> OrgAddrLines = new List<string>();
        public List<string> AddrLines = new List<string>();
        public string? PostCode;
        public string? City;
        public string? Street;
        public string? Country;
        public string? SubCountry;
        public string? CountryCode; // two digit code
        public string? Culture;
        public AddressData(string addrname, IEnumerable<string> addr, string phone, string email, string fax)
        {
            // Empty or whitespace-only inputs become null, so the IsNullOrEmpty checks below treat
            // them as absent.
            Contact = !string.IsNullOrWhiteSpace(addrname) ? addrname : null;
            Phone = !string.IsNullOrWhiteSpace(phone) ? phone : null;
            Mail = !string.IsNullOrWhiteSpace(email) ? email : null;
            Fax = !string.IsNullOrWhiteSpace(fax) ? fax : null;
            OrgAddrLines = new List<string>(addr);
            //Remove last lines if empty
            for (int i = OrgAddrLines.Count - 1; i >= 0; --i)
            {
                // The loop stops at the last non-blank line, so inner blanks stay: ["A", "", "B",
                // " "] becomes ["A", "", "B"].
                if (!string.IsNullOrWhiteSpace(OrgAddrLines[i]))
                    break;
                OrgAddrLines.RemoveAt(i);
            }
            // AddrLines is a separate copy, so editing it leaves OrgAddrLines unchanged.
            AddrLines = new List<string>(OrgAddrLines);
            // Only remaining lines, contact, phone, fax or mail count here; City, Street and the
            // other fields are not checked.
            HasAddress = AddrLines.Count > 0 || !string.IsNullOrEmpty(Contact) || !string.IsNullOrEmpty(Phone) || !string.IsNullOrEmpty(Fax) || !string.IsNullOrEmpty(Mail);
        }
    }
}
