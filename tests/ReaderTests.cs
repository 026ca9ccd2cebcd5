/*
 * Checks a GarverexDataReader against a live PostgreSQL table, covering typed getters, NULL
 * handling, partial byte and character copies, batches, command behaviors, errors and schema
 * metadata. xUnit builds a new instance for each test, so the constructor fills a fresh
 * connection's table before every test and Dispose closes that connection afterwards. Most tests
 * get their reader from Select on the shared connection. One test opens its own cursor connection.
 */
using System;
using System.Data;
using Garverex.Data.GarverexClient;
using Xunit;

namespace Garverex.Data.Tests
{
	public class ReaderTests : IDisposable
	{
		/// <summary>
		/// Opened once per test instance and shared by Select and all tests except the cursor test.
		/// </summary>
		GarverexConnection connection = Db.Open();

		public ReaderTests()
		{
			Db.Table(connection, "typed", "i integer, s smallint, b bigint, d double precision, r real, n numeric(10,2), " +
				"v varchar(20), dt date, t time, ts timestamp, by bytea, bo boolean");
			// The first row fills every column and the second row is all NULL, so ORDER BY i
			// returns the full row first because PostgreSQL sorts NULLs last when ascending. The
			// bytea hex literal gives the bytes 0, 255, 16.
			Db.Execute(connection, "INSERT INTO typed VALUES (7, 3, 9000000000, 2.5, 1.5, 12.34, 'hëllo', '2024-05-17', " +
				"'08:30:15', '2024-05-17 08:30:15', '\\x00ff10', true), (NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL)");
		}

		public void Dispose()
		{
			connection.Close();
		}

		/// <summary>
		/// The caller owns the returned reader and must dispose it.
		/// </summary>
		private GarverexDataReader Select(string szSql, CommandBehavior behavior = CommandBehavior.Default)
		{
			return new GarverexCommand(szSql, connection).ExecuteReader(behavior);
		}

		[Fact]
		public void ReadsEachTypeWithItsGetterAndNullAsDBNull()
		{
			using (GarverexDataReader reader = Select("SELECT * FROM typed ORDER BY i"))
			{
				Assert.True(reader.HasRows);
				Assert.True(reader.Read());
				Assert.Equal(7, reader.GetInt32(0));
				Assert.Equal((short)3, reader.GetInt16(1));
				Assert.Equal(9000000000L, reader.GetInt64(2));
				Assert.Equal(2.5, reader.GetDouble(3));
				Assert.Equal(1.5f, reader.GetFloat(4));
				Assert.Equal(12.34m, reader.GetDecimal(5));
				Assert.Equal("hëllo", reader.GetString(6));
				Assert.Equal(new DateTime(2024, 5, 17), reader.GetDateTime(7));
				Assert.Equal(new TimeSpan(8, 30, 15), reader.GetTimeSpan(8));
				Assert.Equal(new DateTime(2024, 5, 17, 8, 30, 15), reader.GetDateTime(9));
				Assert.Equal(new byte[] { 0, 255, 16 }, (byte[])reader.GetValue(10));
				Assert.True(reader.GetBoolean(11));
				Assert.Equal("hëllo", reader["v"]);
				// The ordinal is found even when the name's case differs from the stored column
				// name "v".
				Assert.Equal(6, reader.GetOrdinal("V"));

				Assert.True(reader.Read());
				object[] values = new object[12];
				// GetValues returns how many values it copied, here all 12.
				Assert.Equal(12, reader.GetValues(values));
				Assert.All(values, value => Assert.Equal(DBNull.Value, value));
				Assert.True(reader.IsDBNull(0));
				Assert.False(reader.Read());
			}
		}

		[Fact]
		public void GetBytesAndGetCharsCopyParts()
		{
			using (GarverexDataReader reader = Select("SELECT by, v FROM typed WHERE i = 7"))
			{
				reader.Read();
				byte[] bytes = new byte[4];
				// With a null buffer, GetBytes returns the field's full length, 3.
				Assert.Equal(3, reader.GetBytes(0, 0, null, 0, 0));
				// Copying starts at field offset 1, so only 2 of the 3 requested bytes remain
				// (255, 16). They land at buffer positions 1 and 2 and position 3 keeps its 0.
				Assert.Equal(2, reader.GetBytes(0, 1, bytes, 1, 3));
				Assert.Equal(new byte[] { 0, 255, 16, 0 }, bytes);
				char[] chars = new char[3];
				// Offsets count characters, so offset 2 of "hëllo" skips "hë" and copies "llo".
				Assert.Equal(3, reader.GetChars(1, 2, chars, 0, 3));
				Assert.Equal("llo", new string(chars));
				// Reading a varchar column as bytes raises the provider's exception.
				Assert.Throws<GarverexException>(() => reader.GetBytes(1, 0, bytes, 0, 1));
			}
		}

		[Fact]
		public void LongTextIsReadWhole()
		{
			string szLong = new string('x', 10000);
			// ExecuteScalar must return all 10000 characters, not a truncated piece.
			Assert.Equal(szLong, new GarverexCommand("SELECT repeat('x', 10000)", connection).ExecuteScalar());
		}

