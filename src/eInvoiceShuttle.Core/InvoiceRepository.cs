/*
 * Keeps a list of invoice overviews read from a GnuCash database through a GnuCashHelper, and
 * narrows that list with a stack of stored filters. A connection comes first, set up from a
 * DatabaseConfiguration or a serialized key. The new helper replaces the old one only once it
 * initializes, and calls that read invoices throw until a helper exists. Refresh asks the helper
 * to reload, copies its overviews into the unfiltered list, then replays every stored filter over
 * it in order, so the filtered view follows new data. DumpAddresses fetches each full invoice and
 * writes one CSV row per distinct buyer id.
 */
using eInvoice.Abstractions.Dto;
using eInvoice.Connector.GnuCash;
using eInvoice.Connector.GnuCash.Data.Gnucash;
using eInvoice.Connector.GnuCash.Utilities;
using eInvoice.Core.Common;
using DatabaseHelper = eInvoice.Connector.GnuCash.DatabaseHelper;
using log4net;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace eInvoiceShuttle.Core;

public class InvoiceRepository : IInvoiceRepository, IDisposable
{
    readonly IConfiguration _config;
    GnuCashHelper _gnuCashHelper;
    private string _connectionKey;
    private static readonly ILog Log = LogManager.GetLogger("GnuCash");
    /// <summary>
    /// Passed unchanged to each GnuCashHelper created on connect.
    /// </summary>
    private IReadOnlyDictionary<string, string> _aliasTable;
    public InvoiceRepository(IConfiguration config, IReadOnlyDictionary<string, string> aliasTable)
    {
        _config = config;
        _aliasTable = aliasTable;
    }

    public void Clear()
    {
        // Empties the current view: the filtered list if one has been set, otherwise the
        // unfiltered list itself. Stored filters stay, so a later refresh replays them.
        InvoiceOverviews?.Clear();
    }
    List<InvoiceOverview> _invoiceOverviewsOriginal = new List<InvoiceOverview>();
    /// <summary>
    /// Returns the filtered list once ApplyFilter or UpdateInvoiceOverviews has set it, and the
    /// unfiltered list before that.
    /// </summary>
    public IList<InvoiceOverview> InvoiceOverviews => _invoiceOverviews ?? _invoiceOverviewsOriginal;
    public IList<InvoiceOverview> InvoiceOverviewsOriginal => _invoiceOverviewsOriginal;
    /// <summary>
    /// With no stored filters, RecreateFilter points this at the same list object as
    /// _invoiceOverviewsOriginal, so the two properties then share one list.
    /// </summary>
    List<InvoiceOverview> _invoiceOverviews = null!; // account for filtering
    /// <summary>
    /// Empty string when no connection has been set up, or after Dispose.
    /// </summary>
    public string Title => _gnuCashHelper?.Title ?? string.Empty;


    /// <summary>
    /// Sets up a connection to the GnuCash database using the provided configuration.
    /// </summary>
    /// <param name="dbConfig">The database configuration to use.</param>
    /// <param name="ex">The exception that occurred during the process, if any.</param>
    /// <returns>True if the connection was successfully established, false otherwise.</returns>
    public bool SetDatabaseConnection(DatabaseConfiguration dbConfig, out Exception? ex)
    {
        ex = null;
        try
        {
            if (dbConfig == null)
            {
                ex = new ArgumentNullException(nameof(dbConfig));
                return false;
            }
            if (!DatabaseHelper.ConnectStringBuilder.CreateGnuCashConnectString(
                dbConfig.DatabaseType,
                out Exception ex2,
                out string connectString,
                dbConfig.FileName, dbConfig.Host,
                dbConfig.Port.ToString(), dbConfig.User, dbConfig.Password, dbConfig.DatabaseName))
            {
                ex = ex2;
                Log.Error($"Create connection string error:{ex?.Message}");
                return false;
            }
            // Built apart from the current helper, so a failed connect leaves the existing
            // connection in use.
            var tempHelper = new GnuCashHelper(_config, _aliasTable);
            Exception? ex3 = null;
            // An empty connect string short-circuits before Initialize, so ex3 stays null and the
            // caller gets false with no exception.
            if (string.IsNullOrEmpty(connectString) || !tempHelper.Initialize(dbConfig.DatabaseType, connectString, out ex3))
            {
                ex = ex3;
                tempHelper.Dispose();
                Log.Error($"Failed to initialize GnuCashHelper: {ex?.ExtMessage()}");
                return false;
            }

            // The old helper is disposed only after the new one initialized. Connecting does not
            // load overviews; Refresh does that.
            _gnuCashHelper?.Dispose();
            _gnuCashHelper = tempHelper;
            return true;
        }
        catch (Exception ex4)
        {
            ex = ex4;
            Log.Error($"Error in SetDatabaseConnection: {ex?.Message}");
            return false;
        }
    }

