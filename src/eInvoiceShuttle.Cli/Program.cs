/*
 * Exports invoices from a configured database from the command line. Main reads settings through
 * Startup, opens and refreshes an InvoiceRepository, can dump all addresses to a delimited file,
 * and applies filters from configuration. For each selected invoice it then writes the expanded
 * template, PDF, XRechnung, validation report and ZUGFeRD embedding as enabled. The AppCliOptions
 * switches become CreationFlags, which add any intermediate output a requested output needs and
 * mark it for deletion. Invoices run as concurrent tasks limited by a semaphore, and any failure
 * anywhere makes the exit code 1.
 */
namespace eInvoiceShuttle.Cli;

using eInvoice.Abstractions.Utilities;
using eInvoice.Connector.GnuCash.Data.Gnucash;
using eInvoice.Connector.GnuCash.Utilities;
using eInvoice.Core;
using eInvoiceShuttle.Core;
using log4net;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


/// <summary>
/// Strongly typed CLI options loaded from configuration (section: eInvoiceShuttle.Cli).
/// </summary>
public sealed class AppCliOptions
{
    /// <summary>
    /// Create the expanded invoice template (HTML/TXT/...) for each processed invoice.
    /// </summary>
    public bool CreateExpandedTemplate { get; set; }

    /// <summary>
    /// Create PDF output for each processed invoice.
    /// </summary>
    public bool CreatePDF { get; set; }

    /// <summary>
    /// Create XRechnung documents.
    /// </summary>
    public bool CreateXRechnung { get; set; }

    /// <summary>
    /// Embed the XRechnung into the PDF (ZUGFeRD style).
    /// </summary>
    public bool CreateZUGfERD { get; set; }

    public bool CreateInvoice { get; set; }

    /// <summary>
    /// Run the XRechnung validation step after creation.
    /// </summary>
    public bool CreateValidationReport { get; set; }

    /// <summary>
    /// Output path pattern for the expanded invoice file.
    /// If empty, invoice creation is disabled.
    /// </summary>
    public string InvoiceOutputFile { get; set; } = string.Empty;

    /// <summary>
    /// Output path pattern for the XRechnung file.
    /// If empty, XRechnung creation is disabled.
    /// </summary>
    public string XRechnungOutputFile { get; set; } = string.Empty;

    /// <summary>
    /// Output path pattern for validation reports.
    /// If empty, validation is disabled.
    /// </summary>
    public string ValidationOutputPath { get; set; } = string.Empty;

    /// <summary>
    /// Maximum degree of parallelism for invoice processing. If the value is less
    /// than 1, processing is executed sequentially (no parallelism).
    /// If the value is higher than the number of available processors, the number of processors is used.
    /// </summary>
    public int MaxDegreeOfParallelism { get; set; } = 1;
}

