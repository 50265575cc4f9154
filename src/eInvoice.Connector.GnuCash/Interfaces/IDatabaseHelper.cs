/*
 * Provider-neutral contract the readers rely on: open and close a connection, report its details,
 * and create commands and parameters without knowing the database type.
 */
using System;
using System.Data.Common;

namespace eInvoice.Connector.GnuCash.Interfaces
{
    public interface IDatabaseHelper : IDisposable
    {
        string ConnectionInformation { get; }
        string Title { get; }
        string DatabaseOrFileName { get; }
        DbConnection Connection { get; }
        bool IsOpen { get; }
        bool OpenConnection(out Exception exception);
        void CloseConnection();

        // Factory methods for provider-specific objects to remove provider type checks
        DbCommand CreateCommand(string sql);
        void AddWithValue(DbCommand cmd, string parameterName, object value);
    }
}
