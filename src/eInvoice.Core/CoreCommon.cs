/*
 * Startup helpers for the command-line program: they print usage, load appsettings.json with
 * command-line overrides, configure log4net and build the database connection settings. Files are
 * looked up from the program's base directory, not the working directory. The logging and
 * connection methods do not throw. They report failure through a bool result and an out exception,
 * so the caller decides how to exit.
 */
using System;
using System.IO;
using System.Reflection;
using eInvoice.Connector.GnuCash.DatabaseHelper;
using eInvoice.Core.Common;
using log4net;
using log4net.Config;
using Microsoft.Extensions.Configuration;

namespace eInvoice.Core
{
    public static class CoreCommon
    {
        public const string ConnectionSection = "eInvoiceShuttle.Core:Connection";
        public const string AppSettingsFile = "appsettings.json";
        public const string LogConfigFile = "log4net.config";

        public static void DisplayCommandLineHelp()
        {
            // In this interpolated verbatim string each {{{{ prints as {{, so the help shows the
            // Liquid path syntax {{ InvoiceId }} that the path patterns use.
            Console.WriteLine(
$@"eInvoiceShuttle.Cli - invoices from a GnuCash book as document, PDF, XRechnung and ZUGFeRD

Usage: eInvoiceShuttle.Cli --Section:Key=value [--Section:Key=value ...]
       eInvoiceShuttle.Cli -h | --help | -?

Settings are read from {AppSettingsFile} beside the program; each --Section:Key=value overrides one.

Connection ({ConnectionSection}):
  :EncryptedKey=<key>          encrypted connection settings (see :CreateKey)
  :DatabaseType=SQLite|MySQL|PostgreSQL
  :FileName=<book.gnucash>     SQLite book
  :Host, :Port, :User, :Password, :DatabaseName   MariaDB/MySQL and PostgreSQL
  :CreateKey=1                 print the EncryptedKey of the current connection

Filters (eInvoiceShuttle.Core:Filter); exact, with * and ? wildcards, or r:<regex>; none selects nothing:
  :InvoiceId=<id>  :Customer=<name>  :Date=<yyyyMMdd>

Output (eInvoiceShuttle.Cli):
  :CreateExpandedTemplate, :CreatePDF, :CreateXRechnung, :CreateZUGfERD, :CreateValidationReport = true|false
  :InvoiceOutputFile, :XRechnungOutputFile, :ValidationOutputPath   path patterns, e.g. out/{{{{ InvoiceId }}}}
  :MaxDegreeOfParallelism=<n>

Addresses ({AddressesConfig.AddressesSection}):
  :Dump=true  :OutputFile=<file.csv>  :Delimiter=;  :Encoding=utf-8

Example:
  eInvoiceShuttle.Cli --{ConnectionSection}:FileName=book.gnucash --eInvoiceShuttle.Core:Filter:InvoiceId=000001 --eInvoiceShuttle.Cli:CreatePDF=true

Exit code: 0 on success, 1 when anything failed.");
        }

        /// <summary>
        /// Reads appsettings.json beside the program, then the command line
        /// </summary>
        public static IConfiguration? GetConfiguration(string[] args, out string filePath)
        {
            filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppSettingsFile);
            // A missing settings file gives null rather than an empty configuration, and the
            // command-line arguments are then not read at all. filePath still tells the caller
            // which file was looked for.
            if (!File.Exists(filePath)) return null;
            // The command line is added after the JSON file, so a --Section:Key=value argument
            // overrides the same key from the file.
            return new ConfigurationBuilder()
                .AddJsonFile(filePath, optional: false, reloadOnChange: false)
                .AddCommandLine(args)
                .Build();
        }

        /// <summary>
        /// Configures log4net from config/log4net.config
        /// </summary>
        public static bool SetGlobalLoggerStatus(out Exception? ex)
        {
            ex = null;
            try
            {
                var file = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", LogConfigFile));
                if (!file.Exists)
                {
                    ex = new FileNotFoundException($"Logging configuration '{file.FullName}' not found", file.FullName);
                    return false;
                }
                // Configures the logger repository of the entry assembly, or of the executing
                // assembly when there is no entry assembly.
                XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()), file);
                return true;
            }
            catch (Exception e)
            {
                ex = e;
                return false;
            }
        }

        /// <summary>
        /// The connection: a top-level ConnectionKey, else the EncryptedKey or the plain keys of the Connection section.
        /// dbConfig is null when nothing is configured.
        /// </summary>
        public static bool TryGetDatabaseConfiguration(IConfiguration config, ILog log, out DatabaseConfiguration? dbConfig, out Exception? ex)
        {
            dbConfig = null;
            ex = null;
            try
            {
                var section = config.GetSection(ConnectionSection);
                // A top-level ConnectionKey takes precedence over the section's EncryptedKey. When
                // either one is set, the plain keys of the section are ignored. A key that cannot
                // be decrypted reaches the catch below as InvalidDataException.
                var key = config["ConnectionKey"];
                if (string.IsNullOrWhiteSpace(key)) key = section["EncryptedKey"];
                if (!string.IsNullOrWhiteSpace(key))
                {
                    dbConfig = DatabaseConfiguration.Deserialize(key);
                    return true;
                }

                var type = section["DatabaseType"];
                // With neither DatabaseType nor FileName set, nothing is configured. The method
                // still returns true but leaves dbConfig null, so callers must check dbConfig as
                // well as the result.
                if (string.IsNullOrWhiteSpace(type) && string.IsNullOrWhiteSpace(section["FileName"]))
                {
                    log.Warn($"No database connection configured in section '{ConnectionSection}'");
                    return true;
                }

                // A missing DatabaseType defaults to SQLite, which covers the case where only
                // FileName is given. Parsing ignores case, and the Unknown member is rejected
                // explicitly.
                var databaseType = DatabaseTypes.SQLite;
                if (!string.IsNullOrWhiteSpace(type) && (!Enum.TryParse(type, true, out databaseType) || databaseType == DatabaseTypes.Unknown))
                {
                    ex = new ArgumentException($"Unknown DatabaseType '{type}' in section '{ConnectionSection}'. Use SQLite, MySQL or PostgreSQL.");
                    return false;
                }

                // A Port that is not an integer, such as "abc" or an empty value, becomes null
                // instead of an error.
                var port = section["Port"];
                dbConfig = new DatabaseConfiguration
                {
                    DatabaseType = databaseType,
                    FileName = section["FileName"],
                    Host = section["Host"],
                    Port = int.TryParse(port, out var p) ? p : null,
                    User = section["User"],
                    Password = section["Password"],
                    DatabaseName = section["DatabaseName"],
                };
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a bad encrypted key, comes back through ex, and dbConfig
                // stays null in that case.
                ex = e;
                return false;
            }
        }
    }
}
