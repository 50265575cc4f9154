/*
 * Builds the application's shared startup state: the alias table, the loaded configuration, a
 * logger named after the entry assembly, and the resolved default database configuration.
 * Everything happens in the constructor, in order, and any failure throws, so a constructed
 * instance always has a non-null configuration and database configuration.
 */
using eInvoice.Connector.GnuCash.Utilities;
using eInvoice.Core;
using eInvoice.Core.Common;
using log4net;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System;

namespace eInvoiceShuttle.Core
{
	public class Startup
	{
		private IConfiguration _config;
		private DatabaseConfiguration _dbConfig;
		private ILog _logger;

		private Dictionary<string, string> aliasTable;

		public IConfiguration Configuration => _config;
		public ILog Logger => _logger;
		public DatabaseConfiguration DatabaseConfiguration => _dbConfig;
		public Dictionary<string, string> AliasTable => aliasTable;

		public Startup(string[] args, string lastConnection = null)
		{
			// Load configuration files. If the configuration cannot be loaded, throw to signal failure
			var appName = Assembly.GetEntryAssembly()?.GetName().Name ?? "eInvoiceShuttle";

			// The alias table is read from config/AliasTable.txt under the application base
			// directory, with ':' as separator, before the configuration exists.
			aliasTable = StaticHelpers.ReadKeyValueFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "AliasTable.txt"), ':');

			string filePath;
			// filePath is filled even when loading fails, so the exception message can name the
			// file that was tried.
			_config = CoreCommon.GetConfiguration(args, out filePath) ?? throw new Exception(string.Format("Cannot load configuration file from '{0}'", filePath));

			_logger = LogManager.GetLogger(appName);
			_logger.Info("Start Application with parameters: " + Environment.CommandLine);
			_logger.Debug("Configuration file used: " + filePath);

			Exception exception;
			if (!CoreCommon.SetGlobalLoggerStatus(out exception))
			{
				throw exception ?? new Exception("Failed to configure logging");
			}

			// The override is written before the configuration is passed on below, so later reads
			// of ConnectionKey see the last connection used instead of the file's value.
			if (!string.IsNullOrEmpty(lastConnection))
			{
				_config["ConnectionKey"] = lastConnection;
			}

			eInvoice.Core.eInvoice.SetConfiguration(_logger, _config, aliasTable);

			// Resolve database configuration and validate. If unavailable, throw to indicate Startup failure
			DatabaseConfiguration dbConfigTmp;
			if (!CoreCommon.TryGetDatabaseConfiguration(_config, _logger, out dbConfigTmp, out exception))
			{
				if (exception != null) throw exception;
				throw new Exception("Could not use default database connection");
			}
			// The lookup can report success yet return no configuration, so this is checked on its
			// own.
			if (dbConfigTmp == null)
				throw new Exception("No default database connection configured. Check setting in configuration file: " + filePath);
			_dbConfig = dbConfigTmp;
		}
	}
}
