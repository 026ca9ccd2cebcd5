using System;
using Garverex.Data.GarverexClient;
using Xunit;

namespace Garverex.Data.Tests
{
	public class CommandTests : IDisposable
	{
		GarverexConnection connection = Db.Open();

		public void Dispose()
		{
			connection.Close();
		}

		[Fact]
		public void NonQueryReturnsRowsAffected()
		{
			Db.Table(connection, "nq", "id integer, name varchar(10)");
			Assert.Equal(3, Db.Execute(connection, "INSERT INTO nq VALUES (1, 'a'), (2, 'b'), (3, 'c')"));
			// Only ids 2 and 3 match, so two rows are updated.
			Assert.Equal(2, Db.Execute(connection, "UPDATE nq SET name = 'x' WHERE id > 1"));
			Assert.Equal(1, Db.Execute(connection, "DELETE FROM nq WHERE id = 1"));
			// Row 1 is already gone, so the same delete affects nothing and gives 0.
			Assert.Equal(0, Db.Execute(connection, "DELETE FROM nq WHERE id = 1"));
			// A count past 16 bits comes back whole.
			Assert.Equal(40000, Db.Execute(connection, "INSERT INTO nq SELECT i, 'n' FROM generate_series(1, 40000) i"));
		}

		[Fact]
		public void ScalarIsTheFirstColumnOfTheFirstRow()
		{
			GarverexCommand command = new GarverexCommand("SELECT 'first', 2 UNION ALL SELECT 'second', 3", connection);
			Assert.Equal("first", command.ExecuteScalar());
			// The command runs again on its own statement handle.
			Assert.Equal("first", command.ExecuteScalar());
			// When there is no row, the result is null rather than DBNull.
			Assert.Null(new GarverexCommand("SELECT 1 WHERE false", connection).ExecuteScalar());
		}

		[Fact]
		public void BadSqlGivesTheDriversError()
		{
			GarverexException e = Assert.Throws<GarverexException>(() => Db.Execute(connection, "SELECT * FROM nosuchtable"));
			// Error.Level holds the SQLSTATE, and 42P01 is an undefined table.
			Assert.Equal("42P01", e.Error.Level);
			// The connection goes on after a failed statement.
			Assert.Equal(1, new GarverexCommand("SELECT 1", connection).ExecuteScalar());
		}

		[Fact]
		public void PreparedStatementRunsAgainWithNewValues()
		{
			Db.Table(connection, "prep", "s varchar(40), i integer, sm smallint, d double precision, r real, dt date, t time, ts timestamp");
			GarverexCommand insert = new GarverexCommand("INSERT INTO prep VALUES (?, ?, ?, ?, ?, ?, ?, ?)", connection);
			// Non-ASCII text, a decimal sent to a real column, and time and timestamp values each
			// test a conversion. 4.25 and 8.5 are exact in single precision, so they compare equal
			// when read back.
			object[] first = { "Größe", 1, (short)2, 3.5, 4.25m, new DateTime(2024, 1, 2), new TimeSpan(10, 11, 12), new DateTime(2024, 1, 2, 13, 14, 15) };
			// The longer string checks that the bound value is not cut to the first value's
			// length.
			object[] second = { "a much longer strïng than before", 5, (short)6, 7.5, 8.5m, new DateTime(2025, 3, 4), new TimeSpan(1, 2, 3), new DateTime(2025, 3, 4, 5, 6, 7) };
			string[] names = { "s", "i", "sm", "d", "r", "dt", "t", "ts" };
			for (int i = 0; i < names.Length; i++)
				insert.Parameters.Add(new GarverexParameter(names[i], first[i]));
			insert.Prepare();
			Assert.Equal(1, insert.ExecuteNonQuery());
			for (int i = 0; i < names.Length; i++)
				((GarverexParameter)insert.Parameters[names[i]]).Value = second[i];
			Assert.Equal(1, insert.ExecuteNonQuery());

			GarverexCommand select = new GarverexCommand("SELECT * FROM prep ORDER BY i", connection);
			using (GarverexDataReader reader = select.ExecuteReader())
			{
				foreach (object[] expected in new[] { first, second })
				{
					Assert.True(reader.Read());
					Assert.Equal(expected[0], reader.GetString(0));
					Assert.Equal(expected[1], reader.GetInt32(1));
					Assert.Equal(expected[2], reader.GetInt16(2));
					Assert.Equal(expected[3], reader.GetDouble(3));
					Assert.Equal(expected[4], (decimal)reader.GetFloat(4));
					Assert.Equal(expected[5], reader.GetDateTime(5));
					Assert.Equal(expected[6], reader.GetTimeSpan(6));
					Assert.Equal(expected[7], reader.GetDateTime(7));
				}
			}
		}

		[Fact]
		public void PreparedUpdateOfNoRowAffectsNone()
		{
			Db.Table(connection, "prepupd", "id integer");
			GarverexCommand update = new GarverexCommand("UPDATE prepupd SET id = 2 WHERE id = ?", connection);
			update.Parameters.Add(new GarverexParameter("id", 1));
			// An UPDATE that matches no row gives 0.
			Assert.Equal(0, update.ExecuteNonQuery());
		}

		[Fact]
		public void ValueOfTheWrongTypeGives2040()
		{
			Db.Table(connection, "wrongtype", "id integer");
			GarverexCommand insert = new GarverexCommand("INSERT INTO wrongtype VALUES (?)", connection);
			insert.Parameters.Add(new GarverexParameter("id", "one"));
			// A string that cannot be bound to an integer marker fails with number 2040.
			Assert.Equal(2040, Assert.Throws<GarverexException>(() => insert.ExecuteNonQuery()).Number);
		}
	}
}
