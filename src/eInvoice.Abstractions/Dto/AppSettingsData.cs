namespace eInvoice.Abstractions.Dto
{
    public sealed class AppSettingsData
    {
        public enum CultureModes { Auto, Force };
        /// <summary>
        /// Only DefaultAction and ActionNotesLineDelimiter start as empty strings; the other string
        /// settings stay null until set.
        /// </summary>
        public string DefaultAction { get; set; } = "";
        // Translate
        public string NotesDelimiter { get; set; } //Delimiter for action script for notes
        public bool TranslateNotes { get; set; } // Yes or not
        public bool TranslateItems { get; set; } // Yes or not
        //PaymentTerms
        public string PaymentTerms { get; set; } //Allow define terms from where ever
        public string PaymentTermsNothingToPay { get; set; }
        /// <summary>
        /// For example, with 5 here an amount of 5.00 or 4.99 counts as "0 Day", while 5.01 does
        /// not.
        /// </summary>
        public decimal PaymentTermsIgnoreAmount { get; set; } // if amount lower or equal than this value the payment terms treated as "0 Day"
        public string DeliveryDateFormat { get; set; } //How display a delivery range, StartDate and empty or range or empty and EndDate
        public string ActionNotesLineDelimiter { get; set; } = "";
        public string ProjectRefNotes { get; set; }
        public string ProjectNameNotes { get; set; }
        public string ContractRefNotes { get; set; }
        public string PurchaseOrderRefNotes { get; set; }
        public string SalesOrderRefNotes { get; set; }
        public string BuyerRefNotes { get; set; }
        public string DeliveryDateNotes { get; set; }
        /// <summary>
        /// Without a setting this is Auto, the first enum value.
        /// </summary>
        public CultureModes CultureMode { get; set; }
        public string Culture { get; set; }
        public string DefaultCountry { get; set; }
        public string SellerTradingName { get; set; }
        public string SellerLegalInformation { get; set; }
        /// <summary>
        /// Used as account data for the seller, field by field like AccountData.
        /// </summary>
        public string AccountType { get; set; }
        public string AccountOwner { get; set; }
        public string AccountIBAN { get; set; }
        public string AccountBIC { get; set; }
        public string AccountBank { get; set; }
    }
}
