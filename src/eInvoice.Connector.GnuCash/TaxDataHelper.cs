using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Utilities;
using log4net;

namespace eInvoice.Connector.GnuCash;

/// <summary>
/// Tax categories with their VATEX codes and reasons, read from config/TaxData.json
/// </summary>
public class TaxDataHelper
{
    private readonly List<TaxData> _taxData;

    public TaxDataHelper(ILog log)
    {
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", ConstantsEnums.TaxDataFile);
        try
        {
            var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            // A file holding only JSON null gives an empty list, so every lookup then returns
            // false instead of failing.
            _taxData = JsonSerializer.Deserialize<List<TaxData>>(File.ReadAllText(file), options) ?? new List<TaxData>();
            log.Debug($"{_taxData.Count} tax categories read from '{file}'");
        }
        catch (Exception ex)
        {
            // Any failure, whether a missing file, bad JSON or a wrong shape, surfaces as one
            // InvalidDataException that names the file.
            throw new InvalidDataException($"Error reading tax data from JSON file '{file}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Finds the tax category and sets its reason for the culture (culture name, then language, then English, then the first reason given).
    /// </summary>
    /// <returns>false if the category is unknown</returns>
    public bool GetDataForCulture(CultureInfo ci, string category, ref TaxData? taxData)
    {
        // Matched case-insensitively; if the file lists a category twice, the first entry wins.
        var data = _taxData.FirstOrDefault(t => string.Equals(t.TaxCategory, category, StringComparison.OrdinalIgnoreCase));
        if (data == null) return false;

        // A copy, so setting TaxReason for one culture never changes the shared list entry; the
        // TaxReasons dictionary itself is shared, not copied.
        taxData = new TaxData { TaxCategory = data.TaxCategory, VatexCode = data.VatexCode, TaxReasons = data.TaxReasons };
        var reasons = data.TaxReasons;
        // With no reasons given, TaxReason stays unset on the copy.
        if (reasons != null && reasons.Count > 0)
        {
            taxData.TaxReason = reasons.TryGetValue(ci.Name, out var reason) || reasons.TryGetValue(ci.TwoLetterISOLanguageName, out reason)
                || reasons.TryGetValue(TranslationHelper.DefaultLanguage, out reason)
                ? reason
                : reasons.Values.First();
        }
        return true;
    }
}
