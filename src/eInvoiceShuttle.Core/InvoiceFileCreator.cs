/*
 * Drives the output files for one invoice: an XRechnung XML generated from the invoice, a readable
 * document rendered from the first matching template, a PDF made from that document, and the XML
 * embedded into the PDF. The calls depend on order through shared fields. TryCreateInvoiceFile
 * records the document path and extension that TryCreatePDF requires, and TryCreateXRechnung keeps
 * the generated eInvoice that TryEmbedXRechnungIntoPDF uses. A PDF comes from an external command
 * configured for the document's extension. HTML without such a command is printed by Chromium
 * through Playwright, then converted to PDF/A-3 by Ghostscript.
 */
using eInvoice.Connector.GnuCash.Utilities;
using eInvoice.Abstractions.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Playwright;
using log4net;

namespace eInvoiceShuttle.Core
{
    public class InvoiceFileCreator
    {
        private readonly IConfiguration _configuration;
        private readonly ILog _log;
        private readonly IInvoice _invoice;
        private readonly string _invoiceNr;
        private readonly DocumentHandling _documentHandling;

        /// <summary>
        /// Set by TryCreateXRechnung. While it is null, embedding returns a failure.
        /// </summary>
        private eInvoice.Core.eInvoice? _einvoice;
        /// <summary>
        /// Set by TryCreateInvoiceFile before the directory is created and the file is written, so
        /// they hold the path even when those steps fail.
        /// </summary>
        private string _srcInvoiceFile = string.Empty;
        private string _srcInvoiceFileExtension = string.Empty;

        public InvoiceFileCreator (ILog log, IConfiguration config, IInvoice invoice)
        {
            _log = log;
            _configuration = config;
            _invoice = invoice;
            _invoiceNr = _invoice.InvoiceId;
            _documentHandling = new DocumentHandling(_log, _invoice, _configuration);
        }


        /// <summary>
        /// An empty outputFileName still generates and keeps the XRechnung for later embedding but
        /// writes nothing to disk. Otherwise the parent directory is created before generation.
        /// </summary>
        public Result TryCreateXRechnung (string outputFileName)
        {
            var optXML = !string.IsNullOrEmpty (outputFileName);
            var invoiceNr = _invoice.InvoiceId;
            if (optXML)
            {
                var parentDir = CreateDirectoryIfNotExist (outputFileName);
                if (parentDir.IsFailure)
                {
                    return Result.Failure (parentDir.ErrorMessage);
                }
            }

            // Generate XRechnung from invoice
            _einvoice = new eInvoice.Core.eInvoice(_log, _invoice);
            // Generation replaces any eInvoice kept from an earlier call, so embedding always uses
            // the latest one.
            var generateResult = _einvoice.TryGenerate(out var eInvoiceXml);
            if (generateResult.IsFailure || eInvoiceXml == null)
            {
                return Result.Failure (generateResult.ErrorMessage);
            }

            // Write to output file
            if (optXML)
            {
                try
                {
                    // The generated bytes are written unchanged, without re-encoding.
                    File.WriteAllBytes (outputFileName, eInvoiceXml);
                    _log?.Info ($"Nr:{invoiceNr}: XRechnung ({eInvoiceXml.Length} bytes) written to '{outputFileName}'");
                }
                catch (Exception ex)
                {
                    return Result.Failure ($"Nr:{invoiceNr}: Failed to validate XRechnung output file path '{outputFileName}': {ex.ExtMessage ()}");
                }
            }

            return Result.Success ();
        }

