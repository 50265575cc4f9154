using System.Diagnostics;
using eInvoiceShuttle.Core;

namespace eInvoiceShuttle.Tests;

/// <summary>
/// Starts the program as a process, or joins its parts as Program does, on the test book.
/// </summary>
public static class TestSupport
{
    public static string BinDir => AppContext.BaseDirectory;
    public static string Book => Path.Combine(BinDir, "data", "book.gnucash");
    /// <summary>
    /// Command-line prefix for connection settings; the caller appends "Key=value".
    /// </summary>
    public const string Connection = "--eInvoiceShuttle.Core:Connection:";

    public static string NewDir()
    {
        // A new folder per call keeps runs from seeing each other's output; it is never deleted.
        var dir = Path.Combine(Path.GetTempPath(), "eis-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs eInvoiceShuttle.Cli in workDir; returns exit code and all output.</summary>
    public static (int ExitCode, string Output) RunCli(string workDir, params string[] args) => RunCliAs(null, workDir, args);

    /// <summary>As <see cref="RunCli"/>, for a user whose settings folder (XDG_CONFIG_HOME) is configHome, when given.</summary>
    public static (int ExitCode, string Output) RunCliAs(string? configHome, string workDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        // When not given, the child inherits the caller's XDG_CONFIG_HOME.
        if (configHome != null) psi.Environment["XDG_CONFIG_HOME"] = configHome;
        // ArgumentList passes each argument as is, so paths with spaces need no quoting.
        psi.ArgumentList.Add(Path.Combine(BinDir, "eInvoiceShuttle.Cli.dll"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        // Standard error is read asynchronously so neither pipe can fill and block the child.
        // Output is standard output followed by standard error.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout + stderr.Result);
    }

    /// <summary>A copy of the test book in a new folder, to change or write to.</summary>
    public static string CopyBook()
    {
        var book = Path.Combine(NewDir(), "book.gnucash");
        File.Copy(Book, book);
        return book;
    }

    /// <summary>Runs SQL on a SQLite book beside the program's own connection; returns the first value.</summary>
    public static string? Execute(string book, string sql)
    {
        // A separate connection, so the book must be a SQLite file.
        using var db = new System.Data.SQLite.SQLiteConnection("Data Source=" + book);
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // Null when the query yields no row.
        return cmd.ExecuteScalar()?.ToString();
    }

    /// <summary>Opens the book as Program does: Startup, InvoiceRepository, SetDatabaseConnection, Refresh.</summary>
    public static InvoiceRepository OpenRepository(params string[] args)
    {
        // Without arguments, the shared test book is opened.
        var startup = new Startup(args.Length > 0 ? args : new[] { Connection + "FileName=" + Book });
        var repository = new InvoiceRepository(startup.Configuration, startup.AliasTable);
        // Refresh runs only after the connection succeeded. Without an exception, a generic one is
        // thrown.
        if (!repository.SetDatabaseConnection(startup.DatabaseConfiguration, out var ex) || !repository.Refresh(out ex, true))
            throw ex ?? new Exception("cannot open book");
        return repository;
    }
}