    public bool SetDatabaseConnection(string connectionKey, out Exception? ex)
    {
        DatabaseConfiguration dbConfig = null;
        string dbInfo = string.Empty;
        // Stored even when deserializing or connecting fails.
        _connectionKey = connectionKey;
        ex = null;
        try
        {
            dbConfig = DatabaseConfiguration.Deserialize(connectionKey);
            if (dbConfig.DatabaseType == DatabaseHelper.DatabaseTypes.SQLite)
            {
                dbInfo = $"Type:{dbConfig.DatabaseType}, File:{dbConfig.FileName}";

            }
            else

            {
                dbInfo = $"Type:{dbConfig.DatabaseType}, Host:{dbConfig.Host}, Port:{dbConfig.Port}, DB:{dbConfig.DatabaseName}";
            }
            return SetDatabaseConnection(dbConfig, out ex);
        }
        catch (Exception ex2)
        {
            ex = ex2;
            return false;
        }
        finally
        {
            // This runs after either return and can still change ex. If Deserialize threw, or
            // returned null so that reading DatabaseType threw, the caller receives this wrapper
            // with the original error as its inner exception.
            if (dbConfig == null)
            {    // this could happen when the connectionKey is invalid
                ex = new Exception("Cannot deserialize database configuration.", ex);
            }
            else if (ex != null) Log.Error($"Failed to connect to: {dbInfo}");
            else Log.Info($"Successfully connect to: {dbInfo}");
        }
    }

    List<(FilterType, string)> _filters = new List<(FilterType, string)>();

    public void ApplyFilter(FilterType filterType, string pattern)
    {
        // Filters the current view rather than the original, so successive calls narrow the result
        // (logical AND). An invalid regex throws here, before the pair is stored.
        _invoiceOverviews = ApplyFilter(_invoiceOverviews ?? _invoiceOverviewsOriginal, filterType, pattern);
        _filters.Add((filterType, pattern)); // store for re-application if invoices are reloaded
    }

    /// <summary>
    /// Rebuilds the view from the unfiltered list by applying the stored filters in the order they
    /// were added.
    /// </summary>
    private void RecreateFilter()
    {
        _invoiceOverviews = _invoiceOverviewsOriginal;
        foreach (var (filterType, pattern) in _filters)
        {
            _invoiceOverviews = ApplyFilter(_invoiceOverviews, filterType, pattern);
        }
    }


    public Invoice GetInvoice(string invoiceId)
    {
        GuardGnuHelper();
        return _gnuCashHelper!.GetInvoice(invoiceId);
    }

    public List<Invoice> GetInvoices(IEnumerable<string> invoiceIds)
    {
        GuardGnuHelper();
        return _gnuCashHelper!.GetInvoices(invoiceIds!);
    }

    /// <summary>
    /// Order matters: the unfiltered list must be reloaded before the filters are replayed over it.
    /// </summary>
    public void UpdateInvoiceOverviews()
    {
        GetInvoiceOverviews();
        RecreateFilter();
    }

    public bool Refresh(out Exception? ex, bool keepOpen = false)
    {
        GuardGnuHelper();
        var result = _gnuCashHelper.Refresh(out ex, keepOpen);
        // On failure neither list is touched, so the previous view remains.
        if (!result) return false;  // error already logged in _gnuCashHelper.Refresh
        // update our data type from _gnuCashHelper.InvoiceOverviews
        UpdateInvoiceOverviews();
        return result;
    }

    private void GuardGnuHelper()
    {
        if (_gnuCashHelper == null) throw new InvalidOperationException("GnuCashHelper is not initialized.");
    }

    public void Dispose()
    {
        _gnuCashHelper?.Dispose();
        _gnuCashHelper = null!;
    }

