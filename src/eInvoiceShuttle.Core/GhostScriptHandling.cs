/*
 * Converts an existing PDF into a PDF/A-3 file by running Ghostscript with per-invoice copies of
 * an ICC profile and of PDFA_def.ps placed beside the PDF. The definition copy is expanded as a
 * template with the invoice and four file-name variables and rewritten in ISO-8859-1. The
 * configured command line is then expanded with the same variables through DocumentHandling. On
 * success the output takes the source PDF's name, and the source is kept as .original.pdf unless
 * removal is configured. The culture comes from configuration when set and parseable, otherwise
 * from the invoice or the process.
 */
using eInvoice.Abstractions.Interfaces;
using eInvoice.Connector.GnuCash.Utilities;
using eInvoice.Core;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using log4net;


namespace eInvoiceShuttle.Core
{
    /// <summary>
    /// Ghostscript settings bound from configuration. ICCProfile is a file name resolved under the
    /// application's config directory.
    /// </summary>
    public record GSShellCommand : ShellCommand
    {
        public string ICCProfile { get; set; } = string.Empty;
    }


    public class GhostScriptHandling
    {
        private readonly ILog _log;
        private readonly IInvoice _invoice;
        private readonly IConfiguration _config;
        private const string PDFA_DEF = "PDFA_def.ps";
        private static Encoding Latin1Encoding = Encoding.GetEncoding ("iso-8859-1");

        private DocumentHandling _docHandling;
        public CultureInfo Culture { get; private set; }

        public GhostScriptHandling (ILog log, IInvoice invoice, IConfiguration config)
        {
            _invoice = invoice;
            _config = config;
            _log = log;
            Culture = _invoice.CI ?? CultureInfo.CurrentCulture;

            // Try to read CurrentCulture from configuration
            string? cultureString = _config.GetValue<string?> ("eInvoiceShuttle.Core:CurrentCulture");
            // A configured culture overrides the invoice culture. An unparseable name is only
            // logged as a warning, and the earlier choice is kept.
            if (cultureString != null && !string.IsNullOrEmpty (cultureString))
            {
                try
                {
                    Culture = new CultureInfo (cultureString);
                    _log.Debug ($"Using culture from configuration: {cultureString}");
                }
                catch (Exception ex)
                {
                    _log.Warn ($"Failed to parse culture from configuration: {cultureString}. Error: {ex.ExtMessage ()}");
                }
            }

            // This instance computes its own culture from the invoice alone, so the command line
            // can be expanded with a different culture than the definition file.
            _docHandling = new DocumentHandling(log, invoice, config);

        }

        /// <summary>
        /// Same extension lookup as DocumentHandling.GetPDFCreationSection.
        /// </summary>
        public IConfiguration? GetPDFCreationSection (string extension)
        {
            if (!extension.StartsWith (".")) { extension = "." + extension; }

            var section = _config.GetSection ("eInvoiceShuttle.Core:PDFCreationCommands").GetSection (extension);
            if (!section.Exists ()) { return null; }
            // an empty scalar value means no command
            if (section.Value != null && string.IsNullOrEmpty (section.Value)) { return null; }
            return section;
        }

        /// <summary>
        /// Returns pdfFile itself after the swap. Example: for out/INV-7.pdf, Ghostscript is
        /// expected to write out/INV-7_a3.pdf. The source then moves to out/INV-7.original.pdf, and
        /// INV-7_a3.pdf is renamed to out/INV-7.pdf.
        /// </summary>
        public Result<string> TryCreatePDFAWithGS (string pdfFile, string? orgFile = null)
        {
            try
            {

                // PDF/A-3 output file next to the source pdf
                var pdfDir = Path.GetDirectoryName (pdfFile) ?? Directory.GetCurrentDirectory ();
                // create pdfA from srcFile in pdfDir 
                var outFile = Path.Combine (pdfDir, Path.GetFileNameWithoutExtension (pdfFile) + "_a3.pdf");


                var gsSection = _config.GetSection ("eInvoiceShuttle.Core:Ghostscript");
                if (!gsSection.Exists ())
                {
                    return Result<string>.Failure ("Ghostscript configuration section 'eInvoiceShuttle.Core:Ghostscript' not found in configuration.");
                }

                var gsShell = DocumentHandling.TryGetShellCommand<GSShellCommand> ("GhostScript", gsSection);
                if (gsShell.IsFailure)
                {
                    return Result<string>.Failure (gsShell.ErrorMessage ?? "Ghostscript configuration is invalid");
                }

                var gsCmd = gsShell.Value ?? throw new InvalidOperationException("Ghostscript command is missing");

                // A missing or empty ICCProfile setting yields the config directory path itself,
                // which File.Exists rejects, so it fails here.
                var gsIccF = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "config", gsCmd.ICCProfile);
                if (!File.Exists (gsIccF))
                {
                    return Result<string>.Failure ($"The ICC profile file '{gsIccF}' was not found");
                }
                var iccName = Path.GetFileName (gsIccF);

                // copy ICC Profile with invoiceId in name in Exec Dir!
                var gsInvoiceIcc = Path.Combine (pdfDir, Path.GetFileName (_invoice.InvoiceId + "_" + iccName));
                // The profile copy is named with the invoice id and put in pdfDir, the directory
                // handed to CallProcess. An existing copy is reused, and Path.GetFileName drops
                // any directory part of the id.
                if (!File.Exists (gsInvoiceIcc))
                {
                    File.Copy (gsIccF, gsInvoiceIcc, true);
                }

                var pdfADef = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "config", PDFA_DEF);
                if (!File.Exists (pdfADef)) { return Result<string>.Failure ($"The PDFA_DEF file '{pdfADef}' was not found"); }