		[Fact]
		public void EmptyResultHasNoRows()
		{
			using (GarverexDataReader reader = Select("SELECT i FROM typed WHERE false"))
			{
				Assert.False(reader.HasRows);
				Assert.False(reader.Read());
			}
		}

		[Fact]
		public void NextResultMovesThroughABatch()
		{
			using (GarverexDataReader reader = Select("SELECT 1 AS a; SELECT 'two' AS b, 3 AS c"))
			{
				Assert.True(reader.Read());
				Assert.Equal(1, reader.GetInt32(0));
				Assert.True(reader.NextResult());
				Assert.Equal(2, reader.FieldCount);
				Assert.True(reader.Read());
				Assert.Equal("two", reader.GetString(0));
				// The batch has two results, so a second NextResult reports none left.
				Assert.False(reader.NextResult());
			}
		}

		[Fact]
		public void FailedFetchRaisesTheDriversError()
		{
			// A cursor that fetches a row at a time meets the division by zero with the third row.
			using (GarverexConnection cursor = Db.Open(Db.Driver + "UseDeclareFetch=1;Fetch=1;"))
			using (GarverexDataReader reader = new GarverexCommand("SELECT 1 / (3 - i) FROM generate_series(1, 5) i", cursor).ExecuteReader())
			{
				Assert.True(reader.Read());
				Assert.True(reader.Read());
				// Row i=1 gives 1/2 = 0 and i=2 gives 1, then i=3 divides by zero. The error
				// carries SQLSTATE 22012, division by zero.
				Assert.Equal("22012", Assert.Throws<GarverexException>(() => reader.Read()).Error.Level);
			}
		}

		[Fact]
		public void SingleRowStopsAfterTheFirstRow()
		{
			using (GarverexDataReader reader = Select("SELECT * FROM typed", CommandBehavior.SingleRow))
			{
				Assert.True(reader.Read());
				Assert.False(reader.Read());
			}
		}

		[Fact]
		public void SequentialAccessReadsColumnsWhenAsked()
		{
			using (GarverexDataReader reader = Select("SELECT i, v FROM typed ORDER BY i", CommandBehavior.SequentialAccess))
			{
				Assert.True(reader.Read());
				Assert.Equal(7, reader.GetInt32(0));
				Assert.Equal("hëllo", reader.GetString(1));
				// Reading the same column again under SequentialAccess still returns its value.
				Assert.Equal("hëllo", reader.GetString(1));
				Assert.True(reader.Read());
				Assert.True(reader.IsDBNull(1));
			}
		}

		[Fact]
		public void CloseConnectionClosesTheConnectionWithTheReader()
		{
			GarverexDataReader reader = Select("SELECT 1", CommandBehavior.CloseConnection);
			reader.Close();
			Assert.True(reader.IsClosed);
			// CloseConnection ties the shared connection's state to the reader, so closing the
			// reader closes the connection.
			Assert.Equal(ConnectionState.Closed, connection.State);
		}

		[Fact]
		public void FieldBeforeReadRaisesTheProvidersError()
		{
			using (GarverexDataReader reader = Select("SELECT i FROM typed"))
			{
				GarverexException e = Assert.Throws<GarverexException>(() => reader.GetInt32(0));
				Assert.Contains("before calling Read()", e.Message);
				// A bad ordinal raises ArgumentException rather than the provider's exception.
				Assert.Throws<ArgumentException>(() => reader.GetValue(-1));
			}
		}

		[Fact]
		public void SchemaTableAndColumnTypesDescribeTheResult()
		{
			using (GarverexDataReader reader = Select("SELECT i, v, ts, n FROM typed"))
			{
				Assert.Equal("v", reader.GetName(1));
				Assert.Equal(typeof(int), reader.GetFieldType(0));
				Assert.Equal(typeof(string), reader.GetFieldType(1));
				Assert.Equal(typeof(DateTime), reader.GetFieldType(2));
				Assert.Equal(typeof(decimal), reader.GetFieldType(3));
				Assert.Equal("INTEGER", reader.GetDataTypeName(0));
				Assert.Equal("TIMESTAMP", reader.GetDataTypeName(2));

				DataTable schema = reader.GetSchemaTable();
				Assert.Equal(4, schema.Rows.Count);
				Assert.Equal("v", schema.Rows[1]["ColumnName"]);
				// Schema ordinals here are one-based, so column "v", read by the reader at ordinal
				// 1, reports 2.
				Assert.Equal(2, schema.Rows[1]["ColumnOrdinal"]);
				// The octet length ODBC reports for 20 UTF-16 characters.
				Assert.Equal(40, schema.Rows[1]["ColumnSize"]);
				Assert.Equal(typeof(int), schema.Rows[0]["DataType"]);
				// ProviderType holds the GarverexDbType value as an int.
				Assert.Equal((int)GarverexDbType.Int32, schema.Rows[0]["ProviderType"]);
				// The scale comes from the numeric(10,2) column.
				Assert.Equal(2, schema.Rows[3]["NumericScale"]);
				Assert.True((bool)schema.Rows[0]["AllowDBNull"]);
			}
		}
	}
}