    /// <summary>
    /// There are three modes. Plain text compares whole values ignoring case. A pattern with * or ?
    /// becomes an anchored regex. An "r:" prefix (any case) uses the rest as an unanchored .NET
    /// regex, which can match anywhere in the value. A null or empty pattern returns the input list
    /// object itself.
    /// </summary>
    private List<InvoiceOverview> ApplyFilter(List<InvoiceOverview>? overviews, FilterType filterType, string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return overviews;

        bool isRegexExplicit = false;

        // Support "r:" prefix to select real .NET regex
        if (pattern.StartsWith("r:", StringComparison.OrdinalIgnoreCase))
        {
            pattern = pattern.Substring(2);
            isRegexExplicit = true;
        }

        // No explicit regex and no wildcard → simple equality match like before
        if (!isRegexExplicit && !pattern.Contains('*') && !pattern.Contains('?'))
        {
            switch (filterType)
            {
                case FilterType.CustomerName:
                    return overviews.Where(i => i?.CustomerName != null && string.Equals(i.CustomerName, pattern, StringComparison.OrdinalIgnoreCase)).ToList();

                // For example, "20241231" matches only invoices dated 31 December 2024; a pattern
                // in any other date form matches nothing.
                case FilterType.Date:
                    // Simple Date compare: expect pattern like "20250102"; fall back to string
                    return overviews.Where(
                        i => i?.InvoiceDate == null ? false
                        : string.Equals(i.InvoiceDate?.ToString("yyyyMMdd"), pattern, StringComparison.OrdinalIgnoreCase)
                    ).ToList();

                // Filter types not named above fall through to invoice id matching.
                case FilterType.InvoiceId:
                default:
                    return overviews.Where(
                        i => string.Equals(i?.InvoiceId, pattern, StringComparison.OrdinalIgnoreCase)
                        ).ToList();
            }
        }
        string regex;
        if (!isRegexExplicit)
        {
            // simple wildcard mode '*' and '?' only; escape everything else
            regex = "^" + Regex.Escape(pattern)
                .Replace("\\*", ".*")
                .Replace("\\?", ".")
                + "$";
        }
        else
        {
            // explicit regex: use as-is
            regex = pattern;
        }

        // IgnoreCase keeps the regex modes consistent with the case-insensitive equality mode.
        RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Compiled;
        var rx = new Regex(regex, options);

        switch (filterType)
        {
            case FilterType.CustomerName:
                return overviews.Where(i => i?.CustomerName != null && rx.IsMatch(i.CustomerName)).ToList();

            case FilterType.Date:
                // For example, "202501*" keeps every invoice dated in January 2025; invoices
                // without a date are dropped.
                return overviews.Where(i => i?.InvoiceDate != null && rx.IsMatch(i.InvoiceDate.Value.ToString("yyyyMMdd"))).ToList();

            case FilterType.InvoiceId:
            default:
                return overviews.Where(i => i?.InvoiceId != null && rx.IsMatch(i.InvoiceId)).ToList();
        }
    }

    private void GetInvoiceOverviews()
    {
        GuardGnuHelper();
        // A null result becomes an empty list, so the unfiltered list is never null.
        _invoiceOverviewsOriginal = _gnuCashHelper.GetInvoiceOverviews() ?? new List<InvoiceOverview>();
    }

