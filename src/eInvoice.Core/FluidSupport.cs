using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using eInvoice.Abstractions.Interfaces;
using Fluid;

namespace eInvoice.Core
{
    /// <summary>
    /// Expands Liquid templates (Fluid) with an invoice as model
    /// </summary>
    public static class FluidSupport
    {
        private static readonly FluidParser Parser = new FluidParser();
        /// <summary>
        /// Allowing all Unicode ranges keeps letters such as umlauts as they are; only characters
        /// with HTML meaning are encoded.
        /// </summary>
        private static readonly HtmlEncoder Html = HtmlEncoder.Create(UnicodeRanges.All);

        /// <summary>
        /// Expands a template. The invoice's members are the model by their C# names; addAssignments are further variables.
        /// Output for the extension ".html" is HTML-encoded.
        /// </summary>
        public static Result<string> TryExpand(string? template, IInvoice? invoice, CultureInfo ci, string? extension = null, IReadOnlyDictionary<string, string>? addAssignments = null)
        {
            // A null or empty template is a success with empty text, so an unset path pattern
            // expands to "".
            if (string.IsNullOrEmpty(template))
                return Result<string>.Success(string.Empty);
            try
            {
                if (!Parser.TryParse(template, out var fluidTemplate, out var error))
                    return Result<string>.Failure($"Cannot parse template: {error}");

                // A null culture falls back to the current one. The member access strategy lets
                // templates read any member of the model without registering its type.
                var options = new TemplateOptions { CultureInfo = ci ?? CultureInfo.CurrentCulture, MemberAccessStrategy = new UnsafeMemberAccessStrategy() };
                var context = invoice != null ? new TemplateContext(invoice, options) : new TemplateContext(options);
                if (addAssignments != null)
                {
                    foreach (var assignment in addAssignments)
                        context.SetValue(assignment.Key, assignment.Value);
                }
                // Only ".html", in any letter case, is encoded; other or missing extensions pass
                // values through raw, as paths and plain text need.
                var isHtml = string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase);
                return Result<string>.Success(fluidTemplate.Render(context, isHtml ? Html : NullEncoder.Default));
            }
            catch (Exception ex)
            {
                return Result<string>.Failure($"Cannot expand template: {ex.Message}");
            }
        }

        /// <summary>
        /// Expands a path pattern with the invoice, e.g. "out/{{ InvoiceId }}"
        /// </summary>
        public static string FluidExpandPath(this IInvoice invoice, string? pattern, CultureInfo ci)
        {
            var result = TryExpand(pattern, invoice, ci);
            if (result.IsFailure)
                throw new InvalidOperationException($"Cannot expand path '{pattern}': {result.ErrorMessage}");
            // Patterns use '/' on every platform and it becomes the local separator; backslashes
            // are kept as written.
            return (result.Value ?? string.Empty).Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
