using System.Threading;
using Garverex.Data.GarverexClient;
using Xunit;

namespace Garverex.Data.Tests
{
	/// <summary>
	/// Each test names its own application, which keys its own pool and marks its server sessions.
	/// </summary>
	public class PoolTests
	{
		private static string Pooled(string szApplication, string szSettings = "")
		{
			// The application name keeps each test's pool separate and lets pg_stat_activity find
			// its sessions.
			return Db.Driver + "pqopt={application_name=" + szApplication + "};" + szSettings;
		}

		private static object BackendPid(string szConnectionString, int nSecondsOpen = 0)
		{
			using (GarverexConnection connection = Db.Open(szConnectionString))
			{
				// The extra 100 ms carries the wait past the lifetime: 1 second open waits 1.1 s,
				// longer than a 1-second Connection Lifetime.
				Thread.Sleep(nSecondsOpen * 1000 + 100);
				return new GarverexCommand("SELECT pg_backend_pid()", connection).ExecuteScalar();
			}
		}

		[Fact]
		public void ClosedConnectionsSessionIsReused()
		{
			// The same backend pid means the same server session was reused; without pooling, each
			// open gets a new session.
			Assert.Equal(BackendPid(Pooled("reused")), BackendPid(Pooled("reused")));
			Assert.NotEqual(BackendPid(Pooled("unpooled", "Pooling=false")), BackendPid(Pooled("unpooled", "Pooling=false")));
		}

		[Fact]
		public void SessionPastItsLifetimeIsNotReused()
		{
			string szConnectionString = Pooled("lifetime", "Connection Lifetime=1");
			object oldPid = BackendPid(szConnectionString, 1);
			using (GarverexConnection connection = Db.Open(szConnectionString))
			{
				Assert.NotEqual(oldPid, new GarverexCommand("SELECT pg_backend_pid()", connection).ExecuteScalar());
				// The old session was disconnected, not only left out of the pool.
				GarverexCommand count = new GarverexCommand("SELECT count(*) FROM pg_stat_activity WHERE pid = ?", connection);
				count.Parameters.Add(new GarverexParameter("pid", oldPid));
				// count(*) is a bigint, so 0L is expected.
				Assert.Equal(0L, count.ExecuteScalar());
			}
		}

		[Fact]
		public void FullPoolTimesOutUntilAConnectionIsClosed()
		{
			string szConnectionString = Pooled("full", "Max Pool Size=1;Connection Timeout=1");
			GarverexConnection first = Db.Open(szConnectionString);
			GarverexConnection second = new GarverexConnection(szConnectionString);
			// The only pooled connection is held, so the second open waits the 1-second timeout
			// and fails.
			GarverexException e = Assert.Throws<GarverexException>(() => second.Open());
			Assert.Equal("Timeout occured while connecting.", e.Message);
			first.Close();
			// Closing the first connection returns its session, so the second open now succeeds.
			second.Open();
			second.Close();
		}

		[Fact]
		public void MinPoolSizeOpensSessionsOnTheFirstOpen()
		{
			using (GarverexConnection connection = Db.Open(Pooled("minimum", "Min Pool Size=2")))
			{
				GarverexCommand count = new GarverexCommand("SELECT count(*) FROM pg_stat_activity WHERE application_name = 'minimum'", connection);
				// Two sessions carry the name although only one connection is open.
				Assert.Equal(2L, count.ExecuteScalar());
			}
		}
	}
}
