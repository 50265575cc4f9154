/*
 * Reads invoices of the SQLite test book through InvoiceRepository and checks filters, totals,
 * taxes, parties and text fields. ConnectorTests uses the unchanged book, while
 * ConnectorNotesTests first edits a copy with SQL, so the notes, items and flags it writes show up
 * in what GetInvoices returns. Filter tests read InvoiceOverviews, which ApplyFilter, Refresh and
 * UpdateInvoiceOverviews fill, while detail tests ask GetInvoices for explicit ids.
 */
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Interfaces;
using eInvoice.Connector.GnuCash.Data.Gnucash;
using eInvoiceShuttle.Core;
using Xunit;

namespace eInvoiceShuttle.Tests;

/// <summary>Invoices of the test book as the connector reads them, and their selection by filters.</summary>
public class ConnectorTests
{
    /// <summary>
    /// Shared by the tests that only read invoice details. Filter tests open their own repository
    /// because ApplyFilter changes its InvoiceOverviews.
    /// </summary>
    private static readonly InvoiceRepository Repository = TestSupport.OpenRepository();
    /// <summary>
    /// Single makes the test fail if the id yields no invoice or more than one.
    /// </summary>
    private static Invoice Read(string id) => Repository.GetInvoices(new[] { id }).Single();

    [Theory]
    [InlineData(FilterType.InvoiceId, "000001", "000001")]
    [InlineData(FilterType.InvoiceId, "00000?", "000001 000002 000003 000004 000005")]
    [InlineData(FilterType.InvoiceId, "r:^00000[23]$", "000002 000003")]
    [InlineData(FilterType.CustomerName, "beispiel ag", "000001 000003 000004")]
    [InlineData(FilterType.CustomerName, "Ex*", "000002")]
    [InlineData(FilterType.Date, "20250410", "000002")]
    [InlineData(FilterType.Date, "202504*", "000002 000003")]
    public void Filter_SelectsMatchingInvoices(FilterType type, string pattern, string expected)
    {
        using var repository = TestSupport.OpenRepository();
        repository.ApplyFilter(type, pattern);
        Assert.Equal(expected, string.Join(" ", repository.InvoiceOverviews.Select(i => i.InvoiceId).OrderBy(i => i)));
    }

    [Fact]
    public void Filter_IsReappliedOnReload_ButNotWhenItsRegexIsBroken()
    {
        var book = TestSupport.CopyBook();
        using var repository = TestSupport.OpenRepository(TestSupport.Connection + "FileName=" + book);
        // A broken regular expression throws when it is applied. The test name expects that
        // rejected pattern not to be what reloads reapply.
        Assert.ThrowsAny<ArgumentException>(() => repository.ApplyFilter(FilterType.InvoiceId, "r:["));
        repository.ApplyFilter(FilterType.CustomerName, "Ex*");
        Assert.True(repository.Refresh(out var ex, true), ex?.Message);
        Assert.Equal("000002", Assert.Single(repository.InvoiceOverviews).InvoiceId);

        // Renaming the invoice in the book shows that UpdateInvoiceOverviews reads fresh data and
        // still applies the customer-name filter.
        TestSupport.Execute(book, "UPDATE invoices SET id = '000009' WHERE id = '000002'");
        repository.UpdateInvoiceOverviews();
        Assert.Equal("000009", Assert.Single(repository.InvoiceOverviews).InvoiceId);
    }

