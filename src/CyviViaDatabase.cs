using System;
using System.Data;
using System.Data.Odbc;
using Microsoft.Win32;

namespace CyviVia.ManagementSuite.Database
{
	/// <summary>
	/// The suite's metadata database, reached over ODBC with the connection string that the
	/// registry holds. Values are passed to the SQL as "?" parameters.
	/// </summary>
	public class CyviViaDatabase
	{
		private string _connectionString;
		private OdbcConnection _connection;

		private CyviViaDatabase(string connectionString)
		{
			_connectionString = connectionString;
			_connection = new OdbcConnection(connectionString);
			_connection.Open();
		}

		/// <summary>
		/// Connects to the database named by the registry; null when the key or its
		/// ConnectionString value is missing.
		/// </summary>
		public static CyviViaDatabase Get()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite");
			if(key == null || key.GetValue("ConnectionString") == null)
			{
				return null;
			}
			return new CyviViaDatabase(key.GetValue("ConnectionString").ToString());
		}

		/// <summary>
		/// True when the connection string names an Oracle driver.
		/// </summary>
		public bool IsOracle
		{
			get
			{
				return _connectionString.ToUpper().IndexOf("ORACLE") >= 0;
			}
		}

		public DataSet ExecuteDataSet(string sql)
		{
			DataSet dataSet = new DataSet();
			using(OdbcCommand command = CreateCommand(sql, new object[0]))
			{
				new OdbcDataAdapter(command).Fill(dataSet);
			}
			return dataSet;
		}

		/// <summary>
		/// The first column of the first row as an int; 0 for no row or NULL.
		/// </summary>
		public int ExecuteScalarP(string sql, params object[] values)
		{
			using(OdbcCommand command = CreateCommand(sql, values))
			{
				object value = command.ExecuteScalar();
				return (value == null || value == DBNull.Value) ? 0 : Convert.ToInt32(value);
			}
		}

		/// <summary>
		/// The first row, or null when there is none.
		/// </summary>
		public DataRow ExecuteRowP(string sql, params object[] values)
		{
			DataTable table = new DataTable();
			using(OdbcCommand command = CreateCommand(sql, values))
			{
				new OdbcDataAdapter(command).Fill(table);
			}
			return table.Rows.Count > 0 ? table.Rows[0] : null;
		}

		public int ExecuteNonQueryP(string sql, params object[] values)
		{
			using(OdbcCommand command = CreateCommand(sql, values))
			{
				return command.ExecuteNonQuery();
			}
		}

		private OdbcCommand CreateCommand(string sql, object[] values)
		{
			OdbcCommand command = new OdbcCommand(sql, _connection);
			for(int x = 0; x < values.Length; x++)
			{
				command.Parameters.AddWithValue("@p" + x, values[x]);
			}
			return command;
		}
	}
}