/// <summary>
/// Hosts the entry point, the configuration filter step and the per-invoice result types; all state
/// is local to Main and captured by the per-invoice tasks.
/// </summary>
internal class Program
{
    /// <summary>
    /// Returns 0 when every step succeeded and 1 otherwise, and also stores the same value in
    /// Environment.ExitCode. A missing argument list, or any of -h, --help or -?, only prints help
    /// and returns 0 without touching configuration or the database.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 
            || args.Contains("-h") || args.Contains("--help") || args.Contains("-?"))
        {
            CoreCommon.DisplayCommandLineHelp();
            return 0;
        }

        ILog? log = null;
        IConfiguration? config = null;
        // Cleared by any non-fatal failure (encoding, address dump, invoice loading, any invoice)
        // so processing continues but the final exit code becomes 1.
        bool success = true;

        try
        {
            Startup startup = new Startup(args);
            config = startup.Configuration;
            var dbConfiguration = startup.DatabaseConfiguration;
            log = startup.Logger;

            var aliasTable = startup.AliasTable;

            // Hands the logger, configuration and alias table to the core library before any
            // repository or invoice is created in this method.
            global::eInvoice.Core.eInvoice.SetConfiguration(log, config, aliasTable);

            InvoiceRepository invoicesDataBase = new InvoiceRepository(config,aliasTable);

            Exception? error = null;
            // The failure reason comes back through the out parameter; when none is given a
            // generic exception is thrown, which the outer catch turns into exit code 1.
            var res = invoicesDataBase.SetDatabaseConnection(dbConfiguration, out error);
            if (!res)
                throw error ?? new Exception("Failed to configure database connection");
            
            // Binds the eInvoiceShuttle.Cli section into AppCliOptions; a missing or unreadable
            // section throws and ends the run through the outer catch.
            AppCliOptions opt = StaticHelper.TryGetConfigurationOrThrow<AppCliOptions>(log, config, "eInvoiceShuttle.Cli");
            var createKey = config.GetValue<string>("eInvoiceShuttle.Core:Connection:CreateKey");
            // When the CreateKey setting is present, the serialized connection configuration is
            // printed to the console as an EncryptedKey line to be pasted into appsettings.json; a
            // failure here only logs a warning and does not affect the exit code.
            if (dbConfiguration is not null  && createKey is not null )
            {
                try
                {
                    Console.WriteLine("Create key parameter detected! Copy the following part into appsettings.json");
                    Console.WriteLine("---------------------------------------------");
                    Console.WriteLine($@"""EncryptedKey"": ""{dbConfiguration.Serialize()}""");
                    Console.WriteLine("---------------------------------------------");
                }
                catch (Exception e)
                {
                   log?.Warn($"Failed to copy database connection string to clipboard: {e.ExtMessage(' ')}", e);
                }
            }
            AddressesConfig addressesConfig = StaticHelper.TryGetConfigurationOrThrow<AddressesConfig>(log, config, AddressesConfig.AddressesSection);

            // The repository must be refreshed before the address dump and the filters, since both
            // read from the loaded data.
            res = invoicesDataBase.Refresh(out error, true);
            if (!res)
                throw error ?? new Exception("Failed to refresh invoices");

           
            // The address dump is independent of invoice creation: a failure logs an error and
            // clears success, but invoice processing still runs.
            if (addressesConfig.Dump)
            {
                string? destination = addressesConfig.OutputFile!;
                string delimiter = addressesConfig.Delimiter!;
                try
                {
                    var encoding = Encoding.UTF8;

                    try
                    {
                        // Registering the code-pages provider lets .NET resolve legacy code-page
                        // encodings that are not built in; if the configured encoding cannot be
                        // resolved, UTF-8 is kept and the run is marked as failed.
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                        var encodingConfig = addressesConfig.Encoding;
                        if (encodingConfig == null)
                        {
                            log?.Info($"Encoding configuration is missing. Using default UTF-8 encoding.");
                        }
                        else
                            encoding = encodingConfig.ToEncoding(log);
                    }
                    catch (Exception e)
                    {
                        log?.Warn($"Could not parse Encoding:{e.Message}! Using default encoding:{encoding.EncodingName}");
                        success = false;
                    }

                    // The destination is a template expanded without any invoice data, so only
                    // placeholders that need no invoice can resolve; an expansion failure aborts
                    // the dump.
                    var expandedRes = FluidSupport.TryExpand(destination, null, CultureInfo.CurrentCulture, null, null);
                    if (expandedRes.IsFailure)
                    {
                        throw new Exception($"Cannot expand dump address path: {destination}! Error:{expandedRes.ErrorMessage}");
                    }
                    // Forward slashes in the configured path are turned into the platform
                    // separator, so a pattern like out/addresses.csv also works on Windows.
                    var expandedDestination = (expandedRes.Value ?? string.Empty).Replace('/', Path.DirectorySeparatorChar);

                    string content = invoicesDataBase.DumpAddresses(delimiter);
                    
                    // GetDirectoryName yields an empty string for a bare file name, which writes
                    // into the current directory without creating anything, and null for a root
                    // path or null input, which only logs a warning.
                    var dirName = Path.GetDirectoryName(expandedDestination);
                    if (dirName != null)
                    {
                        if (dirName.Length > 0 && !Path.Exists(dirName))
                        {
                            Directory.CreateDirectory(dirName!);
                        }

                        File.WriteAllText(expandedDestination, content, encoding);
                        log?.Info($"Addresses dumped to '{expandedDestination}'");
                    }
                    else 
                    {
                        log?.Warn($"Cannot determine destination path for address file: {expandedDestination}");
                    }
                }
                catch (Exception e)
                {
                    log?.Error($"Failed to dump addresses to '{destination}': {e.Message}");
                    success = false;
                }
            }

            // set correct filter function (equals, date from to, ...)
            ApplyConfigurationFilters(config,invoicesDataBase);
            // These are the overviews left after filtering; an empty set ends the run here, with
            // exit code 1 only if the address dump already failed.
            var selectedInvoices = invoicesDataBase.InvoiceOverviews;
            if (selectedInvoices.Count == 0)
            {
                var message = "No invoices found matching the specified filter criteria.";
                log?.Warn(message);
                return success ? 0 : 1;
            }
            
            CreationFlags createXRechnung = CreationFlags.no, createZUGfERD = CreationFlags.no, createPDF = CreationFlags.no, createHTML = CreationFlags.no;
            CreationFlags createValidationReport = CreationFlags.no;
            string? invoiceOutputFilePattern = null;
            string? xRechnungOutputFilePattern = null;
            string? validationOutputPathPattern = null;
            ILog? logValidation = null;

            var logFileCreator = LogManager.GetLogger("CreatePDF");

            createHTML = opt.CreateExpandedTemplate ? CreationFlags.yes : CreationFlags.no;
            createZUGfERD = opt.CreateZUGfERD ? CreationFlags.yes : CreationFlags.no;
            createXRechnung = opt.CreateXRechnung ? CreationFlags.yes : CreationFlags.no;
            createPDF = opt.CreatePDF ? CreationFlags.yes : CreationFlags.no;
            createValidationReport = opt.CreateValidationReport ? CreationFlags.yes : CreationFlags.no;

            // Dependencies are resolved in this order so they chain: ZUGFeRD needs a PDF, a PDF is
            // rendered from the expanded template, and validation needs an XRechnung file. For
            // example, only CreateZUGfERD set gives PDF = yesDelete and then HTML = yesDelete, so
            // both exist only as intermediates.
            if (createZUGfERD != CreationFlags.no && createPDF == CreationFlags.no)
            {
                createPDF = CreationFlags.yesDelete;
            }

            if (createPDF != CreationFlags.no && createHTML == CreationFlags.no)
            {
                createHTML = CreationFlags.yesDelete;
            }

            if (createValidationReport != CreationFlags.no && createXRechnung == CreationFlags.no)
            {
                createXRechnung = CreationFlags.yesDelete;
            }

            // An output with no path pattern is switched off with a warning instead of failing the
            // run.
            if (createHTML != CreationFlags.no)
            {
                invoiceOutputFilePattern = opt.InvoiceOutputFile;
                if (string.IsNullOrEmpty(invoiceOutputFilePattern))
                {
                    string message = "Invoice output file path is not specified in configuration! Disable invoice creation";
                    log?.Warn(message);
                    createHTML = CreationFlags.no;
                }
            }

            if (createXRechnung != CreationFlags.no)
            {
                xRechnungOutputFilePattern = opt.XRechnungOutputFile;
                if (string.IsNullOrEmpty(xRechnungOutputFilePattern))
                {
                    string message = "XRechnung output file path is not specified in configuration.";
                    log?.Warn(message);
                    createXRechnung = CreationFlags.no;
                }
            }

            if (createValidationReport != CreationFlags.no)
            {
                validationOutputPathPattern = opt.ValidationOutputPath;
                if (string.IsNullOrEmpty(validationOutputPathPattern))
                {
                    string message = "Validation output file path is not specified in configuration.";
                    log?.Warn(message);
                    createValidationReport = CreationFlags.no;
                }
                else
                {
                    logValidation = LogManager.GetLogger("Validation");
                }
            }

            // Process invoices in parallel if enabled
            if (createHTML != CreationFlags.no || createXRechnung != CreationFlags.no)
            {
                var invoiceIds = selectedInvoices
                    .Select(o => o.InvoiceId)
                    .ToList();

                List<Invoice> invoicesToProcess;
                try
                {
                    // Full invoices are loaded in one call for the filtered ids; a load failure
                    // marks the run failed and leaves an empty list, so no tasks are started.
                    invoicesToProcess = invoicesDataBase.GetInvoices(invoiceIds)
                                        ?? new List<Invoice>();
                }
                catch (Exception e)
                {
                    log?.Error($"Failed to load invoices for parallel processing: {e.Message}");
                    success = false;
                    invoicesToProcess = new List<Invoice>();
                }

                // The degree is clamped to the range 1 to ProcessorCount: a configured 0 becomes 1
                // (sequential), and 64 on an 8-core machine becomes 8.
                var maxDegree = opt.MaxDegreeOfParallelism;
                if (maxDegree < 1)
                {
                    maxDegree = 1;
                }

                var processorCount = Environment.ProcessorCount;
                if (maxDegree > processorCount)
                {
                    maxDegree = processorCount;
                }
                // Every invoice gets its own task at once, but each one waits on this semaphore,
                // so at most maxDegree invoices are processed at the same time.
                var throttler = new SemaphoreSlim(maxDegree);

                var processingTasks = invoicesToProcess.Select(invoice =>
                {
                    return Task.Run(async () =>
                    {
                        var invoiceNr = invoice.InvoiceId;
                        string? xRechnungOutputFile = null;
                        string? invoiceOutputFileName = null;
                        string? pdfOutputFile = null;
                        bool pdfCreatedOK = true;
                        bool invoiceSucceeded = true;
                        Exception? processingException = null;

                        // A per-task copy, so that an XRechnung failure disables embedding only
                        // for this invoice and not for the tasks that share the captured flags.
                        var createZugferdForInvoice = createZUGfERD;

                        await throttler.WaitAsync();
                        try
                        {
                            var provider = invoice.CI ?? CultureInfo.CurrentCulture;

                            log?.Info($"Creating invoice nr: {invoice.InvoiceId} / {invoice.Buyer.Company?.Name}");
                            var invoiceFileCreator = new InvoiceFileCreator(logFileCreator, config, invoice);

                            if (createPDF != CreationFlags.no ||
                                createHTML != CreationFlags.no)
                            {
                                // The pattern is expanded with this invoice's data and culture;
                                // the creator returns the file name actually written, which
                                // replaces the expanded name and is later used for the PDF and for
                                // cleanup.
                                invoiceOutputFileName = invoice.FluidExpandPath(invoiceOutputFilePattern, provider);
                                var invoiceOutputFileNameRes = invoiceFileCreator.TryCreateInvoiceFile(invoiceOutputFileName);

                                if (invoiceOutputFileNameRes.IsFailure)
                                {
                                    log?.Error($"Nr:{invoiceNr}: Failed to export invoice: {invoiceOutputFileNameRes.ErrorMessage}");
                                    invoiceSucceeded = false;
                                }
                                else
                                {
                                    invoiceOutputFileName = invoiceOutputFileNameRes.Value!;

                                    if (createPDF != CreationFlags.no)
                                    {
                                        var createRes = invoiceFileCreator.TryCreatePDF();
                                        if (createRes.IsFailure)
                                        {
                                            log?.Error($"Nr:{invoiceNr}: Failed to export invoice: {createRes.ErrorMessage}");
                                            invoiceSucceeded = false;
                                            // A failed PDF keeps the expanded template on disk,
                                            // because the cleanup in finally deletes it only when
                                            // pdfCreatedOK is still true.
                                            pdfCreatedOK = false;
                                        }
                                        else
                                        {
                                            log?.Info($"PDF created for invoice nr: {invoice.InvoiceId} / {invoice.Buyer.Company?.Name}");
                                        }

                                        // Stored even after a failure, so the embedding step below
                                        // depends on its null check to skip a PDF that does not
                                        // exist.
                                        pdfOutputFile = createRes.Value!;
                                    }
                                }
                            }

                            // Check for data error
                            bool ok = invoice.Valid;
                            // Data errors are checked only after the template and PDF are written,
                            // so an invalid invoice can still leave those files but never reaches
                            // XRechnung, validation or embedding.
                            if (!invoice.Valid)
                            {
                                log?.Error($"Nr:{invoiceNr}: The invoice has an error. No further processing:  {invoice.ErrorMsg}");
                                invoiceSucceeded = false;
                            }

                            if (ok && (createXRechnung != CreationFlags.no || createZugferdForInvoice != CreationFlags.no))
                            {
                                var hasError = false;

                                if (createXRechnung != CreationFlags.no)
                                {
                                    xRechnungOutputFile = invoice.FluidExpandPath(xRechnungOutputFilePattern, provider);
                                }

                                // Called also when only ZUGFeRD is wanted; then no XRechnung
                                // pattern was expanded and the output name is passed as null.
                                var xRechnungRes = invoiceFileCreator.TryCreateXRechnung(xRechnungOutputFile);

                                if (xRechnungRes.IsFailure)
                                {
                                    log?.Error($"Nr:{invoiceNr}: Failed to create XRechnung document: {xRechnungRes.ErrorMessage}");
                                    invoiceSucceeded = false;
                                    hasError = true;
                                    createZugferdForInvoice = CreationFlags.no;
                                }
                                else
                                {
                                    log?.Info($"XRechnung created for invoice nr: {invoice.InvoiceId} / {invoice.Buyer.Company?.Name}");
                                }

                                // Validation runs only on an XRechnung that was just created;
                                // logValidation is set whenever this flag survived the path check
                                // above.
                                if (createValidationReport != CreationFlags.no && !hasError)
                                {
                                    var fileNameValidation = invoice.FluidExpandPath(validationOutputPathPattern, provider);
                                    var validResults = Validate.DoValidate(logValidation!, config, invoice, xRechnungOutputFile, fileNameValidation, Validate.ValidateOptions.XRechnung);
                                    if (validResults.Success == false)
                                    {
                                        log?.Error($"Nr:{invoiceNr}: Failed to validate XRechnung document: {validResults.ErrorMsg}");
                                        invoiceSucceeded = false;
                                    }
                                    else
                                    {
                                        log?.Info($"Validation done for invoice nr: {invoice.InvoiceId} / {invoice.Buyer.Company?.Name}");
                                    }
                                }

                                if (createZugferdForInvoice != CreationFlags.no && pdfOutputFile != null)
                                {
                                    if (hasError == false)
                                    {
                                        // The second argument tells the creator whether the PDF
                                        // was requested on its own (yes) or only as an
                                        // intermediate for ZUGFeRD (yesDelete).
                                        var embedRes = invoiceFileCreator.TryEmbedXRechnungIntoPDF(pdfOutputFile, createPDF == CreationFlags.yes);
                                        if (embedRes.IsFailure)
                                        {
                                            log?.Error($"Nr:{invoiceNr}: Failed to embed xRechnung into PDF: {embedRes.ErrorMessage}");
                                            invoiceSucceeded = false;
                                        }
                                        else
                                        {
                                            log?.Info($"Creating ZUGFeRD invoice nr: {invoice.InvoiceId} / {invoice.Buyer.Company?.Name}");
                                        }
                                    }
                                    else if (createPDF == CreationFlags.yes)
                                    {
                                        log?.Info($"Nr:{invoiceNr}: Delete PDF since ZUGFeRD was active but failed.");
                                        File.Delete(pdfOutputFile);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log?.Error($"Nr:{invoiceNr}: Failed to process invoice: {e.Message}");
                            processingException = e;
                            invoiceSucceeded = false;
                        }
                        finally
                        {
                            // An XRechnung created only for validation or embedding is deleted
                            // once both have finished with it.
                            if (createXRechnung == CreationFlags.yesDelete)
                            {
                                if (!string.IsNullOrEmpty(xRechnungOutputFile))
                                    File.Delete(xRechnungOutputFile);
                            }

                            if (createHTML == CreationFlags.yesDelete && !string.IsNullOrEmpty(invoiceOutputFileName))
                            {
                                if (pdfCreatedOK)
                                    File.Delete(invoiceOutputFileName);
                            }

                            throttler.Release();
                        }

                        // Step failures only clear invoiceSucceeded; Exception is set only when an
                        // unexpected exception escaped the steps above.
                        return new InvoiceProcessingResult(invoiceNr, invoiceSucceeded, processingException);
                    });
                }).ToArray();

                // Waits for every invoice task; since each task catches its own exceptions, one
                // failing invoice does not stop the others or make WhenAll throw.
                var processingResults = await Task.WhenAll(processingTasks);

                var failedInvoices = processingResults
                    .Where(processingResult => !processingResult.Success)
                    .ToList();

                if (failedInvoices.Count > 0)
                {
                    success = false;

                    // Counts the failed invoices that ended in an unexpected exception, as opposed
                    // to those that failed through a reported step error.
                    var exceptions = failedInvoices
                        .Where(processingResult => processingResult.Exception is not null)
                        .Count();

                    log?.Warn($"Parallel processing completed with {failedInvoices.Count} failed invoices and {exceptions} exceptions.");
                }
            }
        }
        catch (Exception e)
        {
            // Any exception from startup, database setup, configuration binding or refresh ends
            // here, is printed to the console and logged, and gives exit code 1.
            var errorMsg = $"Fatal error during application startup: {e?.ExtMessage(' ')}";
            success = false;
            Console.WriteLine(errorMsg);
            log?.Error(errorMsg);
        }

        int exitCode = !success ? 1 : 0;
        Environment.ExitCode = exitCode;

        return exitCode;
    }

    /// <summary>
    /// Applies the InvoiceId, Customer and Date filters from the eInvoiceShuttle.Core:Filter
    /// section in that order, each only when its value is non-empty, and passes the raw string on
    /// for ApplyFilter to interpret. Clear is called only when none of the three keys has a value,
    /// for example when all are missing or empty.
    /// </summary>
    private static void ApplyConfigurationFilters(IConfiguration config, InvoiceRepository repository)
    {
        // Apply simple config-based filters if provided.
        // Filter by InvoiceId
        var anyFilter = false;

        string? filter = config.GetValue<string>("eInvoiceShuttle.Core:Filter:InvoiceId");
        if (!string.IsNullOrEmpty(filter))
        {
            repository.ApplyFilter(FilterType.InvoiceId, filter);
            anyFilter = true;
        }

        // Filter by Customer
        filter = config.GetValue<string>("eInvoiceShuttle.Core:Filter:Customer");
        if (!string.IsNullOrEmpty(filter))
        {
            repository.ApplyFilter(FilterType.CustomerName, filter);
            anyFilter = true;
        }

        // Filter by Date
        filter = config.GetValue<string>("eInvoiceShuttle.Core:Filter:Date");
        if (!string.IsNullOrEmpty(filter))
        {
            repository.ApplyFilter(FilterType.Date, filter);
            anyFilter = true;
        }

        if (!anyFilter)
            repository.Clear();
    }

    /// <summary>
    /// How an output is produced: no skips it, yes creates and keeps it, and yesDelete creates it
    /// only as an input for another output and deletes it after the invoice is done. The code
    /// compares values only for equality, so their numeric order does not matter.
    /// </summary>
    private enum CreationFlags
    {
        no = 0,
        yesDelete,
        yes
    }

    /// <summary>
    /// One result per processed invoice; Main uses it only to count failures and exceptions for the
    /// final warning.
    /// </summary>
    private sealed record InvoiceProcessingResult(string InvoiceId, bool Success, Exception? Exception = null);
}
