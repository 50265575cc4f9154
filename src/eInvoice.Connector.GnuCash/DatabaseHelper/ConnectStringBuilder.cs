/*
 * Turns a database type and loose connection fields into a provider connection string, and reports
 * failure through a false return and the out exception instead of throwing. SQLite gets a
 * hand-built string. MySQL and PostgreSQL fill an empty host, port, user or password with
 * defaults, require a database name and a numeric port, and then let the provider's own builder
 * format the result.
 */
using System;
using MySqlConnector;
using Npgsql;

namespace eInvoice.Connector.GnuCash.DatabaseHelper;

public static class ConnectStringBuilder
{
	public static bool CreateGnuCashConnectString(DatabaseTypes dbType, out Exception? ex, out string? connectString, string? sqliteFileName, string? host, string? port, string? userId, string? password, string? dbName)
	{
		ex = null;
		connectString = null;
		try
		{
			switch (dbType)
			{
				// Unknown falls through to SQLite, so an unset type still needs a file name.
				case DatabaseTypes.Unknown:
				case DatabaseTypes.SQLite:
					if (string.IsNullOrEmpty(sqliteFileName))
					{
						ex = new ArgumentException("SQLite file name cannot be null or empty.");
						return false;
					}
					connectString = $"Data Source={sqliteFileName};FailIfMissing=True";
					break;
				case DatabaseTypes.MySQL:
					if (string.IsNullOrEmpty(host))
						host = "localhost";

					if (string.IsNullOrEmpty(port))
						port = "3306";

					if (string.IsNullOrEmpty(userId))
						userId = "root";

					if (string.IsNullOrEmpty(password))
						password = "root";

					if (string.IsNullOrEmpty(dbName))
					{
						ex = new ArgumentException("MySQL needs a database name");
						return false;
					}

					// Parsing into uint matches the builder's Port type, so input like "abc" or
					// "-1" is rejected here.
					if (!uint.TryParse(port, out uint nPort))
					{
						ex = new ArgumentException("MySQL: cannot parse port:" + port);
						return false;
					}

					// Verwende MySqlConnectionStringBuilder für robustes Escaping
					MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder
					{
						Server = host,
						Port = nPort,
						UserID = userId,
						Password = password,
						Database = dbName
					};
					connectString = csb.ToString();
					break;
				case DatabaseTypes.PostgreSQL:
					if (string.IsNullOrEmpty(host))
						host = "localhost";

					if (string.IsNullOrEmpty(port))
						port = "5432";

					if (string.IsNullOrEmpty(userId))
						userId = "root";

					if (string.IsNullOrEmpty(password))
						password = "root";

					if (string.IsNullOrEmpty(dbName))
					{
						ex = new ArgumentException("PostgreSQL needs a database name");
						return false;
					}
					// The port is parsed into int, the type of the Npgsql Port property, so any
					// range check beyond that is left to the builder.
					if (!int.TryParse(port, out int pPort))
					{
						ex = new ArgumentException("PostgreSQL: cannot parse port:" + port);
						return false;
					}

					// Use Npgsql connection string builder and set properties directly
					NpgsqlConnectionStringBuilder npcs = new NpgsqlConnectionStringBuilder();
					npcs.Host = host;
					npcs.Port = pPort;
					npcs.Username = userId;
					npcs.Password = password;
					npcs.Database = dbName;
					connectString = npcs.ToString();
					break;
				default:
					ex = new ArgumentException("Unsupported database type.");
					return false;
			}
		}
		catch (Exception exception)
		{
			// Exceptions thrown by either builder end up in ex, so callers only need to check the
			// returned bool.
			ex = exception;
			return false;
		}
		return true;
	}
}
