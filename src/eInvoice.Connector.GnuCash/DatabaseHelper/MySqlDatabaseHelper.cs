/*
 * Opens a MySQL connection from a ready-made connect string, and creates MySQL-specific commands
 * and parameters on the connection shared through the base class.
 */
using System;
using System.Data.Common;
using MySqlConnector;

namespace eInvoice.Connector.GnuCash.DatabaseHelper;

/// <summary>
/// This class is a helper for mysql/ mariadb access
/// </summary>
public class MySqlDatabaseHelper : BaseDatabaseHelper
{
	public MySqlDatabaseHelper(string connectString) : base(connectString) { }

	public override bool OpenConnection(out Exception? ex)
	{
		// The base returns true only when a connection already exists, so a repeated call reuses
		// it instead of opening again.
		if (base.OpenConnection(out ex))
			return true;

		try
		{
			// Parsing with the builder first records the database name and throws on a malformed
			// string before any connection is created.
			MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(ConnectString);
			this.DatabaseOrFileName = csb.Database;

			this.DBConnection = new MySqlConnection(this.ConnectString);
			this.DBConnection.Open();
			// The password key is removed so this description can be shown or logged.
			ConnectionInformation = "Connect to Mysql: " + RemoveKeyFromConnectionString(ConnectString, "password");
			return true;
		}
		catch (Exception exception)
		{
			ex = exception;
			ConnectionInformation = "Failed to connect to MySQL database. Error: " + exception.Message;
			return false;
		}
	}

	public override DbCommand CreateCommand(string sql)
	{
		return new MySqlCommand(sql, this.DBConnection as MySqlConnection);
	}

	public override void AddWithValue(DbCommand cmd, string parameterName, object? value)
	{
		if (cmd is not MySqlCommand mysqlCommand)
			throw new Exception("Expecting mysql command in AddWithValue");

		// Null becomes DBNull.Value because ADO.NET sends SQL NULL only for DBNull.
		mysqlCommand.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
	}
}
