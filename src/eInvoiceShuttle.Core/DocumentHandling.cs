/*
 * Resolves invoice-specific configuration into usable text. It finds the first configured invoice
 * template that exists, expands it against the invoice with FluidSupport, and returns the content
 * together with the template's file extension. It also binds and expands the shell command
 * definitions that other classes run to turn documents into PDFs. All instance methods share the
 * invoice, the configuration and the culture chosen at construction, and that culture is passed to
 * every expansion.
 */
using eInvoice.Abstractions.Interfaces;
using eInvoice.Abstractions.Utilities;
using Microsoft.Extensions.Configuration;
using System.Globalization;
using eInvoice.Core;
using log4net;


namespace eInvoiceShuttle.Core
{

    public class DocumentHandling
    {
        private readonly ILog _log;
        private readonly IInvoice _invoice;
        private readonly IConfiguration _config;

        public CultureInfo Culture { get; private set; }

        public DocumentHandling (ILog log, IInvoice invoice, IConfiguration config)
        {
            _invoice = invoice;
            _config = config;
            _log = log;
            // The invoice's own culture wins, and the process culture is used only when the
            // invoice supplies none, so formatting in expanded templates follows the invoice.
            Culture = _invoice.CI ?? CultureInfo.CurrentCulture;
        }


        /// <summary>
        /// Binds the whole given section to T. A section that binds to null becomes a failure
        /// rather than a null success, and any binding exception is caught and reported with id, so
        /// callers only need to check IsFailure.
        /// </summary>
        public static Result<T> TryGetShellCommand<T> (string id, IConfiguration section) where T : ShellCommand
        {
            try
            {
                T? cmdValue = section.Get<T>();
                if (cmdValue == null)
                {
                    throw new InvalidOperationException("Shell command configuration is empty");
                }
                return Result<T>.Success(cmdValue);
            }
            catch (Exception ex)
            {
                return Result<T>.Failure(
                    $"Could not getShell Command for {id}! Reason:{ex.Message}"
                );
            }
        }


        /// <summary>
        /// Expands Cmd, ExePath and Args in that order and writes each result back into the passed
        /// command object. The caller's instance is therefore already changed when a later field
        /// fails and failure is returned. A null expansion becomes an empty string, and
        /// addAssignments supplies extra variables such as srcFile next to the invoice.
        /// </summary>
        public Result TryExpandShellCommand (string id, IInvoice invoice, ShellCommand shellCommand, IReadOnlyDictionary<string, string> addAssignments)
        {
            try
            {
                // expand with fluid
                var cmdResult = FluidSupport.TryExpand(shellCommand.Cmd, invoice, Culture, null, addAssignments);
                if (cmdResult.IsFailure)
                {
                    return Result.Failure(cmdResult.ErrorMessage ?? $"Failed to expand shell command {id}");
                }
                shellCommand.Cmd = cmdResult.Value ?? string.Empty;

                cmdResult = FluidSupport.TryExpand(shellCommand.ExePath, invoice, Culture, null, addAssignments);
                if (cmdResult.IsFailure)
                {
                    return Result.Failure(cmdResult.ErrorMessage ?? $"Failed to expand executable path {id}");
                }
                shellCommand.ExePath = cmdResult.Value ?? string.Empty;

                cmdResult = FluidSupport.TryExpand(shellCommand.Args, invoice, Culture, null, addAssignments);
                if (cmdResult.IsFailure)
                {
                    return Result.Failure(cmdResult.ErrorMessage ?? $"Failed to expand shell arguments {id}");
                }
                shellCommand.Args = cmdResult.Value ?? string.Empty;

                return Result.Success();  
            }
            catch (Exception ex)
            {
                return Result.Failure($"Could not read Shell Command for {id}! Reason:{ex.Message}");
            }
        }

        /// <summary>
        /// Normalises 'html' to '.html' so both spellings find the same key under
        /// PDFCreationCommands. Returns null when the key is absent or set to an empty string,
        /// which callers treat as having no external command. A key with child values has a null
        /// Value and is returned.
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

        public Result<(string Content, string Ext)> FindInvoiceTemplate ()
        {
            if (_invoice == null) { return Result<(string Content, string Ext)>.Failure ("No invoice given"); }
            try
            {
                // find templates...
                var templates = _config.GetSection ("eInvoiceShuttle.Core:TemplateFiles").Get<string[]> ();
                // Templates are tried in configured order, and an empty or missing list fails
                // before any file access.
                if (templates == null || templates.Length == 0) { return Result<(string Content, string Ext)>.Failure ($"No template files configured in appsettings.json/TemplateFiles"); }

                // Find first matching template
                string? templateFile = null;
                var templatesChecked = new List<string> ();
                var ext = string.Empty;
                // Each entry first has environment variables replaced, and Fluid expansion runs
                // only if a brace remains, so plain paths skip the template engine. For example,
                // an entry holding both %VAR% and a Liquid placeholder gets the variable first,
                // then the placeholder filled from the invoice.
                foreach (var template in templates)
                {
                    // First expand ... environment ...
                    var templateF = Environment.ExpandEnvironmentVariables (template);

                    // then expand as template...
                    if (templateF.Contains ("{"))
                    {
                        var templateFResult = FluidSupport.TryExpand(templateF, _invoice, Culture, null, null);
                        if (templateFResult.IsFailure)
                        {
                            return Result<(string Content, string Ext)>.Failure (templateFResult.ErrorMessage ?? "Template expansion failed");
                        }
                        templateF = templateFResult.Value ?? string.Empty;
                    }
                    ext = Path.GetExtension (templateF);
                    // A null result means the candidate was not found. Such candidates are
                    // collected so the failure message lists every path tried.
                    string? templatePath = StaticHelper.FindAndExpandConfigurationFile (templateF);
                    if (templatePath != null)
                    {
                        templateFile = templatePath;
                        break;
                    }
                    templatesChecked.Add (templateF);
                }
                if (templateFile == null)
                {
                    return Result<(string Content, string Ext)>.Failure ($"No template file found for invoice '{_invoice.InvoiceId}' with Culture:'{Culture}'. Checked:{string.Join (",", templatesChecked)}");
                }
                _log?.Info ($"Using Template: {Path.GetFileName (templateFile)} for Culture:{Culture}");

                var invTempl = File.ReadAllText (templateFile);
                // The extension comes from the resolved file and is both passed to the content
                // expansion and returned, so the caller can give the output file the same
                // extension.
                ext = Path.GetExtension (templateFile);
                var expansion = FluidSupport.TryExpand(invTempl, _invoice, Culture, ext, null);
                if (expansion.IsFailure)
                {
                    return Result<(string Content, string Ext)>.Failure (expansion.ErrorMessage ?? "Template expansion failed");
                }
                return Result<(string Content, string Ext)>.Success ((expansion.Value ?? string.Empty, ext));
            }
            catch (Exception ex)
            {
                // Errors from reading the template or from expansion end up here as a failure.
                return Result<(string Content, string Ext)>.Failure ("An error occurred when parsing the document with Fluid/Liquid:\r\n" + ex.Message);
            }
        }
    }
}