    [Fact]
    public void Invoice_WithTwoRatesDiscountPaymentAndReferences()
    {
        var invoice = Read("000001");
        Assert.True(invoice.Valid, invoice.ErrorMsg);
        Assert.Equal("Rechnung", invoice.InvoiceType);
        Assert.Equal("de-DE", invoice.CI.Name);
        // The net sum is 855 from the consulting item plus 50 from the second item, which gives
        // 905.
        Assert.Equal(905.00m, invoice.NetAmountSum);
        // The tax sum is 19 percent of 855 (162.45) plus 7 percent of 50 (3.50), which gives
        // 165.95. With 905 net this gives the gross of 1070.95, and after 500 paid, 570.95 is left
        // to pay.
        Assert.Equal(165.95m, invoice.TaxSum);
        Assert.Equal(1070.95m, invoice.GrossAmountSum);
        Assert.Equal(500m, invoice.Payed);
        Assert.Equal(570.95m, invoice.AmountToPay);
        // DueDate is nullable, and only its date part is compared.
        Assert.Equal(new DateTime(2025, 3, 19), invoice.DueDate?.Date);
        Assert.Equal(new DateTime(2025, 3, 1), invoice.DeliveryDate);
        Assert.Equal("P-2025-01", invoice.ProjectId);
        Assert.Equal("04011000-12345-67", invoice.Buyer.BuyerReference);
        Assert.Equal("DE987654321", invoice.Buyer.Company.Vat);
        Assert.Equal("Vielen Dank für Ihren Auftrag.", invoice.Notes.Line);
        Assert.Equal("Zahlbar innerhalb von 14 Tagen ohne Abzug", invoice.TermsDescription);

        var consulting = invoice.Items[0];
        // Ten units at 95 give 950, and the discount of 95 leaves the net amount of 855.
        Assert.Equal((10m, 95m, 95m, 855m, 19m, "HUR"), (consulting.Quantity, consulting.Price, consulting.DiscountValue, consulting.NetAmount, consulting.TaxPercent, consulting.GetAction("Unit")));
        Assert.Equal((50m, 7m, "S"), (invoice.Items[1].NetAmount, invoice.Items[1].TaxPercent, invoice.Items[1].TaxData.TaxCategory));
        Assert.Equal(new[] { 162.45m, 3.50m }, invoice.TaxEntries.OrderByDescending(t => t.TaxRate).Select(t => t.TaxSum));
        Assert.Equal("Muster Software GmbH", invoice.Seller.Company.Name);
        Assert.Equal(("10115", "Berlin", "DE"), (invoice.Seller.Address.PostCode, invoice.Seller.Address.City, invoice.Seller.Address.CountryCode));
    }

    [Fact]
    public void CreditNote_CarriesNegatedAmountsAndItsTax()
    {
        var invoice = Read("000003");
        Assert.True(invoice.Valid, invoice.ErrorMsg);
        Assert.Equal(InvoiceTypes.CREDITNOTE, invoice.InvoiceTypeName);
        Assert.Equal("Gutschrift", invoice.InvoiceType);
        // A credit note carries negative amounts: -100 net plus -19 tax gives -119 gross.
        Assert.Equal((-100m, -19m, -119m), (invoice.NetAmountSum, invoice.TaxSum, invoice.GrossAmountSum));
        Assert.Equal(0m, invoice.Payed);
        Assert.Null(invoice.DueDate);
    }

    [Fact]
    public void UntaxedItem_TakesTaxCategoryThroughAliasTable()
    {
        var invoice = Read("000002");
        Assert.True(invoice.Valid, invoice.ErrorMsg);
        Assert.Equal("fr-FR", invoice.CI.Name);
        Assert.Equal("Invoice", invoice.InvoiceType); // no French name: English
        Assert.Equal((1200m, 0m), (invoice.NetAmountSum, invoice.TaxSum));
        var taxData = Assert.Single(invoice.TaxCodes);
        // The item has no tax of its own, so the category, exemption code and reason come from the
        // alias table, and all the items share this one tax code.
        Assert.Equal(("AE", "VATEX-EU-AE", "Reverse charge"), (taxData.TaxCategory, taxData.VatexCode, taxData.TaxReason));
        Assert.Equal("AE", invoice.Items[0].TaxData.TaxCategory);
    }