    /// <summary>
    /// Dumps all addresses/companies of all **invoices** in the repository into a csv.
    /// </summary>
    /// <param name="delimiter"></param>
    /// <returns></returns>
    public string DumpAddresses(string delimiter = ";")
    {
        StringBuilder sb = new StringBuilder();
        // Reads the unfiltered list, so filters do not limit the dump. Each overview costs one
        // GetInvoice call, which throws if no connection is set. Keying by buyer id (null becomes
        // "") keeps the first invoice seen per buyer and sorts the rows by id.
        SortedDictionary<string, Invoice> invoices = new SortedDictionary<string, Invoice>();

        foreach (var overview in _invoiceOverviewsOriginal)
        {
            var invoice = GetInvoice(overview.InvoiceId);
            if (invoice == null) continue;
            string id = invoice.Buyer.Id ?? string.Empty;
            if (!invoices.ContainsKey(id))
            {
                invoices[id] = invoice;
            }
        }

        // The header row is written once, before the first data row; in header mode the helpers
        // ignore the data passed to them.
        bool hasHeader = false;
        foreach (var entry in invoices)
        {
            var invoice = entry.Value;
            if (!hasHeader)
            {
                AddCompany(invoice.Buyer.Id, invoice.Buyer.Company, true);
                AddAddress("", invoice.Buyer.Address, true);
                AddAddress("Ship-", invoice.Buyer.ShipAddress, true);
                sb.AppendLine();
                hasHeader = true;
            }
            AddCompany(invoice.Buyer.Id, invoice.Buyer.Company, false);
            AddAddress("", invoice.Buyer.Address, false);
            AddAddress("Ship-", invoice.Buyer.ShipAddress, false);
            sb.AppendLine();
        }
        // TrimEnd drops the final line break; with no invoices the result is an empty string.
        return sb.ToString().TrimEnd();

        void AddCompany(string? id, CompanyData? cData, bool header = true)
        {
            if (header)
            {
                sb.Append($"Id{delimiter}NAME{delimiter}TRADING NAME{delimiter}VAT{delimiter}TIN{delimiter}");
            }
            else
            {
                // Every value is quoted with its quotes doubled, and a null value prints as an
                // empty quoted field. Every field, the last one included, is followed by the
                // delimiter.
                string companyKeys = $"\"{Escape(id)}\"{delimiter}\"{Escape(cData?.Name)}\"{delimiter}\"{Escape(cData?.TradingName)}\"{delimiter}\"{Escape(cData?.Vat)}\"{delimiter}\"{Escape(cData?.Tin)}\"{delimiter}";
                sb.Append(companyKeys);
            }
        }
        // a quote inside a field is doubled, as CSV reads it back
        static string? Escape(string? value) => value?.Replace("\"", "\"\"");
        void AddAddress(string prefix, AddressData? aData, bool header = true)
        {
            const int maxAddLines = 4;

            if (header)
            {
                sb.Append($"{prefix}Contact{delimiter}");
                for (int i = 0; i < maxAddLines; i++)
                {
                    sb.Append($"{prefix}Addr{i + 1}{delimiter}");
                }
                sb.Append($"{prefix}STREET{delimiter}{prefix}POSTCODE{delimiter}{prefix}CITY{delimiter}{prefix}COUNTRY{delimiter}{prefix}SubCountry{delimiter}{prefix}CountryCode{delimiter}{prefix}Culture{delimiter}{prefix}PHONE{delimiter}{prefix}FAX{delimiter}{prefix}MAIL{delimiter}");
            }
            else
            {

                // Always yields exactly maxAddLines entries, so each row has as many address
                // columns as the header.
                string[] addrLines = GetAddrLines(aData, maxAddLines);
                sb.Append($"\"{Escape(aData?.Contact)}\"{delimiter}");
                for (int i = 0; i < maxAddLines; i++)
                {
                    sb.Append($"\"{Escape(addrLines[i])}\"{delimiter}");
                }
                var kvs =
                    $"\"{Escape(aData?.Street)}\"{delimiter}" +
                    $"\"{Escape(aData?.PostCode)}\"{delimiter}" +
                    $"\"{Escape(aData?.City)}\"{delimiter}" +
                    $"\"{Escape(aData?.Country)}\"{delimiter}" +
                    $"\"{Escape(aData?.SubCountry)}\"{delimiter}" +
                    $"\"{Escape(aData?.CountryCode)}\"{delimiter}" +
                    $"\"{Escape(aData?.Culture)}\"{delimiter}" +
                    $"\"{Escape(aData?.Phone)}\"{delimiter}" +
                    $"\"{Escape(aData?.Fax)}\"{delimiter}" +
                    $"\"{Escape(aData?.Mail)}\"{delimiter}";
                sb.Append(kvs);
            }
        }
    }


    /// <summary>
    /// Pads with empty strings when adata or its lines are missing or short, and drops any lines
    /// past len. For example, len 4 with lines ["A","B"] gives ["A","B","",""].
    /// </summary>
    internal static string[] GetAddrLines(AddressData adata, int len)
    {
        var result = new string[len];
        for (int i = 0; i < len; i++)
        {
            if (adata != null && adata.AddrLines != null && i < adata.AddrLines.Count)
            {
                result[i] = adata.AddrLines[i];
            }
            else
            {
                result[i] = string.Empty;
            }
        }
        return result;
    }
}
