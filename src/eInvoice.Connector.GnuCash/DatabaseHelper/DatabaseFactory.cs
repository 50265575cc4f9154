/*
 * Picks the concrete helper class for a database type and passes the string through unchanged.
 * Unlike ConnectStringBuilder, this does not map Unknown to SQLite; Unknown throws
 * NotImplementedException.
 */
using System;
using eInvoice.Connector.GnuCash.Interfaces;

namespace eInvoice.Connector.GnuCash.DatabaseHelper;

public static class DatabaseFactory
{
	public static IDatabaseHelper CreateHelper(DatabaseTypes dbType, string fileNameOrConnectString)
	{
		switch (dbType)
		{
			case DatabaseTypes.SQLite:
				return new SQLiteDatabaseHelper(fileNameOrConnectString);
			case DatabaseTypes.MySQL:
				return new MySqlDatabaseHelper(fileNameOrConnectString);
			case DatabaseTypes.PostgreSQL:
				return new PostgreSQLDatabaseHelper(fileNameOrConnectString);
			default:
				throw new NotImplementedException($"Database type {dbType} not implemented");
		}
	}
}