                // copy PDFA_DEF definition with invoiceId in name...
                // save definition for later deletion, because it is only a temporary file!
                var gsInvoicePDFADef = Path.Combine (pdfDir, Path.GetFileName (_invoice.InvoiceId + "_def.ps"));
                // Unlike the profile, the definition copy is overwritten on every run because it
                // is expanded in place below.
                File.Copy (pdfADef, gsInvoicePDFADef, true);

                // provide values for the ghostscript PDFA_def file and the command line
                var addAssignments = new Dictionary<string, string>
                {
                    { "GS_ICC", Path.GetFileName(gsInvoiceIcc) },
                    { "GS_PDFA_DEF", Path.GetFileName(gsInvoicePDFADef) },
                    { "srcFile", Path.GetFileName(pdfFile) },
                    { "dstFile", Path.GetFileName(outFile) },
                };

                // default command if none is configured
                if (string.IsNullOrEmpty (gsCmd.Cmd))
                {
                    // Fallback executable names when no Cmd is configured: the 64-bit console
                    // build on Windows, gs elsewhere.
                    gsCmd.Cmd = OperatingSystem.IsWindows () ? "gswin64c" : "gs";
                }

                // expand the definition file
                var expansion = FluidSupport.TryExpand(File.ReadAllText (gsInvoicePDFADef), _invoice, Culture, ".ps", addAssignments);
                // The definition was expanded with the ".ps" extension and the GS_ICC,
                // GS_PDFA_DEF, srcFile and dstFile assignments, all bare file names relative to
                // pdfDir.
                if (expansion.IsFailure)
                {
                    return Result<string>.Failure (expansion.ErrorMessage ?? "Failed to expand PDF/A definition");
                }
                // write back encoded properly (iso-8859-1)
                File.WriteAllText (gsInvoicePDFADef, expansion.Value ?? string.Empty, Latin1Encoding);

                // expand cmdline!
                var expandResult = _docHandling.TryExpandShellCommand("GhostScript", _invoice, gsCmd, addAssignments);
                if (expandResult.IsFailure)
                {
                    return Result<string>.Failure (expandResult.ErrorMessage);
                }

                // If the run fails, the copies stay in pdfDir and the source PDF keeps its name.
                var cmdResult = gsCmd.CallProcess(_log, pdfDir, _invoice.InvoiceId);
                if (cmdResult.IsFailure)
                {
                    return Result<string>.Failure (cmdResult.ErrorMessage);
                }

                // keep the source as .original.pdf and rename the output to pdfFile
                var pdfFileOrg = Path.ChangeExtension (pdfFile, ".original.pdf");
                // Moves happen only after a successful run. Overwrite is true, so leftovers from
                // an earlier run are replaced.
                File.Move (pdfFile, pdfFileOrg, true);
                File.Move (outFile, pdfFile, true);

                // Without this setting, the original and both per-invoice copies stay in pdfDir,
                // and the profile copy is reused next time.
                if (gsCmd.RemoveLogFilesOnSuccess)
                {
                    // remove unused orgFile
                    File.Delete (pdfFileOrg);
                    // remove temporary files...
                    File.Delete (gsInvoicePDFADef);
                    File.Delete (gsInvoiceIcc);
                }
                return Result<string>.Success (pdfFile);
            }
            catch (Exception ex)
            {
                // Copy, read, write and move errors become a failure here, and files already
                // copied or moved stay as they are.
                return Result<string>.Failure ("Error during PDF/A creation with Ghostscript: " + ex.Message);
            }
        }

    }
}
