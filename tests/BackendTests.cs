/*
 * Runs the same checks against one book served by MariaDB (type MySQL) and by PostgreSQL, with
 * each theory running once per server type. Settings builds the connection arguments that the
 * repository, the command-line program and the GnuCash helper all take. The repository test
 * compares server reads with the SQLite test book, the program test goes through key creation and
 * bad connections, and the library test writes a transaction and reads it back. All runs share one
 * server database, so the writing test works with relative balances and a unique description.
 */
using eInvoice.Connector.GnuCash;
using eInvoice.Connector.GnuCash.DatabaseHelper;
using eInvoiceShuttle.Core;
using Xunit;
using static eInvoiceShuttle.Tests.TestSupport;

namespace eInvoiceShuttle.Tests;

/// <summary>
/// The same book on MariaDB and PostgreSQL (loaded from tests/data/gnucash-*.sql.gz by .ci/run into the database
/// "gnucash" of the user gnucash/gnucash on this machine).
/// </summary>
public class BackendTests
{
    public const string Host = "127.0.0.1";

    /// <summary>
    /// Builds command-line style connection arguments for a server book. FileName is passed empty
    /// so that no book file is named next to the server settings; password and database can be
    /// overridden to provoke connection failures.
    /// </summary>
    private static string[] Settings(string type, string password = "gnucash", string database = "gnucash") => new[] {
        Connection + "DatabaseType=" + type, Connection + "Host=" + Host, Connection + "User=gnucash",
        Connection + "Password=" + password, Connection + "DatabaseName=" + database, Connection + "FileName=" };

    [Theory]
    [InlineData("MySQL")]
    [InlineData("PostgreSQL")]
    public void Invoices_ReadAsFromTheSQLiteBook(string type)
    {
        // The server repository and the SQLite repository are both open at once, so the two reads
        // of the same ids can be compared directly.
        using var server = OpenRepository(Settings(type));
        using var sqlite = OpenRepository();
        var ids = new[] { "000001", "000002", "000003", "000004" };
        // Joins every compared field of each invoice into one line per invoice. A single string
        // equality then covers all fields, and a failure shows the whole differing line.
        string Totals(InvoiceRepository repository) => string.Join("\n", repository.GetInvoices(ids).Select(i =>
            $"{i.InvoiceId} {i.Valid} {i.InvoiceType} {i.Buyer.Company.Name} {i.InvoiceDate} {i.DueDate} {i.DeliveryDate} {i.NetAmountSum} {i.TaxSum} {i.GrossAmountSum} {i.Payed} " +
            $"{i.AmountToPay} {i.PurchaseOrder} {i.Buyer.BuyerReference} {string.Join(",", i.TaxCodes.Select(t => t.TaxCategory))} {i.Items.Sum(e => e.NetAmount)}"));
        Assert.Equal(Totals(sqlite), Totals(server));

        // The customer-name wildcard must select the same three invoices on the server as the
        // SQLite filter test does.
        server.ApplyFilter(FilterType.CustomerName, "Beispiel*");
        Assert.Equal("000001 000003 000004", string.Join(" ", server.InvoiceOverviews.Select(i => i.InvoiceId).Order()));
    }

    [Theory]
    [InlineData("MySQL")]
    [InlineData("PostgreSQL")]
    public void Program_RunsFromKeyAndReportsBadConnections(string type)
    {
        var dir = NewDir();
        // The CreateKey run only prints the key. Its JSON-like line looks like "EncryptedKey":
        // "value", and splitting it on quotes gives empty, EncryptedKey, colon and value, so index
        // 3 is the key.
        var (exitCode, output) = RunCli(dir, Settings(type).Append(Connection + "CreateKey=1").ToArray());
        Assert.True(exitCode == 0, output);
        var key = output.Split('\n').Single(l => l.StartsWith("\"EncryptedKey\": \"")).Split('"')[3];

        (exitCode, output) = RunCli(dir, Connection + "EncryptedKey=" + key, "--eInvoiceShuttle.Core:Filter:InvoiceId=000001", "--eInvoiceShuttle.Cli:CreateXRechnung=true");
        Assert.True(exitCode == 0, output);
        // The second run is given only the key, so its XML total can only match the SQLite book's
        // gross sum of 1070.95 if the key carried the whole server connection.
        Assert.Contains("<ram:GrandTotalAmount>1070.95</ram:GrandTotalAmount>", File.ReadAllText(Path.Combine(dir, "out", "000001.xml")));

        (exitCode, output) = RunCli(dir, Settings(type, password: "wrong"));
        Assert.Equal(1, exitCode);
        Assert.Contains("Fatal error during application startup", output);
        // Each server words its authentication failure differently, so the expected text depends
        // on the type.
        Assert.Contains(type == "MySQL" ? "Access denied for user 'gnucash'" : "password authentication failed for user \"gnucash\"", output);

        (exitCode, output) = RunCli(dir, Settings(type, database: "nobook"));
        Assert.Equal(1, exitCode);
        Assert.Contains(type == "MySQL" ? "to database 'nobook'" : "database \"nobook\" does not exist", output);
    }

    [Theory]
    [InlineData("MySQL")]
    [InlineData("PostgreSQL")]
    public void LibraryCalls_AddAndReadTransactions(string type)
    {
        var startup = new Startup(Settings(type));
        var config = startup.DatabaseConfiguration;
        var helper = new GnuCashHelper(startup.Configuration, startup.AliasTable);
        // The connect string is built from the configuration parsed by Startup, so the helper uses
        // the same settings as the program.
        Assert.True(ConnectStringBuilder.CreateGnuCashConnectString(config.DatabaseType, out _, out var connectString, null, config.Host, null, config.User, config.Password, config.DatabaseName));
        Assert.True(helper.Initialize(config.DatabaseType, connectString!, out var ex), ex?.Message);

        // A fresh Guid in the description lets the later lookup find exactly this run's split,
        // even though earlier runs left their transactions in the shared database.
        var description = "Einlage " + Guid.NewGuid().ToString("N");
        var before = helper.NodeBalance("Bank", "2027", "2027", out var error);
        // The two amounts of +12.34 and -12.34 balance to zero across Bank and the income account.
        Assert.True(helper.AddTransaction(new DateTime(2027, 3, 1, 9, 30, 0), description, "Bank", 12.34m, "Erlöse", -12.34m, out error), error);
        // The balance is compared with the value read before the write, because the absolute
        // balance grows with every run.
        Assert.Equal(before + 12.34m, helper.NodeBalance("Bank", "2027", "2027", out error));
        var split = Assert.Single(helper.GetTransactions("Erlöse", "202703", "202703", out error)!, s => s.TransactionRef.Description == description);
        Assert.Equal((-12.34m, new DateTime(2027, 3, 1, 9, 30, 0)), (split.Value, split.TransactionRef.Date));
        // After the helper has written and read, the book must not be left marked as locked.
        Assert.False(helper.IsLocked);
    }
}
