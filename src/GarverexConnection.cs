using System;
using System.Data;
using System.Diagnostics;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// Represents an open connection to a database through the native ODBC driver.
	/// </summary>
	/// <example>
	/// <code>
	/// GarverexConnection connection = new GarverexConnection("DSN=garverex;UID=user;PWD=secret;Trace=0");
	/// connection.Open();
	/// </code>
	/// </example>
	public sealed class GarverexConnection : IDbConnection
	{
		string szConnectionString = "";
		string szDatabase = "";
		GarverexConnectionString settings;
		ConnectionState state = ConnectionState.Closed;
		internal Driver driver;

		public GarverexConnection(string szConnectionString)
		{
			this.szConnectionString = szConnectionString;
		}

		/// <summary>
		/// Gets or sets the string used to open the connection.
		/// </summary>
		public string ConnectionString
		{
			get { return szConnectionString; }
			set { szConnectionString = value; }
		}

		/// <summary>
		/// Gets the time to wait for a pooled connection, in seconds.
		/// </summary>
		public int ConnectionTimeout
		{
			get { return new GarverexConnectionString(szConnectionString).ConnectionTimeout; }
		}

		/// <summary>
		/// Gets the name given to the last ChangeDatabase.
		/// </summary>
		public string Database
		{
			get { return szDatabase; }
		}

		public ConnectionState State
		{
			get { return state; }
		}

		/// <summary>
		/// The reader that is open on this connection, if any.
		/// </summary>
		internal GarverexDataReader Reader { get; set; }

		internal void SetState(ConnectionState state)
		{
			this.state = state;
		}

		/// <summary>
		/// Opens the connection with the settings of the connection string.
		/// </summary>
		public void Open()
		{
			if (state != ConnectionState.Closed)
				throw new InvalidOperationException("The connection is already open.");

			settings = new GarverexConnectionString(szConnectionString);
			WriteTraceln("GarverexConnection::Open");
			state = ConnectionState.Connecting;
			try
			{
				if (settings.Pooling)
				{
					driver = GarverexPoolManager.GetConnection(settings);
					driver.Configure(this);
				}
				else
					driver = Driver.Create(settings, this);
			}
			catch (Exception)
			{
				state = ConnectionState.Closed;
				throw;
			}
			state = ConnectionState.Open;
		}

		/// <summary>
		/// Closes the connection; closing a closed connection does nothing.
		/// </summary>
		public void Close()
		{
			WriteTraceln("GarverexConnection::Close");
			if (state == ConnectionState.Closed)
				return;

			// The driver disconnects only while the connection is Open, so it goes first; the pool
			// disconnects one that has outlived its Connection Lifetime.
			Reader = null;
			if (settings.Pooling)
				GarverexPoolManager.ReleaseConnection(driver);
			else
				driver.Close();
			driver = null;
			state = ConnectionState.Closed;
		}

		/// <summary>
		/// Closes the connection after a fatal error, swallowing any further error.
		/// </summary>
		internal void Terminate()
		{
			WriteTraceln("GarverexConnection::Terminate");
			Reader = null;
			if (driver != null)
				driver.SafeClose();
			driver = null;
			state = ConnectionState.Closed;
		}

		public void ChangeDatabase(string databaseName)
		{
			driver.SetDatabase(databaseName);
			szDatabase = databaseName;
		}

		public GarverexTransaction BeginTransaction()
		{
			return new GarverexTransaction(this, IsolationLevel.Unspecified);
		}

		public GarverexTransaction BeginTransaction(IsolationLevel il)
		{
			return new GarverexTransaction(this, il);
		}

		IDbTransaction IDbConnection.BeginTransaction()
		{
			return BeginTransaction();
		}

		IDbTransaction IDbConnection.BeginTransaction(IsolationLevel il)
		{
			return BeginTransaction(il);
		}

		public GarverexCommand CreateCommand()
		{
			return new GarverexCommand("", this);
		}

		IDbCommand IDbConnection.CreateCommand()
		{
			return CreateCommand();
		}

		public void Dispose()
		{
			Close();
		}

		internal void WriteTrace(string szMsg)
		{
			WriteTrace(szMsg, false);
		}

		/// <summary>
		/// Writes to System.Diagnostics.Trace when the connection string sets Trace.
		/// </summary>
		internal void WriteTrace(string szMsg, bool bWriteTimeStamp)
		{
			if (settings == null || !settings.Trace)
				return;

			if (bWriteTimeStamp)
			{
				DateTime now = DateTime.Now;
				// Stamped as GarverexPool stamps its lines, hh:mm:ss:fff.
				szMsg = string.Format("{0:00}:{1:00}:{2:00}:{3:000} {4}", now.Hour, now.Minute, now.Second, now.Millisecond, szMsg);
			}
			Trace.Write(szMsg);
			Trace.Flush();
		}

		internal void WriteTraceln(string szMsg)
		{
			WriteTrace(szMsg + Environment.NewLine, true);
		}
	}
}
