using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Collections.Generic;
using eInvoice.Connector.GnuCash.Interfaces;
using System.IO;

namespace eInvoice.Connector.GnuCash.DatabaseHelper
{
    public class SQLiteDatabaseHelper : BaseDatabaseHelper
    {
        public SQLiteDatabaseHelper(string fileName) : base(fileName)
        {
        }

        public override string Title
        {
            get
            {
                // Only the file name of the connection string's Data Source is shown, so 'Data
                // Source=/books/a.gnucash' gives 'SQLite:a.gnucash'.
                string fileName = Path.GetFileName(new SQLiteConnectionStringBuilder(ConnectString).DataSource);
                return $"SQLite:{fileName}";
            }
        }

        public override bool OpenConnection(out Exception ex)
        {
            // A true base result returns before anything below runs, including the integrity
            // check.
            if (base.OpenConnection(out ex)) return true;
            try
            {
                // ConnectString may be a full ADO.NET connection string (e.g. "Data Source=/path/to.gnucash;Version=3;...")
                // Parse builder to obtain the actual DataSource file path
                var builder = new SQLiteConnectionStringBuilder(ConnectString);
                DatabaseOrFileName = builder.DataSource;
                DBConnection = new SQLiteConnection(ConnectString);
                DBConnection.Open();
                ConnectionInformation = "Connect to SQLite: '" + ConnectString + "'";

                // After open, run integrity check once per database file to detect corruption early
                if (!CheckedDatabases.Contains(DatabaseOrFileName))
                {
                    // On a failed check the connection is closed and ex carries the check's
                    // message; the file is not added to the set, so every later open checks it
                    // again until it passes.
                    if (!ValidateDatabase(out var integrityMessage))
                    {
                        // Errors while closing are swallowed so that the integrity failure is the
                        // error reported.
                        try { DBConnection.Close(); } catch { }
                        ex = new Exception($"SQLite integrity check failed with file: '{DatabaseOrFileName}': {integrityMessage}");
                        return false;
                    }
                    CheckedDatabases.Add(DatabaseOrFileName);
                }

                return true;
            }
            catch (Exception e)
            {
                ConnectionInformation = "Failed to connect to SQLite database. Error: " + e.Message;
                ex = e;
                return false;
            }
        }

        // Run SQLite integrity_check and return true if DB looks consistent.
        public bool ValidateDatabase(out string message)
        {
            message = null;
            try
            {
                if (DBConnection == null)
                {
                    message = "No DB connection";
                    return false;
                }

                using var cmd = new SQLiteCommand("PRAGMA integrity_check;", DBConnection as SQLiteConnection);
                object result = cmd.ExecuteScalar();
                // ExecuteScalar returns the first row only: 'ok' when the file is consistent,
                // otherwise the first problem found, which becomes the message.
                if (result is string s)
                {
                    if (string.Equals(s.Trim(), "ok", StringComparison.OrdinalIgnoreCase))
                        return true;
                    message = s;
                    return false;
                }
                else
                {
                    // A null or non-string result counts as failure.
                    message = result?.ToString() ?? "integrity_check returned no result";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a false result carrying their message, so callers get no
                // exception from this method.
                message = ex.Message;
                return false;
            }
        }

        // Track which DB files we've already validated to avoid repeated heavy checks
        private static readonly HashSet<string> CheckedDatabases = new(StringComparer.OrdinalIgnoreCase);

        public override DbCommand CreateCommand(string sql)
        {
            return new SQLiteCommand(sql, DBConnection as SQLiteConnection);
        }

        public override void AddWithValue(DbCommand cmd, string parameterName, object value)
        {
            // Only SQLiteCommand is accepted; a null value is stored as DBNull.Value.
            if (cmd is not SQLiteCommand sqlite) throw new Exception("Expecting sqlite command in AddWithValue");
            sqlite.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
        }
    }
}
