/*
 * Looks up the display name of an invoice type for a culture in a JSON translation file.
 * Initialize must run first; until then GetTranslation returns the enum name itself.
 */
using System;
using System.Globalization;
using System.IO;
using eInvoice.Abstractions.Interfaces;
using eInvoice.Abstractions.Utilities;
using log4net;

namespace eInvoice.Connector.GnuCash;

/// <summary>
/// Names of the invoice types by culture, read from config/InvoiceTypes.json
/// </summary>
public static class InvoiceTypeHelper
{
    private static TranslationHelper? _translations;

    public static void Initialize(ILog log)
    {
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", ConstantsEnums.InvoiceTypeFile);
        _translations = TranslationHelper.CreateFromJson(file);
        log.Debug($"Invoice type names read from '{file}'");
    }

    public static string GetTranslation(InvoiceTypes invoiceType, CultureInfo ci)
    {
        var key = invoiceType.ToString();
        // Falls back to the enum name (for example CREDITNOTE) when nothing was loaded or the
        // culture's table has no entry for the key.
        return _translations != null && _translations.GetTranslations(ci).TryGetValue(key, out var name) ? name : key;
    }
}
