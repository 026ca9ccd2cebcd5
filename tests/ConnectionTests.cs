using System.Data;
using System.Diagnostics;
using System.IO;
using Garverex.Data.GarverexClient;
using Xunit;

namespace Garverex.Data.Tests
{
	public class ConnectionTests
	{
		[Theory]
		[InlineData(Db.Dsn)]
		[InlineData(Db.Driver)]
		public void OpensAndCloses(string szConnectionString)
		{
			GarverexConnection connection = Db.Open(szConnectionString);
			Assert.Equal(ConnectionState.Open, connection.State);
			Assert.Equal(1, new GarverexCommand("SELECT 1", connection).ExecuteScalar());
			connection.Close();
			Assert.Equal(ConnectionState.Closed, connection.State);
		}

		[Fact]
		public void UnknownDsnGivesErrorWithSqlState()
		{
			GarverexConnection connection = new GarverexConnection("DSN=nosuchdsn;");
			GarverexException e = Assert.Throws<GarverexException>(() => connection.Open());
			Assert.Equal(2005, e.Number);
			// IM002 is the ODBC state for a data source that is not found.
			Assert.Equal("IM002", e.Error.Level);
			// A failed open leaves the connection Closed.
			Assert.Equal(ConnectionState.Closed, connection.State);
		}

		[Fact]
		public void RolledBackInsertIsGoneCommittedOneStays()
		{
			using (GarverexConnection connection = Db.Open())
			{
				Db.Table(connection, "tx", "id integer");
				GarverexTransaction transaction = connection.BeginTransaction();
				Db.Execute(connection, "INSERT INTO tx VALUES (1)");
				transaction.Rollback();
				transaction = connection.BeginTransaction(IsolationLevel.Serializable);
				Db.Execute(connection, "INSERT INTO tx VALUES (2)");
				transaction.Commit();
				// Autocommit is back on: this insert stays without a transaction.
				Db.Execute(connection, "INSERT INTO tx VALUES (3)");
			}
			using (GarverexConnection connection = Db.Open())
				Assert.Equal(5L, new GarverexCommand("SELECT sum(id) FROM tx", connection).ExecuteScalar());
		}

		[Theory]
		[InlineData("Trace=true", true)]
		[InlineData("Trace=0", false)]
		public void TraceWritesLinesOnlyWhenSet(string szTrace, bool bWritten)
		{
			StringWriter writer = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(writer);
			// Trace.Listeners is process-wide, so the listener is removed in finally even if the
			// open fails.
			Trace.Listeners.Add(listener);
			try
			{
				using (GarverexConnection connection = Db.Open(Db.Dsn + szTrace))
					new GarverexCommand("SELECT 1", connection).ExecuteScalar();
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
			// The driver writes this line only when Trace is set.
			Assert.Equal(bWritten, writer.ToString().Contains("NativeDriver::SendQuery(SELECT 1)"));
		}
	}
}
