using eInvoice.Connector.GnuCash;
using eInvoice.Connector.GnuCash.DatabaseHelper;
using eInvoice.Connector.GnuCash.Data.Gnucash;
using eInvoiceShuttle.Core;
using Xunit;

namespace eInvoiceShuttle.Tests;

/// <summary>GnuCashHelper's library calls on a copy of the test book; alone, as one test sets the time zone.</summary>
[Collection(nameof(LibraryTests))]
public class LibraryTests
{
    /// <summary>
    /// Each test gets its own copy of the book, so writes never reach the shared test book.
    /// </summary>
    private static (GnuCashHelper Helper, string Book) Open()
    {
        var book = TestSupport.CopyBook();
        var startup = new Startup(new[] { TestSupport.Connection + "FileName=" + book });
        var helper = new GnuCashHelper(startup.Configuration, startup.AliasTable);
        Assert.True(ConnectStringBuilder.CreateGnuCashConnectString(DatabaseTypes.SQLite, out _, out var connectString, book, null, null, null, null, null));
        Assert.True(helper.Initialize(DatabaseTypes.SQLite, connectString!, out var ex), ex?.Message);
        return (helper, book);
    }

    [Fact]
    public void AddedTransaction_IsReadBackAndCountedByBalance()
    {
        var (helper, _) = Open();
        var date = new DateTime(2026, 1, 15, 12, 0, 0);
        // The two splits sum to zero: 250.10 − 250.10.
        Assert.True(helper.AddTransaction(date, "Bareinlage", "Bank", 250.10m, "Erlöse", -250.10m, out var error), error);

        var splits = helper.GetTransactions("Bank", "202601", "202601", out error)!;
        var split = Assert.Single(splits);
        Assert.Equal((250.10m, "Bareinlage", "EUR", date), (split.Value, split.TransactionRef.Description, split.TransactionRef.Currency, split.TransactionRef.Date));
        Assert.Equal(250.10m, helper.NodeBalance("Bank", "2026", "2026", out error));
        Assert.Equal(-250.10m, helper.NodeBalance("Erlöse", "20260115", "20260115", out error));
        // The period starts after the 15th, so the transaction is not counted.
        Assert.Equal(0m, helper.NodeBalance("Bank", "20260116", "2026", out error));
        // Periods must be yyyy, yyyyMM or yyyyMMdd; a 7-digit end gives null.
        Assert.Null(helper.NodeBalance("Bank", "202601", "2026011", out error)); // not a whole day
        Assert.Null(helper.NodeBalance("Bank", "20261", "2026", out error)); // not a whole month
        // the payments of 2025 (500.00 and 114.00), and only the positive or negative values
        Assert.Equal(614m, helper.NodeBalance("Bank", "2025", "2025", out error));
        // Only negative values are summed here, and the bank has none.
        Assert.Equal(0m, helper.NodeBalance("Bank", "2025", "2026", out error, includePositivValues: false));
    }

    [Fact]
    public void PostingDateSlot_IsTheLocalDayEastOfUtc()
    {
        var timeZone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
        // Clearing the cache makes TimeZoneInfo.Local read TZ again.
        TimeZoneInfo.ClearCachedData();
        try
        {
            var (helper, book) = Open();
            // Local midnight in Berlin is the previous day in UTC, yet the slot must hold the
            // local day.
            Assert.True(helper.AddTransaction(new DateTime(2026, 3, 2), "Miete", "Bank", -800m, "Erlöse", 800m, out var error), error);
            Assert.Equal("20260302", TestSupport.Execute(book, "SELECT gdate_val FROM slots WHERE name = 'date-posted' AND obj_guid = (SELECT guid FROM transactions WHERE description = 'Miete')"));
        }
        finally
        {
            // Restored even when the test fails, so later tests see the original zone.
            Environment.SetEnvironmentVariable("TZ", timeZone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void WrongTransactions_AreRefusedAndNothingIsWritten()
    {
        var (helper, book) = Open();
        var date = new DateTime(2026, 2, 1);
        // 10 − 9 = 1, so the splits do not balance.
        Assert.False(helper.AddTransaction(date, "x", "Bank", 10m, "Erlöse", -9m, out var error));
        Assert.StartsWith("Sum of splits must be 0.0! Here: 1", error);
        Assert.False(helper.AddTransaction(date, "x", "Bank", 10m, "Kasse", -10m, out error));
        Assert.Equal("Unknown account with name: Kasse", error);
        var trx = new Transaction { Date = date, Description = "x", Currency = "USD" };
        Assert.False(helper.AddTransaction(trx, new[] { new TransactionSplit { AccountName = "Bank", Value = 1m }, new TransactionSplit { AccountName = "Erlöse", Value = -1m } }, out error));
        Assert.Equal("Unknown currency in transaction: USD", error);
        Assert.Empty(helper.GetTransactions("Bank", "2026", "2026", out error)!);
        Assert.Null(helper.GetTransactions("Kasse", "2026", "2026", out error));
        Assert.Equal("Unknown account with name 'Kasse'", error);

        // a split that the book refuses leaves no transaction behind
        TestSupport.Execute(book, "CREATE TRIGGER refuse_split BEFORE INSERT ON splits BEGIN SELECT RAISE(ABORT, 'split refused'); END");
        Assert.False(helper.AddTransaction(date, "x", "Bank", 10m, "Erlöse", -10m, out error));
        Assert.Contains("split refused", error);
        Assert.Equal("0", TestSupport.Execute(book, "SELECT COUNT(*) FROM transactions WHERE description = 'x'"));
    }

    [Fact]
    public void Accounts_CustomersCurrenciesAndLock()
    {
        var (helper, book) = Open();
        Assert.Equal("Bank", helper.FindAccount("Bank")!.Name);
        // The pattern "^ust 1" finds "USt 19", so the regex search ignores case.
        Assert.Equal("USt 19", helper.FindAccount("^ust 1", regexSearch: true)!.Name);
        Assert.Equal("Erlöse", helper.FindAccount(8400)!.Name);
        Assert.Null(helper.FindAccount(4711));
        Assert.Contains(helper.AllAcounts(), a => a.Name == "Forderungen" && a.AccountType == AccountTypes.RECEIVABLE);
        Assert.Equal(new[] { "C001", "C002", "C003" }, helper.Customers.Select(c => c.Id).Order());
        Assert.Contains("EUR", helper.Currencies);

        Assert.False(helper.IsLocked);
        // One row in gnclock is enough for the book to count as locked.
        TestSupport.Execute(book, "INSERT INTO gnclock (hostname, pid) VALUES ('host', 42)");
        Assert.True(helper.IsLocked);
    }
}

/// <summary>
/// Serial runs keep the TZ change from reaching tests running at the same time.
/// </summary>
[CollectionDefinition(nameof(LibraryTests), DisableParallelization = true)]
public class LibraryTestsCollection { }
