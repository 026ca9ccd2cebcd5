using System;
using System.ComponentModel;
using System.Data;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// Represents an SQL statement to execute against a database.
	/// </summary>
	/// <example>
	/// <code>
	/// GarverexCommand command = new GarverexCommand("insert into myTable values (?, ?)", connection);
	/// command.Parameters.Add(new GarverexParameter("id", 1));
	/// command.Parameters.Add(new GarverexParameter("name", "one"));
	/// command.ExecuteNonQuery();
	/// </code>
	/// </example>
	public sealed class GarverexCommand : Component, IDbCommand
	{
		const short SQL_QUERY_TIMEOUT = 0;

		GarverexConnection connection;
		GarverexTransaction transaction;
		string szCommandText = "";
		CommandType commandType = CommandType.Text;
		int commandTimeout = 30;
		GarverexParameterCollection parameters = new GarverexParameterCollection();
		UpdateRowSource updatedRowSource = UpdateRowSource.Both;
		PreparedStatement preparedStatement;
		/// <summary>
		/// The result of the last execution, until the reader takes it.
		/// </summary>
		CommandResult pendingResult;
		/// <summary>
		/// The driver whose connection handle hStmt was allocated on.
		/// </summary>
		Driver stmtDriver;
		internal IntPtr hStmt = IntPtr.Zero;
		/// <summary>
		/// The rows the last execution changed, as the driver reports them.
		/// </summary>
		internal int UpdateCount;

		public GarverexCommand(string szCommandText, GarverexConnection connection)
		{
			this.szCommandText = szCommandText;
			this.connection = connection;
		}

		/// <summary>
		/// Gets or sets the SQL statement, with ? as its parameter markers.
		/// </summary>
		public string CommandText
		{
			get { return szCommandText; }
			set
			{
				szCommandText = value;
				preparedStatement = null;
			}
		}

		/// <summary>
		/// Gets or sets the time in seconds a statement may run; 0 sets no limit.
		/// </summary>
		public int CommandTimeout
		{
			get { return commandTimeout; }
			set { commandTimeout = value; }
		}

		public CommandType CommandType
		{
			get { return commandType; }
			set { commandType = value; }
		}

		public GarverexConnection Connection
		{
			get { return connection; }
			set { connection = value; }
		}

		IDbConnection IDbCommand.Connection
		{
			get { return connection; }
			set { connection = (GarverexConnection)value; }
		}

		public GarverexParameterCollection Parameters
		{
			get { return parameters; }
		}

		IDataParameterCollection IDbCommand.Parameters
		{
			get { return parameters; }
		}

		public GarverexTransaction Transaction
		{
			get { return transaction; }
			set { transaction = value; }
		}

		IDbTransaction IDbCommand.Transaction
		{
			get { return transaction; }
			set { transaction = (GarverexTransaction)value; }
		}

		public UpdateRowSource UpdatedRowSource
		{
			get { return updatedRowSource; }
			set { updatedRowSource = value; }
		}

		/// <summary>
		/// Does nothing: the driver has no call to cancel a running statement.
		/// </summary>
		public void Cancel()
		{
		}

		public GarverexParameter CreateParameter()
		{
			return new GarverexParameter();
		}

		IDbDataParameter IDbCommand.CreateParameter()
		{
			return CreateParameter();
		}

		/// <summary>
		/// Gets the statement handle ready for use, closing the cursor a former execution left open.
		/// </summary>
		private void OpenStatement()
		{
			Driver driver = connection.driver;
			if (hStmt != IntPtr.Zero && stmtDriver == driver)
			{
				driver.CloseStatementHandle(hStmt);
				return;
			}
			hStmt = driver.CreateStatementHandle();
			stmtDriver = driver;
			preparedStatement = null;
		}

		/// <summary>
		/// Prepares the statement; its parameters are then bound by name, in the order of the markers.
		/// </summary>
		public void Prepare()
		{
			OpenStatement();
			string[] parmNames = new string[parameters.Count];
			for (int i = 0; i < parmNames.Length; i++)
				parmNames[i] = ((GarverexParameter)parameters[i]).ParameterName;
			preparedStatement = stmtDriver.Prepare(hStmt, szCommandText, parmNames);
		}

		private void Execute()
		{
			OpenStatement();
			stmtDriver.SetStmtOption(hStmt, SQL_QUERY_TIMEOUT, commandTimeout);
			if (preparedStatement == null && parameters.Count > 0)
				Prepare();

			if (preparedStatement == null)
				pendingResult = stmtDriver.SendQuery(hStmt, szCommandText);
			else
				pendingResult = preparedStatement.Execute(parameters);
			UpdateCount = stmtDriver.GetRowCount(hStmt);
		}

		/// <summary>
		/// Executes the statement and returns the number of rows it changed.
		/// </summary>
		public int ExecuteNonQuery()
		{
			Execute();
			return UpdateCount;
		}

		public GarverexDataReader ExecuteReader()
		{
			return ExecuteReader(CommandBehavior.Default);
		}

		public GarverexDataReader ExecuteReader(CommandBehavior behavior)
		{
			Execute();
			GarverexDataReader reader = new GarverexDataReader(this, behavior);
			reader.NextResult();
			connection.Reader = reader;
			return reader;
		}

		IDataReader IDbCommand.ExecuteReader()
		{
			return ExecuteReader();
		}

		IDataReader IDbCommand.ExecuteReader(CommandBehavior behavior)
		{
			return ExecuteReader(behavior);
		}

		/// <summary>
		/// Executes the statement and returns the first column of its first row, or null.
		/// </summary>
		public object ExecuteScalar()
		{
			using (IDataReader reader = ExecuteReader())
			{
				return reader.Read() ? reader.GetValue(0) : null;
			}
		}

		/// <summary>
		/// Reads the index statistics of a table, as SQLStatistics returns them.
		/// </summary>
		/// <param name="fUnique">0 for the unique indexes only, 1 for all of them.</param>
		public GarverexDataReader GetStatistics(string szOwner, string szTable, short fUnique)
		{
			OpenStatement();
			// A catalog call replaces whatever was prepared on the handle.
			preparedStatement = null;
			return ReadNestedRowset(stmtDriver.GetStatistics(hStmt, szOwner, szTable, fUnique));
		}

		/// <summary>
		/// Reads the parameters and result columns of a procedure, as SQLProcedureColumns returns them.
		/// </summary>
		public GarverexDataReader GetProcedureColumns(string szProcOwner, string szProcName, string szColumnName)
		{
			OpenStatement();
			preparedStatement = null;
			return ReadNestedRowset(stmtDriver.GetProcedureColumns(hStmt, szProcOwner, szProcName, szColumnName));
		}

		/// <summary>
		/// Loads a catalog result and returns a reader over it, ready to Read.
		/// </summary>
		internal GarverexDataReader ReadNestedRowset(CommandResult result)
		{
			result.Load();
			return new GarverexDataReader(result, connection);
		}

		/// <summary>
		/// Hands the result of the last execution to the reader once.
		/// </summary>
		internal CommandResult GetNextResultSet(GarverexDataReader reader)
		{
			CommandResult result = pendingResult;
			pendingResult = null;
			return result;
		}

		protected override void Dispose(bool disposing)
		{
			// Disconnecting frees the statements too, so only an open connection's handle is dropped.
			if (hStmt != IntPtr.Zero && connection != null && connection.State == ConnectionState.Open && connection.driver == stmtDriver)
				stmtDriver.DropStatementHandle(hStmt);
			hStmt = IntPtr.Zero;
			base.Dispose(disposing);
		}
	}
}
