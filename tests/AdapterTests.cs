using System;
using System.Collections.Generic;
using System.Data;
using Garverex.Data.GarverexClient;
using Xunit;

namespace Garverex.Data.Tests
{
	public class AdapterTests : IDisposable
	{
		GarverexConnection connection = Db.Open();
		GarverexDataAdapter adapter;

		public AdapterTests()
		{
			Db.Table(connection, "fill", "id integer, name varchar(20), born date");
			Db.Execute(connection, "INSERT INTO fill VALUES (1, 'one', '2001-01-01'), (2, 'two', '2002-02-02'), (3, 'three', '2003-03-03')");
			adapter = new GarverexDataAdapter(new GarverexCommand("SELECT id, name, born FROM fill ORDER BY id", connection));
			// Parameters bind in marker order, so the column names follow the order of the
			// question marks.
			adapter.InsertCommand = Command("INSERT INTO fill VALUES (?, ?, ?)", "id", "name", "born");
			adapter.UpdateCommand = Command("UPDATE fill SET name = ? WHERE id = ?", "name", "id");
			adapter.DeleteCommand = Command("DELETE FROM fill WHERE id = ?", "id");
		}

		public void Dispose()
		{
			connection.Close();
		}

		/// <summary>
		/// A command whose parameters take the row's columns; an id in a WHERE takes the original.
		/// </summary>
		private GarverexCommand Command(string szSql, params string[] columns)
		{
			GarverexCommand command = new GarverexCommand(szSql, connection);
			foreach (string szColumn in columns)
			{
				GarverexParameter parameter = new GarverexParameter(szColumn, null);
				parameter.SourceColumn = szColumn;
				// Only a column named right after WHERE takes the original value, so the row is
				// still found after its key is edited; SET columns take the current value.
				if (szSql.Contains("WHERE " + szColumn))
					parameter.SourceVersion = DataRowVersion.Original;
				command.Parameters.Add(parameter);
			}
			return command;
		}

		private DataTable Fill()
		{
			DataTable table = new DataTable();
			adapter.Fill(table);
			return table;
		}

		[Fact]
		public void FillBringsRowsColumnNamesAndTypes()
		{
			DataTable table = Fill();
			Assert.Equal(3, table.Rows.Count);
			Assert.Equal(new[] { "id", "name", "born" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName, table.Columns[2].ColumnName });
			Assert.Equal(new[] { typeof(int), typeof(string), typeof(DateTime) }, new[] { table.Columns[0].DataType, table.Columns[1].DataType, table.Columns[2].DataType });
			Assert.Equal("two", table.Rows[1]["name"]);
			Assert.Equal(new DateTime(2003, 3, 3), table.Rows[2]["born"]);

			DataSet dataSet = new DataSet();
			Assert.Equal(3, adapter.Fill(dataSet));
			Assert.Equal(3, dataSet.Tables[0].Rows.Count);
		}

		[Fact]
		public void UpdateWritesChangedAddedAndDeletedRows()
		{
			DataTable table = Fill();
			table.Rows[0]["name"] = "uno";
			table.Rows.Add(4, "four", new DateTime(2004, 4, 4));
			table.Rows[1].Delete();
			// One changed row, one added row and one deleted row make three rows written.
			Assert.Equal(3, adapter.Update(table));

			DataTable now = Fill();
			// Row "two" was deleted; row 4 sorts last by id.
			Assert.Equal(new object[] { "uno", "three", "four" }, new[] { now.Rows[0]["name"], now.Rows[1]["name"], now.Rows[2]["name"] });
			Assert.Equal(4, now.Rows[2]["id"]);
		}

		[Fact]
		public void EventsSeeTheCommandAndTheRow()
		{
			DataTable table = Fill();
			table.Rows[0]["name"] = "changed";
			GarverexCommand other = new GarverexCommand("UPDATE fill SET name = 'other' WHERE id = 1", connection);
			List<string> seen = new List<string>();
			adapter.RowUpdating += (sender, e) =>
			{
				seen.Add("updating " + e.Row["id"] + " " + (e.Command == adapter.UpdateCommand));
				// Swapping the command here makes the adapter run the new one, which RowUpdated
				// then sees, so 'other' rather than 'changed' is stored.
				e.Command = other;
			};
			adapter.RowUpdated += (sender, e) => seen.Add("updated " + e.RecordsAffected + " " + (e.Command == other));
			adapter.Update(table);

			Assert.Equal(new[] { "updating 1 True", "updated 1 True" }, seen);
			Assert.Equal("other", Fill().Rows[0]["name"]);
		}

		[Fact]
		public void UpdateOfAVanishedRowRaisesConcurrencyError()
		{
			DataTable table = Fill();
			// The row is removed behind the table's back, so the UPDATE affects no row, and the
			// adapter reports that as a concurrency error.
			Db.Execute(connection, "DELETE FROM fill WHERE id = 1");
			table.Rows[0]["name"] = "gone";
			Assert.Throws<DBConcurrencyException>(() => adapter.Update(table));
		}
	}
}
