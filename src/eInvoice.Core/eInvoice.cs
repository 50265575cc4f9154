/*
 * Turns one invoice into an XRechnung CII XML document, and can then attach that XML to an
 * existing PDF/A as a ZUGFeRD embedded file. TryGenerate must succeed before TryEmbedIntoPDF on
 * the same instance, because the embed step uses the bytes kept in _xml. All XML is written
 * through one XmlWriter field that the small Start, End and Element helpers share. The nesting of
 * the output therefore depends on every Start being matched by an End, in order. Amounts are
 * computed once from the items and written in both the line and the header blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Interfaces;
using log4net;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Microsoft.Extensions.Configuration;

namespace eInvoice.Core
{
    /// <summary>
    /// Electronic invoice of an invoice: XRechnung 3.0 (EN 16931, UN/CEFACT CII D16B), and its embedding into a PDF/A-3 (ZUGFeRD)
    /// </summary>
    public class eInvoice
    {
        public const string XRechnungGuideline = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";
        /// <summary>
        /// rsm holds the root and its three top blocks, ram holds every business element written
        /// through Start, and udt holds the date strings and the charge indicator.
        /// </summary>
        private const string Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private const string Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        private const string Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";
        /// <summary>
        /// The invariant culture keeps a dot as decimal separator and yyyyMMdd dates, whatever the
        /// machine's culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static ILog? _configLog;
        private static IConfiguration? _config;
        private static IReadOnlyDictionary<string, string> _aliasTable = new Dictionary<string, string>();

        private readonly ILog _log;
        private readonly IInvoice _invoice;
        /// <summary>
        /// XML bytes from the last successful TryGenerate. It stays null until one succeeds, which
        /// makes TryEmbedIntoPDF fail early.
        /// </summary>
        private byte[]? _xml;
        /// <summary>
        /// Set only inside TryGenerate's using block, so the writing helpers below are valid only
        /// while that block runs.
        /// </summary>
        private XmlWriter _w = null!;

        /// <summary>
        /// Stores the settings that all electronic invoices use
        /// </summary>
        public static void SetConfiguration(ILog log, IConfiguration config, IReadOnlyDictionary<string, string> aliasTable)
        {
            _configLog = log;
            _config = config;
            // A null alias table becomes an empty one, so lookups never need a null check.
            _aliasTable = aliasTable ?? new Dictionary<string, string>();
        }

        public eInvoice(ILog log, IInvoice invoice)
        {
            _log = log;
            _invoice = invoice;
        }

        /// <summary>
        /// Writes the invoice as XRechnung (UTF-8 XML) and keeps it for <see cref="TryEmbedIntoPDF"/>
        /// </summary>
        public Result TryGenerate(out byte[]? xml)
        {
            xml = null;
            var inv = _invoice;
            try
            {
                // An invalid or unposted invoice fails before any XML is written, and xml stays
                // null.
                if (!inv.Valid)
                    return Result.Failure($"Nr:{inv.InvoiceId}: the invoice has an error: {inv.ErrorMsg}");
                if (inv.InvoiceDate == null)
                    return Result.Failure($"Nr:{inv.InvoiceId}: the invoice has no invoice date (not posted)");

                // A credit note carries positive amounts in EN 16931; the connector holds them negated
                decimal sign = inv.InvoiceTypeName == InvoiceTypes.CREDITNOTE ? -1m : 1m;
                var currency = inv.Currency;

                // VAT breakdown per category and rate, from the items' net amounts
                var breakdown = inv.Items
                    .GroupBy(i => (Category: i.TaxData?.TaxCategory ?? "S", Rate: i.TaxPercent))
                    .Select(g => (g.Key.Category, g.Key.Rate, TaxData: g.First().TaxData, Basis: sign * g.Sum(i => i.NetAmount)))
                    .Select(b => (b.Category, b.Rate, b.TaxData, b.Basis, Tax: Math.Round(b.Basis * b.Rate / 100m, 2, MidpointRounding.AwayFromZero)))
                    .OrderBy(b => b.Category).ThenByDescending(b => b.Rate).ToList();
                // Worked example: items with net 100 and 50 at 19% and net 20 at 7% give group
                // (S,19) with basis 150 and tax 28.50, and group (S,7) with basis 20 and tax 1.40.
                // lineTotal is then 170, taxTotal 29.90 and grandTotal 199.90. Tax is rounded once
                // per group, not per line. Items without TaxData count as category S.
                decimal lineTotal = sign * inv.Items.Sum(i => i.NetAmount);
                decimal taxTotal = breakdown.Sum(b => b.Tax);
                decimal grandTotal = lineTotal + taxTotal;
                // A missing Payed counts as 0 and is negated like the other amounts. The rounding
                // on the next line is GrossAmountSum minus grandTotal. If GrossAmountSum is 199.91
                // against 199.90, rounding is 0.01, a RoundingAmount element is written and the
                // 0.01 is added to DuePayableAmount.
                decimal paid = sign * (inv.Payed ?? 0m);
                // what the connector computed differs from the breakdown only by rounding
                decimal rounding = sign * inv.GrossAmountSum - grandTotal;

                using var stream = new MemoryStream();
                // No byte order mark is written. The using block disposes the writer, which
                // flushes it into stream before ToArray reads the bytes below.
                using (_w = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                {
                    _w.WriteStartDocument();
                    // The ram, udt and qdt namespaces are declared once on the root, so nested
                    // elements reuse these prefixes.
                    _w.WriteStartElement("rsm", "CrossIndustryInvoice", Rsm);
                    _w.WriteAttributeString("xmlns", "ram", null, Ram);
                    _w.WriteAttributeString("xmlns", "udt", null, Udt);
                    _w.WriteAttributeString("xmlns", "qdt", null, Qdt);

                    _w.WriteStartElement("rsm", "ExchangedDocumentContext", Rsm);
                    Start("GuidelineSpecifiedDocumentContextParameter"); Element("ID", XRechnungGuideline); End();
                    End();

                    _w.WriteStartElement("rsm", "ExchangedDocument", Rsm);
                    Element("ID", inv.InvoiceId);
                    // 381 when sign is negative (a credit note), otherwise 380.
                    Element("TypeCode", sign < 0 ? "381" : "380");
                    Date("IssueDateTime", inv.InvoiceDate);
                    // Only the notes' Line text is written, as a single IncludedNote. Blank or
                    // missing notes produce no note.
                    if (!string.IsNullOrWhiteSpace(inv.Notes?.Line))
                    {
                        Start("IncludedNote"); Element("Content", inv.Notes.Line); End();
                    }
                    End();

                    _w.WriteStartElement("rsm", "SupplyChainTradeTransaction", Rsm);
                    // Line items come first inside SupplyChainTradeTransaction, followed by the
                    // header agreement, delivery and settlement blocks. The order of the writes is
                    // the element order of the output.
                    foreach (var item in inv.Items)
                        WriteItem(item, sign, currency);

                    Start("ApplicableHeaderTradeAgreement");
                    // Element skips null or empty values, so an unset BuyerReference is simply
                    // left out.
                    Element("BuyerReference", inv.Buyer.BuyerReference);
                    WriteSeller(inv.Seller);
                    WriteBuyer(inv.Buyer);
                    Reference("SellerOrderReferencedDocument", inv.SalesOrder);
                    Reference("BuyerOrderReferencedDocument", inv.PurchaseOrder);
                    Reference("ContractReferencedDocument", inv.Contract);
                    if (!string.IsNullOrEmpty(inv.ProjectId))
                    {
                        Start("SpecifiedProcuringProject");
                        Element("ID", inv.ProjectId);
                        // A project ID without a name gets the placeholder name "Project
                        // reference".
                        Element("Name", string.IsNullOrEmpty(inv.ProjectName) ? "Project reference" : inv.ProjectName);
                        End();
                    }
                    End();

                    Start("ApplicableHeaderTradeDelivery");
                    // ApplicableHeaderTradeDelivery is written even when empty, that is, when
                    // there is no delivery date.
                    if (inv.DeliveryDate != null)
                    {
                        Start("ActualDeliverySupplyChainEvent"); Date("OccurrenceDateTime", inv.DeliveryDate); End();
                    }
                    End();

                    Start("ApplicableHeaderTradeSettlement");
                    Element("InvoiceCurrencyCode", currency);
                    // Writes nothing unless the seller's account has an IBAN.
                    WritePaymentMeans(inv.Seller.Account);
                    // One ApplicableTradeTax per breakdown group, in the
                    // category-then-descending-rate order. ExemptionReason and ExemptionReasonCode
                    // are written only for categories E, AE, K, G and O. They sit at separate
                    // places among the children, which is why the check appears twice.
                    foreach (var b in breakdown)
                    {
                        Start("ApplicableTradeTax");
                        Element("CalculatedAmount", Amount(b.Tax));
                        Element("TypeCode", "VAT");
                        if (NeedsExemptionReason(b.Category))
                            Element("ExemptionReason", b.TaxData?.TaxReason);
                        Element("BasisAmount", Amount(b.Basis));
                        Element("CategoryCode", b.Category);
                        if (NeedsExemptionReason(b.Category))
                            Element("ExemptionReasonCode", b.TaxData?.VatexCode);
                        Element("RateApplicablePercent", Number(b.Rate));
                        End();
                    }
                    // Payment terms are written when there is a description or a due date. A
                    // credit note never gets DueDateDateTime, because its sign is negative.
                    if (!string.IsNullOrEmpty(inv.TermsDescription) || inv.DueDate != null)
                    {
                        Start("SpecifiedTradePaymentTerms");
                        Element("Description", inv.TermsDescription);
                        if (sign > 0) Date("DueDateDateTime", inv.DueDate);
                        End();
                    }
                    Start("SpecifiedTradeSettlementHeaderMonetarySummation");
                    // The tax basis equals the line total because no document-level allowances or
                    // charges are written. Of these amounts only TaxTotalAmount carries
                    // currencyID.
                    Element("LineTotalAmount", Amount(lineTotal));
                    Element("TaxBasisTotalAmount", Amount(lineTotal));
                    Element("TaxTotalAmount", Amount(taxTotal), "currencyID", currency);
                    if (rounding != 0) Element("RoundingAmount", Amount(rounding));
                    Element("GrandTotalAmount", Amount(grandTotal));
                    Element("TotalPrepaidAmount", Amount(paid));
                    // Example: grandTotal 199.90, paid 50 and rounding 0.01 give DuePayableAmount
                    // 149.91.
                    Element("DuePayableAmount", Amount(grandTotal - paid + rounding));
                    End();
                    End();

                    _w.WriteEndElement(); // SupplyChainTradeTransaction
                    _w.WriteEndElement(); // CrossIndustryInvoice
                    _w.WriteEndDocument();
                }
                // The bytes are both returned and kept for TryEmbedIntoPDF.
                xml = _xml = stream.ToArray();
                return Result.Success();
            }
            catch (Exception ex)
            {
                // Any exception becomes a failure result. xml then stays null, while _xml keeps
                // the output of any earlier successful run.
                return Result.Failure($"Nr:{inv.InvoiceId}: cannot generate the XRechnung: {ex.Message}");
            }
        }

        /// <summary>
        /// Embeds the generated XRechnung as xrechnung.xml into a PDF/A-3 and names the ZUGFeRD profile XRECHNUNG in its XMP metadata.
        /// keepOrgPDF: the PDF stays and the ZUGFeRD PDF is written beside it as &lt;name&gt;_zugferd.pdf; else the PDF itself becomes it.
        /// </summary>
        public Result TryEmbedIntoPDF(string pdfFile, bool keepOrgPDF)
        {
            var id = _invoice.InvoiceId;
            if (_xml == null)
                return Result.Failure($"Nr:{id}: no XRechnung was generated to embed into '{pdfFile}'");
            try
            {
                // With keepOrgPDF, out/a.pdf is read and out/a_zugferd.pdf is written. Without it,
                // the save overwrites the source file.
                var target = keepOrgPDF ? Path.ChangeExtension(pdfFile, null) + "_zugferd.pdf" : pdfFile;
                using (var document = PdfReader.Open(pdfFile, PdfDocumentOpenMode.Modify))
                {
                    // Embedded file stream holding the XML bytes, with subtype name /text/xml, its
                    // byte size and the current time as modification date.
                    var file = new PdfDictionary(document);
                    file.Elements.SetName("/Type", "/EmbeddedFile");
                    file.Elements.SetName("/Subtype", "/text/xml");
                    var fileParams = new PdfDictionary(document);
                    fileParams.Elements.SetInteger("/Size", _xml.Length);
                    fileParams.Elements["/ModDate"] = new PdfDate(DateTime.Now);
                    file.Elements["/Params"] = fileParams;
                    file.CreateStream(_xml);
                    document.Internals.AddObject(file);

                    // The file specification names xrechnung.xml in both /F and /UF, points both
                    // /EF entries at the stream and marks the relationship /Alternative.
                    var fileSpec = new PdfDictionary(document);
                    fileSpec.Elements.SetName("/Type", "/Filespec");
                    fileSpec.Elements.SetString("/F", XRechnungFileName);
                    fileSpec.Elements.SetString("/UF", XRechnungFileName);
                    fileSpec.Elements.SetString("/Desc", "XRechnung");
                    fileSpec.Elements.SetName("/AFRelationship", "/Alternative");
                    var ef = new PdfDictionary(document);
                    ef.Elements.SetReference("/F", file);
                    ef.Elements.SetReference("/UF", file);
                    fileSpec.Elements["/EF"] = ef;
                    document.Internals.AddObject(fileSpec);

                    var catalog = document.Internals.Catalog;
                    // An existing /Names dictionary is reused, but its /EmbeddedFiles entry and
                    // the catalog's /AF array are replaced by ones that list only xrechnung.xml.
                    var names = catalog.Elements.GetDictionary("/Names");
                    if (names == null)
                        catalog.Elements["/Names"] = names = new PdfDictionary(document);
                    var embeddedFiles = new PdfDictionary(document);
                    embeddedFiles.Elements["/Names"] = new PdfArray(document, new PdfString(XRechnungFileName), fileSpec.ReferenceNotNull);
                    names.Elements["/EmbeddedFiles"] = embeddedFiles;
                    catalog.Elements["/AF"] = new PdfArray(document, fileSpec.ReferenceNotNull);

                    // The source must already carry XMP metadata containing an rdf:RDF element.
                    // The Info-derived properties are stripped from it here and written anew after
                    // saving.
                    var metadata = catalog.Elements.GetDictionary("/Metadata")
                        ?? throw new InvalidDataException("the PDF has no XMP metadata (no PDF/A)");
                    var xmp = InfoXmpProperties.Replace(Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue), "");
                    // The position just before the closing rdf:RDF, where the ZUGFeRD descriptions
                    // are inserted.
                    var end = xmp.LastIndexOf("</rdf:RDF>", StringComparison.Ordinal);
                    if (end < 0) throw new InvalidDataException("the PDF's XMP metadata has no rdf:RDF");
                    // This save writes the whole target file. The edited XMP is then appended to
                    // that file as an incremental update.
                    document.Save(target);

                    // PDFsharp saves an XMP of its own, made from Info, as the catalog's /Metadata: an incremental update points the
                    // catalog at the edited XMP again, which takes Producer, Creator and the dates from Info as PDFsharp saved it
                    var info = document.Info;
                    // Formats a date with its offset, or Z for UTC values.
                    string XmpDate(DateTime date) => date.ToString("yyyy-MM-ddTHH:mm:ssK", Inv);
                    // Inserted before </rdf:RDF>: the Factur-X properties and their extension
                    // schema, then a description rebuilt from Info as saved, with Producer and
                    // Creator XML-escaped.
                    var xmpBytes = Encoding.UTF8.GetBytes(xmp.Insert(end, ZugferdXmp +
                        "<rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\">" +
                        $"<pdf:Producer>{SecurityElement.Escape(info.Producer)}</pdf:Producer><xmp:CreatorTool>{SecurityElement.Escape(info.Creator)}</xmp:CreatorTool>" +
                        $"<xmp:CreateDate>{XmpDate(info.CreationDate)}</xmp:CreateDate><xmp:ModifyDate>{XmpDate(info.ModificationDate)}</xmp:ModifyDate></rdf:Description>\n"));
                    // Reads the saved file as Latin-1, one character per byte, and captures its
                    // last trailer dictionary and startxref offset. The appended update links back
                    // to that offset through /Prev.
                    var saved = Regex.Match(File.ReadAllText(target, Encoding.Latin1), @"trailer\s*(<<.*>>)[^\n]*\nstartxref\s+(\d+)\s+%%EOF\s*$", RegexOptions.Singleline);
                    // Points the catalog at the original metadata object again. The appended
                    // object reuses that object's number, so it supersedes the stream written by
                    // the save.
                    catalog.Elements.SetReference("/Metadata", metadata);
                    // Append mode starts at the end of the saved file, so Position gives the
                    // absolute byte offsets that the xref needs.
                    using var pdf = new FileStream(target, FileMode.Append);
                    void Write(string text) => pdf.Write(Encoding.Latin1.GetBytes(text));
                    var catalogAt = pdf.Position;
                    Write($"{catalog.Internals.ObjectNumber} 0 obj\n{catalog}\nendobj\n");
                    var metadataAt = pdf.Position;
                    // Length is the byte count of the UTF-8 xmpBytes, not the string length.
                    Write($"{metadata.Internals.ObjectNumber} 0 obj\n<< /Type /Metadata /Subtype /XML /Length {xmpBytes.Length} >>\nstream\n");
                    pdf.Write(xmpBytes);
                    Write("\nendstream\nendobj\n");
                    var xrefAt = pdf.Position;
                    // Two one-entry xref subsections, each offset padded to ten digits (1234
                    // becomes 0000001234), keeping the 20-byte entry lines with a space before the
                    // newline. The trailer copies the saved one without its closing >> and adds
                    // /Prev.
                    Write($"xref\n{catalog.Internals.ObjectNumber} 1\n{catalogAt:D10} 00000 n \n{metadata.Internals.ObjectNumber} 1\n{metadataAt:D10} 00000 n \n" +
                        $"trailer\n{saved.Groups[1].Value[..^2]}/Prev {saved.Groups[2].Value}>>\nstartxref\n{xrefAt}\n%%EOF\n");
                }
                _log?.Info($"Nr:{id}: XRechnung embedded into '{target}'");
                return Result.Success();
            }
            catch (Exception ex)
            {
                // The message names the source PDF even when the failure happened while writing
                // the target.
                return Result.Failure($"Nr:{id}: cannot embed the XRechnung into '{pdfFile}': {ex.Message}");
            }
        }

        private const string XRechnungFileName = "xrechnung.xml";
        // Info's values in the XMP (attributes or elements), which the ZUGFeRD PDF's XMP takes anew
        private static readonly Regex InfoXmpProperties = new(@"\s(pdf:Producer|xmp:CreatorTool|xmp:CreateDate|xmp:ModifyDate)=('[^']*'|""[^""]*"")|<(pdf:Producer|xmp:CreatorTool|xmp:CreateDate|xmp:ModifyDate)>[^<]*</\3>");
        private const string Fx = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";

        /// <summary>
        /// One property entry of the PDF/A extension schema; every property gets value type Text.
        /// </summary>
        private static string FxProperty(string name, string description) =>
            $"<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>{name}</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType>" +
            $"<pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>{description}</pdfaProperty:description></rdf:li>";

        // The ZUGFeRD/Factur-X properties and their PDF/A extension schema description
        private static readonly string ZugferdXmp =
            $"<rdf:Description rdf:about=\"\" xmlns:fx=\"{Fx}\"><fx:DocumentType>INVOICE</fx:DocumentType>" +
            $"<fx:DocumentFileName>{XRechnungFileName}</fx:DocumentFileName><fx:Version>1.0</fx:Version><fx:ConformanceLevel>XRECHNUNG</fx:ConformanceLevel></rdf:Description>\n" +
            "<rdf:Description rdf:about=\"\" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\" xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\">" +
            "<pdfaExtension:schemas><rdf:Bag><rdf:li rdf:parseType=\"Resource\"><pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>" +
            $"<pdfaSchema:namespaceURI>{Fx}</pdfaSchema:namespaceURI><pdfaSchema:prefix>fx</pdfaSchema:prefix><pdfaSchema:property><rdf:Seq>" +
            FxProperty("DocumentFileName", "Name of the embedded XML invoice file") + FxProperty("DocumentType", "INVOICE") +
            FxProperty("Version", "Version of the XML schema") + FxProperty("ConformanceLevel", "Profile of the XML invoice") +
            "</rdf:Seq></pdfaSchema:property></rdf:li></rdf:Bag></pdfaExtension:schemas></rdf:Description>\n";

        /// <summary>
        /// Quantity, discount and line total are multiplied by the sign, while the net price is
        /// written as stored.
        /// </summary>
        private void WriteItem(IInvoiceEntry item, decimal sign, string currency)
        {
            Start("IncludedSupplyChainTradeLineItem");
            Start("AssociatedDocumentLineDocument"); Element("LineID", item.Position); End();
            Start("SpecifiedTradeProduct"); Element("Name", item.Description); End();
            Start("SpecifiedLineTradeAgreement");
            Start("NetPriceProductTradePrice"); Element("ChargeAmount", Number(item.Price)); End();
            End();
            Start("SpecifiedLineTradeDelivery");
            // A Unit value from the item's actions sets unitCode, with C62 when it is empty.
            var unit = item.GetAction("Unit");
            // Number drops trailing zeros and shows at most four decimals, so 2.5000 prints as
            // 2.5.
            Element("BilledQuantity", Number(sign * item.Quantity), "unitCode", string.IsNullOrEmpty(unit) ? "C62" : unit);
            End();
            Start("SpecifiedLineTradeSettlement");
            Start("ApplicableTradeTax");
            Element("TypeCode", "VAT");
            // The category defaults to S, as in the breakdown grouping, so line and header
            // categories agree.
            Element("CategoryCode", item.TaxData?.TaxCategory ?? "S");
            Element("RateApplicablePercent", Number(item.TaxPercent));
            End();
            // A nonzero discount becomes a line allowance (ChargeIndicator false) carrying the
            // signed amount.
            if (item.DiscountValue != 0)
            {
                Start("SpecifiedTradeAllowanceCharge");
                // Indicator belongs to the udt namespace, so it is written directly rather than
                // through Element.
                Start("ChargeIndicator"); _w.WriteElementString("Indicator", Udt, "false"); End();
                Element("ActualAmount", Amount(sign * item.DiscountValue));
                Element("Reason", "Discount");
                End();
            }
            Start("SpecifiedTradeSettlementLineMonetarySummation"); Element("LineTotalAmount", Amount(sign * item.NetAmount)); End();
            End();
            End();
        }

        private void WriteSeller(SellerData seller)
        {
            Start("SellerTradeParty");
            Element("Name", seller.Company.Name);
            Element("Description", seller.Company.LegalInformation);
            if (!string.IsNullOrEmpty(seller.Company.TradingName))
            {
                Start("SpecifiedLegalOrganization"); Element("TradingBusinessName", seller.Company.TradingName); End();
            }
            var address = seller.Address;
            Start("DefinedTradeContact");
            // With no contact set, the company name is used as the person name.
            Element("PersonName", address.Contact ?? seller.Company.Name);
            if (!string.IsNullOrEmpty(address.Phone))
            {
                Start("TelephoneUniversalCommunication"); Element("CompleteNumber", address.Phone); End();
            }
            if (!string.IsNullOrEmpty(address.Mail))
            {
                Start("EmailURIUniversalCommunication"); Element("URIID", address.Mail); End();
            }
            End();
            WriteAddress(address);
            WriteElectronicAddress(seller.Company, address);
            // The VAT ID uses scheme VA and the tax number scheme FC. Each one is skipped when
            // empty.
            TaxRegistration(seller.Company.Vat, "VA");
            TaxRegistration(seller.Company.TaxRegistration, "FC");
            End();
        }

        private void WriteBuyer(CustomerData buyer)
        {
            Start("BuyerTradeParty");
            Element("ID", buyer.Id);
            Element("Name", buyer.Company?.Name);
            if (!string.IsNullOrEmpty(buyer.Company?.TradingName))
            {
                Start("SpecifiedLegalOrganization"); Element("TradingBusinessName", buyer.Company.TradingName); End();
            }
            WriteAddress(buyer.Address);
            WriteElectronicAddress(buyer.Company, buyer.Address);
            TaxRegistration(buyer.Company?.Vat, "VA");
            End();
        }

        private void WriteAddress(AddressData? address)
        {
            Start("PostalTradeAddress");
            Element("PostcodeCode", address?.PostCode);
            Element("LineOne", address?.Street);
            Element("CityName", address?.City);
            Element("CountryID", address?.CountryCode);
            End();
        }

        // The company's electronic address where set, else its e-mail (scheme EM)
        private void WriteElectronicAddress(CompanyData? company, AddressData? address)
        {
            // The scheme is always EM, also when the value comes from ElectronicAddress.
            var electronicAddress = !string.IsNullOrEmpty(company?.ElectronicAddress) ? company.ElectronicAddress : address?.Mail;
            if (string.IsNullOrEmpty(electronicAddress)) return;
            Start("URIUniversalCommunication"); Element("URIID", electronicAddress, "schemeID", "EM"); End();
        }

        private void WritePaymentMeans(AccountData? account)
        {
            if (account == null || string.IsNullOrEmpty(account.IBAN)) return;
            Start("SpecifiedTradeSettlementPaymentMeans");
            // The account's Type replaces the default 58 when set. Spaces are removed from the
            // IBAN.
            Element("TypeCode", string.IsNullOrEmpty(account.Type) ? "58" : account.Type);
            Start("PayeePartyCreditorFinancialAccount");
            Element("IBANID", account.IBAN.Replace(" ", string.Empty));
            Element("AccountName", account.Owner);
            End();
            if (!string.IsNullOrEmpty(account.BIC))
            {
                Start("PayeeSpecifiedCreditorFinancialInstitution"); Element("BICID", account.BIC); End();
            }
            End();
        }

        private void TaxRegistration(string? id, string scheme)
        {
            if (string.IsNullOrEmpty(id)) return;
            Start("SpecifiedTaxRegistration"); Element("ID", id, "schemeID", scheme); End();
        }

        private void Reference(string name, string? id)
        {
            if (string.IsNullOrEmpty(id)) return;
            Start(name); Element("IssuerAssignedID", id); End();
        }

        private void Date(string name, DateTime? date)
        {
            if (date == null) return;
            Start(name);
            _w.WriteStartElement("udt", "DateTimeString", Udt);
            _w.WriteAttributeString("format", "102");
            // Format code 102 goes with this yyyyMMdd text.
            _w.WriteString(date.Value.ToString("yyyyMMdd", Inv));
            _w.WriteEndElement();
            End();
        }

        private static bool NeedsExemptionReason(string category) => category is "E" or "AE" or "K" or "G" or "O";
        /// <summary>
        /// Amount always shows two decimals (12.5 prints as 12.50). Number shows up to four (12.50
        /// prints as 12.5). Digits beyond these are rounded by the formatter.
        /// </summary>
        private static string Amount(decimal value) => value.ToString("0.00", Inv);
        private static string Number(decimal value) => value.ToString("0.####", Inv);

        private void Start(string name) => _w.WriteStartElement("ram", name, Ram);
        private void End() => _w.WriteEndElement();

        private void Element(string name, string? value, string? attribute = null, string? attributeValue = null)
        {
            // Null or empty values write no element at all, which is how every optional field is
            // left out.
            if (string.IsNullOrEmpty(value)) return;
            Start(name);
            if (attribute != null) _w.WriteAttributeString(attribute, attributeValue);
            _w.WriteString(value);
            End();
        }
    }
}
