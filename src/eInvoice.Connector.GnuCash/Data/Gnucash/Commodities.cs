namespace eInvoice.Connector.GnuCash.Data.Gnucash
{
    public class Commodities
    {
        public string Guid { get; set; }   // col: guid
        public string CurrencySymbol { get; set; } // col: mnemonic
        /// <summary>
        /// Defaults to 100 when the row has no fraction value.
        /// </summary>
        public long Fraction { get; set; } // col: fraction
    }

}
