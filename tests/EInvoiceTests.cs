/*
 * Checks the XRechnung files in Cross Industry Invoice XML that the program writes for invoices in
 * the test book, field by field and total by total. It also checks the ZUGFeRD PDF that carries
 * that XML. The PDF is checked the way a receiver reads it, through poppler tools and PDFsharp.
 * Value walks a chain of element names to read single fields. Run starts a tool and fails the test
 * on any error output. AssertZugferd returns the embedded XML so callers can compare it with the
 * separately written file.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;
using static eInvoiceShuttle.Tests.TestSupport;

namespace eInvoiceShuttle.Tests;

/// <summary>XRechnung (CII) from the program's start, and its ZUGFeRD embedding into the PDF/A-3.</summary>
public class EInvoiceTests
{
    /// <summary>
    /// Namespace of the reusable aggregate elements, which hold most invoice fields.
    /// </summary>
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    /// <summary>
    /// Namespace of the root message elements, such as ExchangedDocument.
    /// </summary>
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";

    /// <summary>
    /// Each name in the path is searched among the descendants of the previous match, and the first
    /// hit is taken. A name with the "rsm:" prefix is resolved in the Rsm namespace after the
    /// prefix is cut off; every other name goes to Ram. If a name is not found, First throws, which
    /// fails the test.
    /// </summary>
    private static string Value(XContainer xml, params string[] path)
    {
        XElement? element = null;
        XContainer current = xml;
        foreach (var name in path)
            current = element = current.Descendants(name.StartsWith("rsm:") ? Rsm + name[4..] : Ram + name).First();
        return element!.Value;
    }

    /// <summary>Runs a poppler tool; it must read the file without error.</summary>
    private static string Run(string tool, string args)
    {
        // Both pipes are redirected. Standard error is read asynchronously while standard output
        // is read to its end, so neither pipe can fill up and block the tool.
        using var process = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Any text on standard error fails the assertion, even when the exit code is 0.
        Assert.True(process.ExitCode == 0 && error.Result == "", $"{tool} {args}: {error.Result}");
        return output;
    }

    [Fact]
    public void XRechnung_CarriesEachInvoicesDataAndTotals()
    {
        var dir = NewDir();
        // The "r:" prefix makes the filter a regular expression, and this one selects invoices
        // 000001 to 000004.
        var (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=r:^00000[1-4]$", "--eInvoiceShuttle.Cli:CreateXRechnung=true");
        Assert.True(exitCode == 0, output);
        XDocument Load(string id) => XDocument.Load(Path.Combine(dir, "out", id + ".xml"));

        var xml = Load("000001");
        // The guideline ID marks the document as following the XRechnung 3.0 rules on top of EN
        // 16931.
        Assert.Equal("urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", Value(xml, "GuidelineSpecifiedDocumentContextParameter", "ID"));
        // Type code 380 marks a commercial invoice. Dates are written as yyyyMMdd digits, so
        // 05.03.2025 in the HTML becomes 20250305 here.
        Assert.Equal(("380", "20250305", "04011000-12345-67", "P-2025-01", "20250301"), (Value(xml, "rsm:ExchangedDocument", "TypeCode"),
            Value(xml, "IssueDateTime"), Value(xml, "BuyerReference"), Value(xml, "SpecifiedProcuringProject", "ID"), Value(xml, "ActualDeliverySupplyChainEvent")));
        Assert.Equal(("Max Muster", "DE123456789", "rechnung@muster.example", "DE987654321", "einkauf@beispiel.example"),
            (Value(xml, "SellerTradeParty", "PersonName"), Value(xml, "SellerTradeParty", "SpecifiedTaxRegistration"), Value(xml, "SellerTradeParty", "URIUniversalCommunication"),
             Value(xml, "BuyerTradeParty", "SpecifiedTaxRegistration"), Value(xml, "BuyerTradeParty", "URIUniversalCommunication")));
        // Payment means code 58 is a SEPA credit transfer. The due date matches the 19.03.2025
        // shown in the HTML.
        Assert.Equal(("58", "DE02120300000000202051", "20250319"), (Value(xml, "SpecifiedTradeSettlementPaymentMeans", "TypeCode"), Value(xml, "IBANID"), Value(xml, "DueDateDateTime")));
        var line = xml.Descendants(Ram + "IncludedSupplyChainTradeLineItem").First();
        // The unit code is read from the attribute of BilledQuantity, not from its text.
        Assert.Equal(("10", "HUR", "95", "95.00", "855.00"), (Value(line, "BilledQuantity"), line.Descendants(Ram + "BilledQuantity").First().Attribute("unitCode")!.Value,
            Value(line, "ChargeAmount"), Value(line, "ActualAmount"), Value(line, "LineTotalAmount")));
        // Only taxes under the header settlement are taken, one breakdown per rate, and each is
        // formatted as basis/rate/amount.
        var vat = xml.Descendants(Ram + "ApplicableHeaderTradeSettlement").Descendants(Ram + "ApplicableTradeTax").Select(t => Value(t, "BasisAmount") + "/" + Value(t, "RateApplicablePercent") + "/" + Value(t, "CalculatedAmount"));
        // 855.00 at 19 % gives 162.45, and 50.00 at 7 % gives 3.50.
        Assert.Equal(new[] { "855.00/19/162.45", "50.00/7/3.50" }, vat);
        // 855.00 plus 50.00 gives 905.00 in lines, and 162.45 plus 3.50 gives 165.95 in tax.
        // Together they make 1070.95, and after 500.00 prepaid, 570.95 is due.
        Assert.Equal(("905.00", "165.95", "1070.95", "500.00", "570.95"), (Value(xml, "SpecifiedTradeSettlementHeaderMonetarySummation", "LineTotalAmount"),
            Value(xml, "TaxTotalAmount"), Value(xml, "GrandTotalAmount"), Value(xml, "TotalPrepaidAmount"), Value(xml, "DuePayableAmount")));

        xml = Load("000002");
        // For the reverse-charge category AE the rate and the tax are zero, and the exemption
        // reason code must be present. The whole 1200.00 is due.
        Assert.Equal(("AE", "0", "VATEX-EU-AE", "0.00", "1200.00"), (Value(xml, "ApplicableHeaderTradeSettlement", "CategoryCode"), Value(xml, "ApplicableHeaderTradeSettlement", "RateApplicablePercent"),
            Value(xml, "ExemptionReasonCode"), Value(xml, "TaxTotalAmount"), Value(xml, "DuePayableAmount")));

        // Type code 381 marks a credit note. The quantity and the totals are written as positive
        // numbers, unlike the -119,0 printed in its PDF: 100.00 plus 19 % tax is 119.00.
        xml = Load("000003"); // credit note: positive amounts
        Assert.Equal(("381", "1", "100.00", "19.00", "119.00", "119.00"), (Value(xml, "rsm:ExchangedDocument", "TypeCode"), Value(xml, "BilledQuantity"),
            Value(xml, "SpecifiedTradeSettlementHeaderMonetarySummation", "LineTotalAmount"), Value(xml, "TaxTotalAmount"), Value(xml, "GrandTotalAmount"), Value(xml, "DuePayableAmount")));

        // tax included price with a value discount after tax, fully paid, job as owner: the VAT of the net amount,
        // the rest of the connector's gross (114.00) as rounding amount
        xml = Load("000004");
        // 100 less the discount of 5.00 gives 95.00. Tax at 19 % gives 18.05, for a sum of 113.05.
        // The rounding amount of 0.95 raises this to the 114.00 prepaid, which leaves 0.00 due.
        Assert.Equal(("100", "5.00", "95.00", "18.05", "0.95", "113.05", "114.00", "0.00", "J001"), (Value(xml, "ChargeAmount"), Value(xml, "ActualAmount"),
            Value(xml, "TaxBasisTotalAmount"), Value(xml, "TaxTotalAmount"), Value(xml, "RoundingAmount"), Value(xml, "GrandTotalAmount"), Value(xml, "TotalPrepaidAmount"),
            Value(xml, "DuePayableAmount"), Value(xml, "BuyerOrderReferencedDocument", "IssuerAssignedID")));
    }

    [Fact]
    public void XRechnung_OfDraftInvoiceFailsTheRun()
    {
        // Invoice 000005 has no invoice date, so no XRechnung can be made for it. The run must
        // fail and name the invoice.
        var (exitCode, output) = RunCli(NewDir(), Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=000005", "--eInvoiceShuttle.Cli:CreateXRechnung=true");
        Assert.Equal(1, exitCode);
        Assert.Contains("Nr:000005: the invoice has no invoice date (not posted)", output);
    }

    /// <summary>Checks a ZUGFeRD PDF as a receiver reads it: the XMP that the catalog points to (pdfinfo -meta), Info (pdfinfo),
    /// the embedded file (pdfdetach, with PDFsharp for /AF and /AFRelationship) and its text (pdftotext). Returns the embedded XRechnung.</summary>
    private static string AssertZugferd(string pdf)
    {
        // pdfinfo -meta prints the XMP packet that the catalog points to, and it is parsed as XML.
        var xmp = XDocument.Parse(Run("pdfinfo", $"-meta \"{pdf}\""));
        XNamespace fx = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#", pdfNs = "http://ns.adobe.com/pdf/1.3/", xmpNs = "http://ns.adobe.com/xap/1.0/";
        // A property may be written as an attribute or as an element. Both forms are gathered, and
        // Single requires exactly one occurrence in total.
        string Property(XName name) => xmp.Descendants().Attributes(name).Select(a => a.Value).Concat(xmp.Descendants(name).Select(e => e.Value)).Single();
        // PDF/A part 3 and the four Factur-X properties of the invoice are checked.
        Assert.Equal(("3", "INVOICE", "xrechnung.xml", "1.0", "XRECHNUNG"), (Property((XNamespace)"http://www.aiim.org/pdfa/ns/id/" + "part"),
            Property(fx + "DocumentType"), Property(fx + "DocumentFileName"), Property(fx + "Version"), Property(fx + "ConformanceLevel")));
        // PDF/A requires an extension schema for custom XMP properties. The schema entry for the
        // Factur-X namespace must declare exactly these four properties.
        var schema = xmp.Descendants((XNamespace)"http://www.aiim.org/pdfa/ns/schema#" + "namespaceURI").Single(e => e.Value == fx.NamespaceName).Parent!;
        Assert.Equal(new[] { "ConformanceLevel", "DocumentFileName", "DocumentType", "Version" },
            schema.Descendants((XNamespace)"http://www.aiim.org/pdfa/ns/property#" + "name").Select(e => e.Value).Order());

        // Each "Key: value" line is split at its first colon, so dates that contain colons keep
        // them. The -isodates option makes the dates parseable.
        var info = Run("pdfinfo", $"-isodates \"{pdf}\"").Split('\n').Where(l => l.Contains(':')).ToDictionary(l => l[..l.IndexOf(':')], l => l[(l.IndexOf(':') + 1)..].Trim());
        // The Info dictionary and the XMP must agree on producer, creator, and both dates.
        Assert.Equal((info["Producer"], info["Creator"]), (Property(pdfNs + "Producer"), Property(xmpNs + "CreatorTool")));
        Assert.Equal(DateTimeOffset.Parse(info["CreationDate"]), DateTimeOffset.Parse(Property(xmpNs + "CreateDate")));
        Assert.Equal(DateTimeOffset.Parse(info["ModDate"]), DateTimeOffset.Parse(Property(xmpNs + "ModifyDate")));

        // The tool numbers attachments from 1, so the XML must be the first and be named
        // xrechnung.xml.
        Assert.Contains("1: xrechnung.xml", Run("pdfdetach", $"-list \"{pdf}\""));
        var saved = Path.Combine(Path.GetDirectoryName(pdf)!, "embedded.xml");
        // The attachment is saved beside the PDF, so the caller can compare its text with the XML
        // written separately.
        Run("pdfdetach", $"-save 1 -o \"{saved}\" \"{pdf}\"");
        using (var document = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
        {
            // The first entry of the catalog's /AF array is an indirect reference, and it is
            // resolved to the file specification dictionary.
            var fileSpec = (PdfSharp.Pdf.PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)document.Internals.Catalog.Elements.GetArray("/AF")!.Elements[0]).Value;
            // The /Alternative relationship marks the embedded XML as another form of the visible
            // invoice.
            Assert.Equal(("xrechnung.xml", "/Alternative"), (fileSpec.Elements.GetString("/UF"), fileSpec.Elements.GetName("/AFRelationship")));
        }
        // The visible invoice text must still be readable after embedding.
        Assert.Contains("Beispiel AG", Run("pdftotext", $"\"{pdf}\" -"));
        return File.ReadAllText(saved);
    }

    [Fact]
    public void Zugferd_EmbedsTheXRechnungIntoThePdfA3()
    {
        var dir = NewDir(); // with CreatePDF the PDF stays and the ZUGFeRD PDF stands beside it
        var (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=000001",
            "--eInvoiceShuttle.Cli:CreateZUGfERD=true", "--eInvoiceShuttle.Cli:CreatePDF=true", "--eInvoiceShuttle.Cli:CreateXRechnung=true");
        Assert.True(exitCode == 0, output);
        var outDir = Path.Combine(dir, "out");
        // The three files stand side by side: the plain PDF, the XML, and the ZUGFeRD PDF with the
        // _zugferd suffix.
        Assert.Equal(new[] { "000001.pdf", "000001.xml", "000001_zugferd.pdf" }, Directory.GetFiles(outDir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // Only the _zugferd copy carries the attachment. The plain PDF stays without it.
        Assert.DoesNotContain("xrechnung.xml", Run("pdfdetach", $"-list \"{Path.Combine(outDir, "000001.pdf")}\""));
        // The embedded XML must be identical to the XRechnung file written beside it.
        Assert.Equal(File.ReadAllText(Path.Combine(outDir, "000001.xml")), AssertZugferd(Path.Combine(outDir, "000001_zugferd.pdf")));

        dir = NewDir(); // CreateZUGfERD alone: the PDF itself becomes the ZUGFeRD PDF
        (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=000003", "--eInvoiceShuttle.Cli:CreateZUGfERD=true");
        Assert.True(exitCode == 0, output);
        // No separate XML is kept when only CreateZUGfERD is set.
        Assert.Equal(new[] { "000003.pdf" }, Directory.GetFiles(Path.Combine(dir, "out")).Select(Path.GetFileName));
        var xml = XDocument.Parse(AssertZugferd(Path.Combine(dir, "out", "000003.pdf")));
        // The embedded XML belongs to this run's credit note.
        Assert.Equal(("000003", "381"), (Value(xml, "rsm:ExchangedDocument", "ID"), Value(xml, "rsm:ExchangedDocument", "TypeCode")));
    }
}