        /// <summary>
        /// Expects a path without extension, to which the template's extension is appended.
        /// Example: 'out/INV-7' with template invoice.html becomes 'out/INV-7.html', and '.html' is
        /// stored for TryCreatePDF.
        /// </summary>
        public Result<string> TryCreateInvoiceFile (string invoiceOutputFileExpanded)
        {
            var invoiceNr = _invoice.InvoiceId;
            var expansionResult = _documentHandling.FindInvoiceTemplate();
            if (expansionResult.IsFailure)
            {
                return Result<string>.Failure (expansionResult.ErrorMessage);
            }

            invoiceOutputFileExpanded += expansionResult.Value.Ext;
            _srcInvoiceFile = invoiceOutputFileExpanded;
            _srcInvoiceFileExtension = Path.GetExtension (_srcInvoiceFile).ToLowerInvariant ();

            var mkDirResult = CreateDirectoryIfNotExist(invoiceOutputFileExpanded);
            if (mkDirResult.IsFailure)
            {
                return Result<string>.Failure (mkDirResult.ErrorMessage);
            }

            // Write file
            var fileContent = expansionResult.Value.Content;
            try
            {
                // File.WriteAllText writes with its default UTF-8 encoding.
                File.WriteAllText (invoiceOutputFileExpanded, fileContent);
                _log?.Info ($"Nr:{invoiceNr}: Invoice document created successfully at '{invoiceOutputFileExpanded}'.");
            }
            catch (Exception ex)
            {
                return Result<string>.Failure ($"Nr:{invoiceNr}: Failed to write invoice document to '{invoiceOutputFileExpanded}': {ex.Message}");
            }
            return Result<string>.Success(invoiceOutputFileExpanded);
        }

        /// <summary>
        /// Throws rather than returning a failure when TryCreateInvoiceFile has not set the source
        /// file. The returned path is the source with a .pdf extension, and with an external
        /// command its existence is not checked.
        /// </summary>
        public Result<string> TryCreatePDF ()
        {
            GuardSrcFile ();

            var pdfFile = Path.ChangeExtension (_srcInvoiceFile, ".pdf");

            // A configured command for the extension takes precedence over the built-in HTML path.
            var pdfCreationSection = _documentHandling.GetPDFCreationSection(_srcInvoiceFileExtension);
            if (pdfCreationSection != null)
            {
                var pdfKey = $"PDF Creation Extension:{_srcInvoiceFileExtension}";
                var pdfCmdResult = DocumentHandling.TryGetShellCommand<ShellCommand> (pdfKey, pdfCreationSection);
                if (pdfCmdResult.IsFailure)
                {
                    return Result<string>.Failure (pdfCmdResult.ErrorMessage);
                }

                var pdfCmdR = pdfCmdResult.Value ?? throw new InvalidOperationException ("PDF creation command is missing");
                // Only srcFile, the bare file name, is given to the command templates, so commands
                // refer to the source relative to srcDir.
                var addAssignments = new Dictionary<string, string> { { "srcFile", Path.GetFileName(_srcInvoiceFile) } };
                var expandResult = _documentHandling.TryExpandShellCommand (pdfKey, _invoice, pdfCmdR, addAssignments);
                if (expandResult.IsFailure)
                {
                    return Result<string>.Failure (expandResult.ErrorMessage);
                }

                var srcDir = Path.GetDirectoryName (_srcInvoiceFile) ?? Directory.GetCurrentDirectory ();
                // RunTwice runs the same expanded command twice in a row, stopping at the first
                // failure.
                var runs = pdfCmdR.RunTwice ? 2 : 1;
                for (int ndx = 0; ndx < runs; ndx++)
                {
                    var cmdResult = pdfCmdR.CallProcess(_log, srcDir, _invoice.InvoiceId);
                    if (cmdResult.IsFailure)
                    {
                        return Result<string>.Failure (cmdResult.ErrorMessage);
                    }
                    // Temporary files are removed only after the last run. TempfileExtension is a
                    // space-separated list, and each entry replaces the source's extension.
                    // Example: '.aux .log' with out/INV-7.tex deletes out/INV-7.aux and
                    // out/INV-7.log where they exist.
                    if (pdfCmdR.RemoveLogFilesOnSuccess && ndx == (runs - 1) && !string.IsNullOrEmpty (pdfCmdR.TempfileExtension))
                    {
                        var tempFileExts = pdfCmdR.TempfileExtension.Split (" ");
                        foreach (var tempFileExt in tempFileExts)
                        {
                            var tempFile = Path.ChangeExtension (_srcInvoiceFile, tempFileExt);
                            if (File.Exists (tempFile))
                            {
                                File.Delete (tempFile);
                            }
                        }
                    }
                }
                return Result<string>.Success (pdfFile);
            }
            else if (_srcInvoiceFileExtension == ".html")
            {
                // use Ghostscript to convert the PDF from PDF-1.7 to PDFA-3 using def file.
                var htmlResult = TryCreatePDFFromHtml (_srcInvoiceFile, pdfFile);
                if (htmlResult.IsFailure)
                {
                    return Result<string>.Failure (htmlResult.ErrorMessage);
                }
                // The Chromium PDF is converted in place. On success pdfFile holds the PDF/A-3
                // result, and the Chromium output is kept as .original.pdf or deleted, depending
                // on the Ghostscript settings.
                GhostScriptHandling ghostScriptHandling = new GhostScriptHandling(_log, _invoice, _configuration);
                var result = ghostScriptHandling.TryCreatePDFAWithGS(pdfFile, _srcInvoiceFile);
                if (result.IsFailure)
                {
                    return Result<string>.Failure ("Nr:" + _invoiceNr + ": Failed to create PDF/A-3 from PDF:" + result.ErrorMessage);
                }
            }
            else
            {
                // Any other extension without a configured command fails.
                return Result<string>.Failure ($"Nr:{_invoiceNr}: Failed to get pdf creation command. No command defined and no internal support for extension '{_srcInvoiceFileExtension}'.");
            }

            return Result<string>.Success(pdfFile);
        }

