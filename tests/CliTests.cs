/*
 * Starts the command-line program through RunCli, with a fresh working folder per test, and checks
 * its exit code, printed output and written files. Exit code zero marks success and one marks a
 * startup failure whose message is printed. The key test feeds the printed key back into a second
 * run, and the address test reads the CSV back in the encoding it was written with.
 */
using System.Text;
using Xunit;
using static eInvoiceShuttle.Tests.TestSupport;

namespace eInvoiceShuttle.Tests;

/// <summary>The program from its own start: help, connection, key, address dump.</summary>
public class CliTests
{
    [Fact]
    public void Help_PrintsUsageAndExitsZero()
    {
        var (exitCode, output) = RunCli(NewDir(), "--help");
        Assert.Equal(0, exitCode);
        Assert.Contains("Usage: eInvoiceShuttle.Cli", output);
        Assert.Contains("eInvoiceShuttle.Core:Connection", output);
    }

    [Fact]
    public void MissingBookOrBadConnection_ExitsOneWithMessage()
    {
        var dir = NewDir();
        var (exitCode, output) = RunCli(dir, Connection + "FileName=" + Path.Combine(dir, "missing.gnucash"));
        Assert.Equal(1, exitCode);
        Assert.Contains("unable to open database file", output);
        // Opening a missing SQLite book must fail without leaving an empty book file behind.
        Assert.False(File.Exists(Path.Combine(dir, "missing.gnucash")));

        (exitCode, output) = RunCli(dir, Connection + "DatabaseType=Oracle");
        Assert.Equal(1, exitCode);
        Assert.Contains("Unknown DatabaseType 'Oracle'", output);

        (exitCode, output) = RunCli(dir, Connection + "EncryptedKey=bm90IGEga2V5IGF0IGFsbA==");
        Assert.Equal(1, exitCode);
        Assert.Contains("The encrypted connection key is invalid", output);
    }

    [Fact]
    public void NoFilter_SelectsNothing()
    {
        var (exitCode, output) = RunCli(NewDir(), Connection + "FileName=" + Book);
        // Running without any filter is no error: it exits zero and reports that no invoices were
        // found.
        Assert.Equal(0, exitCode);
        Assert.Contains("No invoices found", output);
    }

    [Fact]
    public void CreateKey_PrintsKeyThatOpensTheSameBook()
    {
        var dir = NewDir();
        var (exitCode, output) = RunCli(dir, Connection + "FileName=" + Book, Connection + "CreateKey=1");
        Assert.Equal(0, exitCode);
        var line = output.Split('\n').Single(l => l.StartsWith("\"EncryptedKey\": \""));
        var key = line.Split('"')[3];
        // The decoded key bytes must not show the book's file name in plain text.
        Assert.DoesNotContain("book.gnucash", Encoding.UTF8.GetString(Convert.FromBase64String(key)));

        var csv = Path.Combine(dir, "a.csv");
        (exitCode, output) = RunCli(dir, Connection + "FileName=", Connection + "EncryptedKey=" + key,
            "--eInvoiceShuttle.Core:Addresses:Dump=true", "--eInvoiceShuttle.Core:Addresses:OutputFile=" + csv);
        Assert.Equal(0, exitCode);
        Assert.Contains("\"Exemple SARL\"", File.ReadAllText(csv));

        // the key is the user's: another user's settings folder holds another secret
        (exitCode, output) = RunCliAs(NewDir(), dir, Connection + "FileName=", Connection + "EncryptedKey=" + key);
        Assert.Equal(1, exitCode);
        Assert.Contains("The encrypted connection key is invalid", output);
    }

    [Fact]
    public void AddressDump_WritesCustomersAsCsvInTheGivenEncoding()
    {
        var dir = NewDir();
        var csv = Path.Combine(dir, "out", "addresses.csv");
        var (exitCode, _) = RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Addresses:Dump=true",
            "--eInvoiceShuttle.Core:Addresses:OutputFile=" + csv, "--eInvoiceShuttle.Core:Addresses:Delimiter=|",
            "--eInvoiceShuttle.Core:Addresses:Encoding=iso-8859-1");
        Assert.Equal(0, exitCode);
        // The file is read back as Latin-1 to match the iso-8859-1 setting. Four elements means
        // the header plus three customer rows and nothing after the last row.
        var lines = File.ReadAllText(csv, Encoding.Latin1).Split(Environment.NewLine);
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("Id|NAME|", lines[0]);
        // Every field is quoted and separated by the configured pipe, including empty ones.
        Assert.Contains("\"C001\"|\"Beispiel AG\"|\"\"|\"DE987654321\"", lines[1]);
        Assert.Contains("\"Hauptstraße 5\"|\"80331\"|\"München\"|\"Germany\"|\"\"|\"DE\"|\"de-DE\"", lines[1]);
        Assert.Contains("\"12 Rue de la Paix\"|\"75002\"|\"Paris\"|\"France\"|\"\"|\"FR\"|\"fr-FR\"", lines[2]);
        Assert.Contains("\"Am Weg 1\"|\"12345\"|\"Kleinstadt\"|\"Germany\"|\"\"|\"DE\"", lines[3]);
        Assert.Contains((byte)0xDF, File.ReadAllBytes(csv)); // ß in ISO-8859-1

        // a plain file name lands in the working folder; a quote inside a field is doubled
        var book = CopyBook();
        Execute(book, "UPDATE customers SET name = 'Beispiel \"Nord\" AG' WHERE id = 'C001'");
        (exitCode, _) = RunCli(dir, Connection + "FileName=" + book, "--eInvoiceShuttle.Core:Addresses:Dump=true", "--eInvoiceShuttle.Core:Addresses:OutputFile=plain.csv");
        Assert.Equal(0, exitCode);
        // Without a Delimiter setting the fields are separated by semicolons, and the embedded
        // quotes around Nord appear doubled inside the quoted name.
        Assert.Contains("\"C001\";\"Beispiel \"\"Nord\"\" AG\";", File.ReadAllText(Path.Combine(dir, "plain.csv")));
    }
}