    [Fact]
    public void TaxIncludedPriceWithValueDiscountAfterTax_ForJobOwner()
    {
        var invoice = Read("000004");
        Assert.True(invoice.Valid, invoice.ErrorMsg);
        var item = invoice.Items[0];
        // A price of 100 less the value discount of 5 gives the net of 95. The test expects tax of
        // 19 on top of that, for a gross of 114.
        Assert.Equal((100m, 5m, 95m), (item.Price, item.DiscountValue, item.NetAmount));
        Assert.Equal((95m, 19m, 114m), (invoice.NetAmountSum, invoice.TaxSum, invoice.GrossAmountSum));
        Assert.Equal("Beispiel AG", invoice.Buyer.Company.Name);
        Assert.Equal("J001", invoice.PurchaseOrder); // the job's id when the notes name no order
        Assert.Equal("V-2024-9", invoice.Contract);
        Assert.Equal(0m, invoice.AmountToPay);
        Assert.Equal("Der Betrag ist bereits beglichen.", invoice.TermsDescription);
        Assert.Null(invoice.DueDate);
    }
}

/// <summary>Notes, items and terms as a user may write them in GnuCash, on a changed copy of the test book.</summary>
public class ConnectorNotesTests
{
    [Fact]
    public void LiquidInNotesAndItems_CultureFromNotes_AndUntaxedItemWithoutCategory()
    {
        var book = TestSupport.CopyBook();
        // The notes use name:=value lines to set the culture, and their text contains template
        // expressions. One item description also holds an expression, one item loses its taxable
        // flag and one invoice's entries get zero quantity.
        TestSupport.Execute(book, "UPDATE invoices SET notes = 'Culture:=en-GB\nPlease pay {{ GrossAmountSum }} by {{ DueDate | date: \"%Y-%m-%d\" }}.' WHERE id = '000001';" +
            "UPDATE entries SET description = 'Licence {{ InvoiceId }}' WHERE description = 'Software-Lizenz';" +
            "UPDATE entries SET i_taxable = 0 WHERE description = 'Kleinauftrag';" +
            "UPDATE entries SET quantity_num = 0 WHERE invoice = (SELECT guid FROM invoices WHERE id = '000004');" +
            "UPDATE invoices SET notes = 'Vertrag:=V-7' WHERE id = '000004';");
        using var repository = TestSupport.OpenRepository(TestSupport.Connection + "FileName=" + book);
        // another repository's alias table leaves this one's alone
        var startup = new Startup(new[] { TestSupport.Connection + "FileName=" + book });
        // This second repository gets an empty alias dictionary on the same book. The later
        // Vertrag assertion on the first repository checks that the empty dictionary left its
        // aliases intact.
        using var withoutAliases = new InvoiceRepository(startup.Configuration, new Dictionary<string, string>());
        Assert.True(withoutAliases.SetDatabaseConnection(startup.DatabaseConfiguration, out var ex), ex?.Message);
        var invoices = repository.GetInvoices(new[] { "000001", "000002", "000004", "000005" }).ToDictionary(i => i.InvoiceId);

        Assert.Equal("en-GB", invoices["000001"].CI.Name);
        Assert.Equal("Invoice", invoices["000001"].InvoiceType);
        // The template renders the gross sum of 1070.95 and the due date in the given date format.
        Assert.Equal("Please pay 1070.95 by 2025-03-19.", invoices["000001"].Notes.Line);
        Assert.Equal("Licence 000002", invoices["000002"].Items[0].Description);

        Assert.False(invoices["000005"].Valid);
        // Clearing the taxable flag without a tax category in the notes makes the invoice invalid,
        // with that reason in ErrorMsg.
        Assert.Contains("a tax category must be defined in the invoice notes", invoices["000005"].ErrorMsg);
        Assert.Null(invoices["000005"].DueDate); // a draft: no other invoice's due date

        // a tax-included price on no quantity: the price without tax
        Assert.True(invoices["000004"].Valid, invoices["000004"].ErrorMsg);
        Assert.Equal(100m, invoices["000004"].Items[0].Price);
        Assert.Equal("V-7", invoices["000004"].Contract); // Vertrag through the alias table
    }
}