        /// <summary>
        /// Requires a successful TryCreateXRechnung on this instance. keepOrgPDF is passed on
        /// unchanged.
        /// </summary>
        public Result TryEmbedXRechnungIntoPDF (string pdfOutputFile, bool keepOrgPDF)
        {
            if (_einvoice is null)
            {
                return Result.Failure ("XRechnung was not created");
            }

            // embed XRechnung XML into A3 pdf ...
            return _einvoice.TryEmbedIntoPDF (pdfOutputFile, keepOrgPDF);
        }


        private Result TryCreatePDFFromHtml (string htmlFile, string pdfFile)
        {
            var invoiceNr = _invoice.InvoiceId;
            try
            {
                // Launches a new Chromium and blocks on each async Playwright call. The page is A4
                // with fixed margins unless a CSS page size overrides the format through
                // PreferCSSPageSize.
                using var playwright = Microsoft.Playwright.Playwright.CreateAsync().GetAwaiter().GetResult();
                var browser = playwright.Chromium.LaunchAsync().GetAwaiter().GetResult();
                var page = browser.NewPageAsync().GetAwaiter().GetResult();

                // Read HTML content
                var html = File.ReadAllText(htmlFile);
                page.SetContentAsync(html).GetAwaiter().GetResult();

                // Generate PDF
                page.PdfAsync(new PagePdfOptions
                {
                    Path = pdfFile,
                    Format = "A4",
                    PrintBackground = true,
                    PreferCSSPageSize = true,
                    Margin = new Margin {
                        Top = "20mm",
                        Bottom = "20mm",
                        Left = "10mm",
                        Right = "10mm"
                    }
                }).GetAwaiter().GetResult();

                _log?.Info ($"Nr:{invoiceNr}: PDF created successfully from HTML at '{pdfFile}'.");
                return Result.Success ();
            }
            catch (Exception ex)
            {
                return Result.Failure ($"Nr:{invoiceNr}: Failed to create PDF from HTML '{htmlFile}': {ex.Message}");
            }
        }

        /// <summary>
        /// A file name without a directory part succeeds without creating anything.
        /// Directory.CreateDirectory also creates missing intermediate directories.
        /// </summary>
        private Result CreateDirectoryIfNotExist (string fileName)
        {
            string? directory = Path.GetDirectoryName (fileName);
            if (string.IsNullOrEmpty (directory))
            {
                return Result.Success ();
            }
            // Ensure directory exists
            if (!Directory.Exists (directory))
            {
                try
                {
                    Directory.CreateDirectory (directory);
                    _log?.DebugFormat ("Directory created: '" + directory + "'");
                }
                catch (Exception ex)
                {
                    return Result.Failure ($"Failed to create directory '{directory}' for XRechnung output file: " + ex.ExtMessage ());
                }
            }
            return Result.Success ();
        }

        private void GuardSrcFile ()
        {
            if (string.IsNullOrEmpty (_srcInvoiceFile))
            {
                throw new Exception ("Expecting _srcFile set");
            }
        }
    }
}
