/*
 * Connects to PostgreSQL through Npgsql and supplies Npgsql-specific commands and parameters for
 * the shared helper interface.
 */
using System;
using System.Data.Common;
using eInvoice.Connector.GnuCash.Interfaces;
using Npgsql;

namespace eInvoice.Connector.GnuCash.DatabaseHelper
{
    public class PostgreSQLDatabaseHelper : BaseDatabaseHelper
    {
        public PostgreSQLDatabaseHelper(string connectString) : base(connectString)
        {
        }

        /// <summary>
        /// Returns at once when the base call reports success; otherwise it opens a new connection,
        /// and any failure is reported through ex and ConnectionInformation rather than thrown.
        /// </summary>
        public override bool OpenConnection(out Exception ex)
        {
            if (base.OpenConnection(out ex)) return true;
            try
            {
                var builder = new NpgsqlConnectionStringBuilder(ConnectString);
                // The builder's Database can be null, so an empty name is stored instead.
                DatabaseOrFileName = builder.Database ?? string.Empty;
                DBConnection = new NpgsqlConnection(ConnectString);
                DBConnection.Open();
                ConnectionInformation = "Connect to PostgreSQL: " + RemoveKeyFromConnectionString(ConnectString, "password");
                return true;
            }
            catch (Exception e)
            {
                ConnectionInformation = "Failed to connect to PostgreSQL database. Error: " + e.Message;
                ex = e;
                return false;
            }
        }

        public override DbCommand CreateCommand(string sql)
        {
            return new NpgsqlCommand(sql, DBConnection as NpgsqlConnection);
        }

        public override void AddWithValue(DbCommand cmd, string parameterName, object value)
        {
            // Only NpgsqlCommand is accepted, since parameters are added through its typed
            // collection; a null value is stored as DBNull.Value.
            if (cmd is not NpgsqlCommand sqlCmd) throw new Exception("Expecting postgresql command in AddWithValue");
            var parameter = sqlCmd.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
            if (value is string) parameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown; // let the server read text as the column's type (e.g. timestamp)
        }
    }
}
