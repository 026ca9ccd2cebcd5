using System;
using System.Data;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// A transaction on a connection: autocommit is off from its start until Commit or Rollback.
	/// </summary>
	public sealed class GarverexTransaction : IDbTransaction
	{
		const short SQL_AUTOCOMMIT = 102;
		const short SQL_TXN_ISOLATION = 108;

		GarverexConnection connection;
		IsolationLevel isolationLevel;

		internal GarverexTransaction(GarverexConnection connection, IsolationLevel isolationLevel)
		{
			this.connection = connection;
			this.isolationLevel = isolationLevel;
			// The level is set while autocommit is still on, before the transaction starts.
			if (isolationLevel != IsolationLevel.Unspecified)
				connection.driver.SetConnectionOption(SQL_TXN_ISOLATION, GetTxnIsolation(isolationLevel));
			connection.driver.SetConnectionOption(SQL_AUTOCOMMIT, 0);
		}

		private static int GetTxnIsolation(IsolationLevel level)
		{
			switch (level)
			{
				case IsolationLevel.ReadUncommitted:
					return 1;
				case IsolationLevel.ReadCommitted:
					return 2;
				case IsolationLevel.RepeatableRead:
					return 4;
				case IsolationLevel.Serializable:
					return 8;
			}
			throw new ArgumentException("Isolation level not supported: " + level);
		}

		/// <summary>
		/// Gets the connection, or null once the transaction has ended.
		/// </summary>
		public IDbConnection Connection
		{
			get { return connection; }
		}

		public IsolationLevel IsolationLevel
		{
			get { return isolationLevel; }
		}

		public void Commit()
		{
			connection.driver.Commit();
			End();
		}

		public void Rollback()
		{
			connection.driver.Rollback();
			End();
		}

		private void End()
		{
			connection.driver.SetConnectionOption(SQL_AUTOCOMMIT, 1);
			connection = null;
		}

		/// <summary>
		/// Rolls back a transaction that was neither committed nor rolled back.
		/// </summary>
		public void Dispose()
		{
			if (connection != null && connection.State == ConnectionState.Open)
				Rollback();
		}
	}
}
