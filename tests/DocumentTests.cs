/*
 * Runs the command-line program against the test book and checks the documents it writes into the
 * out folder of a fresh work directory. It covers HTML expanded from the template, PDF/A-3 made
 * from that HTML, and PDFs made by a converter configured for another template extension. Each
 * run's exit code and combined output are the first evidence, and the files' text is checked next.
 * PDF text is read back with the poppler tool pdftotext.
 */
using System.Diagnostics;
using System.Text;
using Xunit;
using static eInvoiceShuttle.Tests.TestSupport;

namespace eInvoiceShuttle.Tests;

/// <summary>Invoice document from the template, PDF/A-3 through Chromium and Ghostscript, configured converters.</summary>
public class DocumentTests
{
    private static string PdfText(string pdf)
    {
        // The "-" output argument makes pdftotext write the extracted text to standard output
        // instead of a file.
        var psi = new ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { RedirectStandardOutput = true };
        using var process = Process.Start(psi)!;
        // Reads until the tool closes its output, so the whole text of every page is returned.
        return process.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void Template_WritesDocumentForEachInvoiceTheFiltersSelect()
    {
        var dir = NewDir();
        // The customer filter is given in lower case, yet it is expected to select three invoices,
        // so this run checks that the match ignores case.
        var (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:Customer=beispiel ag",
            "--eInvoiceShuttle.Cli:CreateExpandedTemplate=true");
        Assert.True(exitCode == 0, output);
        // Directory.GetFiles returns files in no guaranteed order, so the names are sorted
        // ordinally before the comparison.
        Assert.Equal(new[] { "000001.html", "000003.html", "000004.html" }, Directory.GetFiles(Path.Combine(dir, "out")).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        var html = File.ReadAllText(Path.Combine(dir, "out", "000001.html"));
        // The expected values are formatted for German: a decimal comma and a dot for thousands.
        // The tax is 19 % of 855,00, which is 162,45. The gross of 1.070,95 less 500,00 already
        // paid leaves 570,95.
        foreach (var expected in new[] { "<h1>Rechnung 000001</h1>", "Hauptstraße 5", "05.03.2025", "19.03.2025", "01.03.2025", "04011000-12345-67",
            "P-2025-01", "855,00", "USt. 19 % auf 855,00", "162,45 €", "1.070,95 €", "570,95 €", "Zahlbar innerhalb von 14 Tagen", "DE02120300000000202051" })
            Assert.Contains(expected, html);

        // Uses a new directory so the out folder holds only this run's files. The customer
        // wildcard combined with the date pattern must narrow the selection to the single credit
        // note.
        dir = NewDir();
        (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:Customer=Beispiel*",
            "--eInvoiceShuttle.Core:Filter:Date=202504*", "--eInvoiceShuttle.Cli:CreateExpandedTemplate=true");
        Assert.True(exitCode == 0, output);
        Assert.Equal("000003.html", Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(dir, "out")))));
        Assert.Contains("<h1>Gutschrift 000003</h1>", File.ReadAllText(Path.Combine(dir, "out", "000003.html")));
    }

    [Fact]
    public void Pdf_FromHtmlIsPdfA3AndKeepsOnlyThePdf()
    {
        var dir = NewDir();
        // Only CreatePDF is set, so the HTML made on the way to the PDF must not remain in the out
        // folder.
        var (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=000002", "--eInvoiceShuttle.Cli:CreatePDF=true");
        Assert.True(exitCode == 0, output);
        Assert.Equal(new[] { "000002.pdf" }, Directory.GetFiles(Path.Combine(dir, "out")).Select(Path.GetFileName));
        var pdf = Path.Combine(dir, "out", "000002.pdf");
        // Latin1 maps every byte to one character, so the XMP marker can be found in the raw PDF
        // bytes without any decoding error.
        Assert.Contains("pdfaid:part='3'", Encoding.Latin1.GetString(File.ReadAllBytes(pdf)));
        var text = PdfText(pdf);
        // The same template produces English labels for this invoice, and it shows the
        // reverse-charge exemption text.
        Assert.Contains("Invoice 000002", text);
        Assert.Contains("Exemple SARL", text);
        Assert.Contains("AE: Reverse charge", text);
    }

    [Fact]
    public void ConfiguredConverter_MakesPdfFromOtherTemplate()
    {
        var dir = NewDir();
        var template = Path.Combine(dir, "Invoice.ps");
        // The PostScript template uses the same placeholders as the HTML template. Its extension,
        // .ps, selects which converter is used.
        File.WriteAllText(template, "%!PS\n/Helvetica findfont 14 scalefont setfont\n72 720 moveto ({{ InvoiceType }} {{ InvoiceId }} {{ GrossAmountSum }}) show\nshowpage\n");
        // The configuration key prefix is indexed by template extension, so Cmd and Args apply
        // only to .ps templates.
        const string ps = "--eInvoiceShuttle.Core:PDFCreationCommands:.ps:";
        var (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=000003",
            "--eInvoiceShuttle.Cli:CreatePDF=true", "--eInvoiceShuttle.Core:TemplateFiles:0=" + template, ps + "Cmd=ps2pdf", ps + "Args={{ srcFile }}");
        Assert.True(exitCode == 0, output);
        // The credit note's gross sum appears negative in the template values, with a German
        // decimal comma.
        Assert.Contains("Gutschrift 000003 -119,0", PdfText(Path.Combine(dir, "out", "000003.pdf")));

        (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=000003",
            "--eInvoiceShuttle.Cli:CreatePDF=true", "--eInvoiceShuttle.Core:TemplateFiles:0=" + template, ps + "Cmd=false");
        // The Unix command false always exits with code 1, so the converter fails and the run must
        // end with exit code 1.
        Assert.Equal(1, exitCode);
        Assert.Contains("Unexpected exit code 1 expecting 0", output);

        (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=000003",
            "--eInvoiceShuttle.Cli:CreateExpandedTemplate=true", "--eInvoiceShuttle.Core:TemplateFiles:0=missing.html");
        // A template path that does not exist must fail the run with a message, not produce an
        // empty document.
        Assert.Equal(1, exitCode);
        Assert.Contains("No template file found", output);
    }
}
