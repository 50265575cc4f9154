using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace eInvoice.Abstractions.Dto
{
    public class TaxData
    {
        private Dictionary<string, string>? _taxReasons;

        [JsonPropertyName("taxCategory")]
        public string? TaxCategory { get; set; }
        [JsonPropertyName("vatexCode")]
        public string? VatexCode { get; set; }

        [JsonIgnore] // Exclude in JSON, we only need the Category and the VatexCode from the JSON
        public string? TaxReason { get; set; } // default from taxReasons with vatexCode is first defined in taxReasons, can be overwritten by taxReasons
        [JsonPropertyName("taxReasons")]
        public Dictionary<string, string>? TaxReasons
        {
            get => _taxReasons;
            // Stores a copy with case-insensitive keys, so lookups ignore case and later changes
            // to the given dictionary do not show here. Duplicate keys that differ only in case
            // make the copy throw.
            set => _taxReasons = value == null
                ? null
                : new Dictionary<string, string>(value, StringComparer.OrdinalIgnoreCase);
        }
    }
    public enum DiscountTypes
    {
        PERCENT, VALUE
    }
    public enum DiscountHows
    {
        PRETAX, SAMETIME, POSTTAX
    }
}
