namespace eInvoice.Abstractions.Dto
{
    /// <summary>
    /// Billing terms as GnuCash keeps them in the table billterms
    /// </summary>
    public class BillTerms
    {
        public string? Guid;
        /// <summary>
        /// Days until payment is due, read from column duedays; Invoice.TermsDueDays gives 0 when
        /// no terms are set.
        /// </summary>
        public int DueDays;
        public string? Name;
        public string? Description;
    }
}
