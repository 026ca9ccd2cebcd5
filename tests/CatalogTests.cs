using System;
using System.Collections.Generic;
using Garverex.Data.GarverexClient;
using Xunit;

namespace Garverex.Data.Tests
{
	public class CatalogTests : IDisposable
	{
		GarverexConnection connection = Db.Open();

		public void Dispose()
		{
			connection.Close();
		}

		/// <summary>
		/// The given columns of each row, joined by a space.
		/// </summary>
		private static List<string> Rows(GarverexDataReader reader, params string[] columns)
		{
			List<string> rows = new List<string>();
			// The reader is disposed even if a row throws, so the command can run again
			// afterwards.
			using (reader)
			{
				while (reader.Read())
				{
					List<string> values = new List<string>();
					foreach (string szColumn in columns)
						values.Add(Convert.ToString(reader[szColumn]));
					rows.Add(string.Join(" ", values));
				}
			}
			return rows;
		}

		[Fact]
		public void StatisticsListTheIndexesWithTheirColumns()
		{
			Db.Table(connection, "stat", "id integer PRIMARY KEY, code varchar(10), grp integer");
			Db.Execute(connection, "CREATE UNIQUE INDEX stat_code ON stat (code)");
			Db.Execute(connection, "CREATE INDEX stat_grp ON stat (grp)");
			GarverexCommand command = new GarverexCommand("", connection);

			// The last argument 1 lists every index and 0 lists only the unique ones; the primary
			// key counts as unique.
			List<string> all = Rows(command.GetStatistics("public", "stat", 1), "index_name", "column_name");
			Assert.Contains("stat_pkey id", all);
			Assert.Contains("stat_code code", all);
			Assert.Contains("stat_grp grp", all);
			List<string> unique = Rows(command.GetStatistics("public", "stat", 0), "index_name", "column_name");
			Assert.Contains("stat_pkey id", unique);
			Assert.DoesNotContain("stat_grp grp", unique);

			// The command runs a statement after the catalog reader is closed.
			command.CommandText = "SELECT 1";
			Assert.Equal(1, command.ExecuteScalar());
		}

		[Fact]
		public void ProcedureColumnsListTheParametersInOrder()
		{
			Db.Execute(connection, "CREATE OR REPLACE FUNCTION addup(a integer, b varchar) RETURNS integer AS 'SELECT a' LANGUAGE sql");
			GarverexCommand command = new GarverexCommand("", connection);
			// Each row is checked as name, type and column type, joined by spaces.
			List<string> columns = Rows(command.GetProcedureColumns("public", "addup", ""), "column_name", "type_name", "column_type");
			// Column type 1 is an input parameter; the return value may stand beside them.
			Assert.Equal(new[] { "a int4 1", "b varchar 1" }, columns.FindAll(row => row.EndsWith(" 1")));
		}
	}
}
