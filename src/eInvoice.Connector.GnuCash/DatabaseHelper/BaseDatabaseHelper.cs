using System;
using System.Linq;
using System.Data.Common;
using eInvoice.Connector.GnuCash.Interfaces;

namespace eInvoice.Connector.GnuCash.DatabaseHelper;

/// <summary>
/// Derived classes must set DBConnection in their OpenConnection override. The base class only
/// reports an existing connection.
/// </summary>
public abstract class BaseDatabaseHelper : IDisposable, IDatabaseHelper
{
	#region Properties

	/// <summary>
	/// Gets the title of this Database.
	/// </summary>
	public virtual string Title => this.ConnectString;

	/// <summary>
	/// Gets the connection
	/// </summary>
	public DbConnection Connection => this.DBConnection;

	#endregion Properties

	private bool _disposed = false;
	protected DbConnection DBConnection = null!;
	protected string ConnectString;
	/// <summary>
	/// This only checks that a connection object is assigned. It says nothing about the
	/// connection's actual state.
	/// </summary>
	public bool IsOpen { get { return DBConnection != null; } }
	public string DatabaseOrFileName { get; protected set; } = string.Empty;
	public string ConnectionInformation { get; protected set; } = string.Empty;

	public BaseDatabaseHelper(string fileNameOrConnectString)
	{
		ConnectString = fileNameOrConnectString;
	}

	/// <summary>
	/// Open connection
	/// </summary>
	/// <param name="exception">If the return value is false, this can be filled with an exception.</param>
	/// <returns>false if unsuccessful, true for an open connection.</returns>
	public virtual bool OpenConnection(out Exception? exception)
	{
		exception = null;
		// An existing connection is reused and never reopened. When none exists, the base returns
		// false, so it never connects by itself.
		if (DBConnection != null)
			return true; // bereits geöffnet

		// Konkrete Implementierung in der abgeleiteten Klasse ist erforderlich.
		return false;
	}

	/// <summary>
	/// Close connection
	/// </summary>
	public virtual void CloseConnection()
	{
		// Disposing and then clearing the field makes IsOpen false and lets a later OpenConnection
		// build a fresh connection. Repeated calls do nothing further.
		this.DBConnection?.Dispose();
		this.DBConnection = null!;
	}

	/// <summary>
	/// Dispose, like closing database.
	/// </summary>
	public virtual void Dispose()
	{
		// The flag ensures repeated Dispose calls close the connection only once.
		if (!_disposed)
		{
			_disposed = true;
			this.CloseConnection();
		}
		System.GC.SuppressFinalize(this);
	}

	#region Helpers to create own commands

	public abstract DbCommand CreateCommand(string sql);

	public abstract void AddWithValue(DbCommand cmd, string parameterName, object value);

	/// <summary>
	/// Entfernt alle Key=Value Paare mit dem angegebenen Key (case-insensitive).
	/// Beispiel: RemoveKeyFromConnectionString(connStr, "password") entfernt alle password-Einträge.
	/// </summary>
	/// <param name="connectionString">Die originale Connection-String</param>
	/// <param name="key">Der zu entfernende Key ohne '=', z.B. "password" oder "Username"</param>
	/// <returns>Connection-String ohne den Key</returns>
	protected static string RemoveKeyFromConnectionString(string connectionString, string key)
	{
		if (string.IsNullOrEmpty(connectionString))
			return connectionString;

		// The key is compared after trimming each segment, and empty segments are dropped. Example
		// with key "password": "Host=h;Password=p;;User=u" becomes "Host=h;User=u".
		var parts = connectionString
			.Split(';')
			.Where(p => !p.Trim().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
			.Where(p => !string.IsNullOrWhiteSpace(p));

		return string.Join(";", parts);
	}
	#endregion Helpers to create own commands
}
