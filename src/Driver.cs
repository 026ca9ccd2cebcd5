/*
 * Abstract base for the database drivers: it holds the settings, text encoding, owning connection,
 * open flag and creation time, and declares the statement, parameter, metadata and transaction
 * operations that a concrete driver implements against IntPtr statement handles. Create builds a
 * NativeDriver and calls Open before returning it, and Open stamps creationTime. IsTooOld measures
 * the driver's age from that stamp against Settings.ConnectionLifetime. SafeClose wraps Close for
 * callers that must not fail while closing. Configure attaches a connection after construction,
 * since pooled drivers are created with a null connection.
 */
using System;
using System.Text;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// Base class of the drivers that talk to the database.
	/// </summary>
	internal abstract class Driver
	{
		protected Encoding				encoding;
		protected GarverexConnectionString	connectionString;
		protected bool					isOpen;
		/// <summary>
		/// Stays at the DateTime default until Open runs, so IsTooOld treats an unopened driver as
		/// older than any positive lifetime.
		/// </summary>
		protected DateTime				creationTime;
		protected GarverexConnection			connection;
		public string					szId = "";

		public Driver(GarverexConnectionString settings)
		{
			// Every driver starts with latin1; the Encoding property can replace it afterwards.
			encoding = System.Text.Encoding.GetEncoding("latin1");
			connectionString = settings;
		}

		public abstract bool SupportsBatch { get; }

		public abstract void SetDatabase(string dbName);
		public abstract bool GetNextRow(IntPtr hStmt);
		public abstract bool HasMoreResults(IntPtr hStmt);
		public abstract Garverex.Data.Types.GarverexValue GetColumnValue(IntPtr hStmt, int index, GarverexField field, Garverex.Data.Types.GarverexValue valObject);
		public abstract void ReadFieldMetadata(IntPtr hStmt, int count, ref GarverexField[] fields);
		public abstract void ReadParameterMetadata(IntPtr hStmt, int count, ref GarverexField[] fields);
		public abstract short GetColCount(IntPtr hStmt);
		public abstract int GetRowCount(IntPtr hStmt);
		public abstract short GetParamCount(IntPtr hStmt);
		public abstract void GetStmtOption(IntPtr hStmt, short sOption, out int nValue);
		public abstract void SetStmtOption(IntPtr hStmt, short sOption, int nValue);
		public abstract void GetConnectionOption(short sOption, out int nValue);
		public abstract void SetConnectionOption(short sOption, int nValue);
		public abstract unsafe void SetConnectionOption(short sOption, void* pValue);
		public abstract IntPtr CreateStatementHandle();
		public abstract void CloseStatementHandle(IntPtr hstmt);
		public abstract void DropStatementHandle(IntPtr hstmt);
		public abstract CommandResult SendQuery(IntPtr hStmt, string szCmd);
		public abstract PreparedStatement Prepare(IntPtr hStmt, string szCmd, string[] parmNames);
		public abstract string GetCursorName(IntPtr hStmt);
		public abstract short BindParameter(IntPtr hStmt, short sCol, GarverexField Field, GarverexParameter Parameter);
		public abstract CommandResult ExecuteStatement(IntPtr hStmt, int nExecutionCount);
		public abstract GarverexError GetError(IntPtr hStmt);
		public abstract GarverexError GetDbcError();
		public abstract CommandResult GetStatistics(IntPtr hStmt, string szOwner, string szTable, short fUnique);
		public abstract short Commit();
		public abstract short Rollback();
		public abstract CommandResult GetProcedureColumns(IntPtr StatementHandle, string szProcOwner, string szProcName, string szColumnName);

		public GarverexConnectionString Settings
		{
			get { return connectionString; }
			set { connectionString = value; }
		}

		public Encoding Encoding
		{
			get { return encoding; }
			set { encoding = value; }
		}

		/// <summary>
		/// Indicates whether the connection has outlived the configured lifetime.
		/// </summary>
		public bool IsTooOld()
		{
			TimeSpan age = DateTime.Now.Subtract(creationTime);
			// Comparison is strict and in seconds: with ConnectionLifetime 30, an age of 30.5 s
			// returns true and exactly 30 s returns false.
			if (age.TotalSeconds > Settings.ConnectionLifetime)
				return true;
			return false;
		}

		/// <summary>
		/// Creates and opens a new driver for the given settings.
		/// </summary>
		public static Driver Create(GarverexConnectionString settings, GarverexConnection connection)
		{
			// The concrete type is always NativeDriver, and Open runs before the caller sees the
			// driver, so creationTime is set from here.
			Driver driver = new NativeDriver(settings, connection);
			driver.Open();
			return driver;
		}

		public virtual void Open()
		{
			creationTime = DateTime.Now;
		}

		public virtual void SafeClose()
		{
			// Any exception from Close, including from an override, is discarded here.
			try
			{
				Close();
			}
			catch (Exception)
			{
			}
		}

		public virtual void Close()
		{
			// The base version only clears the flag; overrides in derived drivers add their own
			// cleanup.
			isOpen = false;
		}

		public virtual void Configure(GarverexConnection connection)
		{
			this.connection = connection;
		}
	}
}
