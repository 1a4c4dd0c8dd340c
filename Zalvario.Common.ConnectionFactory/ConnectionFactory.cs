/*
 * Builds SqlConnection objects from a connection string, first turning an ODBC DSN name in the
 * data source into the server it names via the local machine registry. Integrated-security strings
 * just get the resolved server. Others log in through one lazily created, shared GPConnection,
 * falling back to the resolved server if that login throws or reports failure.
 */
using System;
using System.Data.SqlClient;
using Microsoft.Dexterity;
using Microsoft.Win32;

namespace Zalvario.Common
{
	public static class ConnectionFactory
	{
		/// <summary>
		/// Shared across calls; created on the first non-integrated request and reused afterwards.
		/// </summary>
		private static GPConnection _gpConnObj;

		private static void Initialize()
		{
			int num = GPConnection.Startup();
			_gpConnObj = new GPConnection();
			_gpConnObj.Init("Zalvario", "<GP_CONNECTION_KEY>");
			_gpConnObj.LoginCompatibilityMode = false;
		}

		public static SqlConnection GetConnection(string connectionString)
		{
			SqlConnection sqlConnection = new SqlConnection();
			SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
			// Windows authentication skips the GP login; only the data source is swapped for the
			// DSN's server.
			if (sqlConnectionStringBuilder.IntegratedSecurity)
			{
				sqlConnectionStringBuilder.DataSource = ConvertDsnToServerName(sqlConnectionStringBuilder.DataSource, out _);
				sqlConnection.ConnectionString = sqlConnectionStringBuilder.ToString();
				return sqlConnection;
			}
			string dataSource = ConvertDsnToServerName(sqlConnectionStringBuilder.DataSource, out _);
			try
			{
				if (_gpConnObj == null)
				{
					Initialize();
				}
				sqlConnection.ConnectionString = connectionString;
				_gpConnObj.LoginCompatibilityMode = true;
				// Connect receives the data source as written in the original string, not the
				// DSN-resolved name held in dataSource.
				_gpConnObj.Connect(sqlConnection, sqlConnectionStringBuilder.DataSource, sqlConnectionStringBuilder.UserID, sqlConnectionStringBuilder.Password);
				// The low bit of ReturnCode means success; e.g. 3 passes, while 2 throws and lands
				// in the catch below.
				if ((_gpConnObj.ReturnCode & 1) != 1)
				{
					throw new Exception("Connection to Dynamics GP failed");
				}
				sqlConnection.Close();
				return sqlConnection;
			}
			catch (Exception)
			{
				// Any failure here, including the exception above, yields a plain connection to
				// the resolved server with the original credentials.
				sqlConnectionStringBuilder.DataSource = dataSource;
				sqlConnection.ConnectionString = sqlConnectionStringBuilder.ToString();
				return sqlConnection;
			}
		}

		internal static string ConvertDsnToServerName(string dataSource, out bool odbcFound)
		{
			odbcFound = false;
			try
			{
				using (RegistryKey localMachine = Registry.LocalMachine)
				{
					using (RegistryKey dsnKey = localMachine.OpenSubKey("SOFTWARE\\ODBC\\odbc.ini\\" + dataSource))
					{
						if (dsnKey != null)
						{
							odbcFound = true;
							// A matching DSN key exists, so its Server value replaces the name.
							return dsnKey.GetValue("Server").ToString();
						}
					}
				}
			}
			catch (Exception)
			{
			}
			// An unknown DSN or a registry error leaves the name unchanged.
			return dataSource;
		}
	}
}
