using System;
using Garverex.Data.GarverexClient;
using Xunit;

// The tests share one server and one connection pool manager.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garverex.Data.Tests
{
	/// <summary>
	/// Connections to the server that stubs/run starts: by the DSN in stubs/odbc.ini, or by a
	/// driver connection string.
	/// </summary>
	static class Db
	{
		public const string Dsn = "DSN=garverex;UID=postgres;";
		public const string Driver = "Servername=localhost;Port=54329;Database=postgres;UID=postgres;";

		public static GarverexConnection Open(string szConnectionString = Dsn)
		{
			GarverexConnection connection = new GarverexConnection(szConnectionString);
			connection.Open();
			return connection;
		}

		public static int Execute(GarverexConnection connection, string szSql)
		{
			return new GarverexCommand(szSql, connection).ExecuteNonQuery();
		}

		/// <summary>
		/// Creates the table anew, with the given columns.
		/// </summary>
		public static void Table(GarverexConnection connection, string szName, string szColumns)
		{
			Execute(connection, "DROP TABLE IF EXISTS " + szName);
			Execute(connection, "CREATE TABLE " + szName + " (" + szColumns + ")");
		}
	}
}
