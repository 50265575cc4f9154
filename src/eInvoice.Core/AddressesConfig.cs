using System.Text;
using log4net;

namespace eInvoice.Core
{
    /// <summary>
    /// Settings of the address dump (section eInvoiceShuttle.Core:Addresses)
    /// </summary>
    public class AddressesConfig
    {
        public const string AddressesSection = "eInvoiceShuttle.Core:Addresses";

        public bool Dump { get; set; }
        public string? OutputFile { get; set; }
        public string? Delimiter { get; set; } = ";";
        public string? Encoding { get; set; }
    }

    public static class EncodingExtensions
    {
        /// <summary>
        /// The encoding of the given name, e.g. "utf-8" or "windows-1252"
        /// </summary>
        public static Encoding ToEncoding(this string encodingName, ILog? log)
        {
            // The name is trimmed, so " utf-8 " works. An unknown name throws from
            // Encoding.GetEncoding.
            var encoding = Encoding.GetEncoding(encodingName.Trim());
            log?.Debug($"Using encoding {encoding.WebName}");
            return encoding;
        }
    }
}
