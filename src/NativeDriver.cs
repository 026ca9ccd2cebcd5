/*
 * Connects to a tcACCESS host through the native ODBC library tcaodbc.dll and wraps the ODBC
 * handle lifecycle for the Garverex client. Open allocates the environment and connection handles
 * and connects, either by data source name or by a driver connection string. Commands then take a
 * statement handle from CreateStatementHandle and run either directly through SendQuery or as
 * Prepare, BindParameter and ExecuteStatement. Rows and results are read back with GetNextRow and
 * HasMoreResults. Nearly every native call is made while holding the driver's own mutex. Failures
 * are traced through the owning connection and thrown as GarverexException with a numeric code and
 * the driver error.
 */
using System;
using System.Runtime.InteropServices;
using System.Data;
using System.Text;

namespace Garverex.Data.GarverexClient
{
    /// <summary>
    /// Driver that calls the native tcACCESS ODBC library
    /// </summary>
    internal partial class NativeDriver : Driver
	{
		/// <summary>
		/// ODBC handle types: an environment handle must be allocated before a connection handle,
		/// and a connection handle before a statement handle. ConnectToServer and
		/// CreateStatementHandle follow that order.
		/// </summary>
		const short SQL_HANDLE_ENV = 1;
 		const short SQL_HANDLE_DBC = 2;
		const short SQL_HANDLE_STMT = 3;
		const short SQL_ATTR_ODBC_VERSION = 200;
		const ulong SQL_OV_ODBC3 = 3;

		/// <summary>
		/// SQL_NTS is written into a string parameter's length indicator to mark the value as
		/// null-terminated.
		/// </summary>
		const short SQL_IS_INTEGER = (-6);
		const short SQL_NTS = (-3);
		const short SQL_FETCH_LAST = 3;
		const short SQL_NULL_DATA = (-1);
		const short SQL_DATA_AT_EXEC = (-2);
		/*
		** SQLColAttributes defines
		*/
		const short SQL_COLUMN_COUNT = 0;
		const short SQL_COLUMN_NAME = 1;
		const short SQL_COLUMN_TYPE = 2;
		const short SQL_COLUMN_LENGTH = 3;
		const short SQL_COLUMN_PRECISION = 4; 
		const short SQL_COLUMN_SCALE = 5;
		const short SQL_COLUMN_DISPLAY_SIZE = 6;
		const short SQL_COLUMN_NULLABLE = 7;
		const short SQL_COLUMN_UNSIGNED = 8;
		const short SQL_COLUMN_MONEY = 9;
		const short SQL_COLUMN_UPDATABLE = 10;
		const short SQL_COLUMN_AUTO_INCREMENT = 11;
		const short SQL_COLUMN_CASE_SENSITIVE = 12;
		const short SQL_COLUMN_SEARCHABLE = 13;
		const short SQL_COLUMN_TYPE_NAME = 14;
		const short SQL_COLUMN_TABLE_NAME = 15;
		const short SQL_COLUMN_OWNER_NAME = 16;
		const short SQL_COLUMN_QUALIFIER_NAME = 17;
		const short SQL_COLUMN_LABEL = 18;

		/* 
		** Values associated with SQL_COLUMN_NULLABLE 
		*/
		const short SQL_NO_NULLS = 0;
		/// <summary>
		/// These are the nullability codes SQLDescribeParam returns. GetParameterMetaData clears
		/// NOT_NULL only for SQL_NULLABLE.
		/// </summary>
		const short SQL_NULLABLE	=	1;
		const short SQL_NULLABLE_UNKNOWN =	2;

		/*
		** Values associated with SQLBindParameter
		*/
		const short SQL_PARAM_TYPE_UNKNOWN		= 0;  /* NOT USED*/
		/// <summary>
		/// SQL_PARAM_INPUT is the only direction BindParameter passes, so every bound parameter is
		/// input-only.
		/// </summary>
		const short SQL_PARAM_INPUT				= 1;  
		const short SQL_PARAM_INPUT_OUTPUT		= 2;  /* NOT USED */
		const short SQL_RESULT_COL				= 3;  /* NOT USED */
		const short SQL_PARAM_OUTPUT			= 4;  /* NOT USED */
		const short SQL_RETURN_VALUE			= 5;  /* NOT USED */
		/*
		** Values for return code from SQLError, SQLPrepare, SQLExecute.
		*/
		const short SQL_SUCCESS				= 0;
		const short SQL_SUCCESS_WITH_INFO	= 1;
		const short SQL_NO_DATA				= 100;
		const short SQL_NO_DATA_FOUND		= 100;
		const short SQL_ERROR				= (-1);
		const short SQL_INVALID_HANDLE		= (-2);
		const short SQL_STILL_EXECUTING     = 2;
		const short SQL_NEED_DATA			= 99;
		/*
		** SQLFreeStmt defines.
		*/
		const short SQL_CLOSE			= 0;
		const short SQL_DROP			= 1;
		const short SQL_UNBIND			= 2;
		const short SQL_RESET_PARAMS 	= 3;
		/*
		** SQLTransact defines
		*/
		const short SQL_COMMIT      = 0;  
		const short SQL_ROLLBACK    = 1; 
		
		/// <summary>
		/// All imports load tcaodbc.dll. String arguments marked LPWStr are marshalled as UTF-16,
		/// and callers pass string.Length, a character count, as their length.
		/// </summary>
		[DllImport("tcaodbc.dll", EntryPoint = "SQLAllocHandle")]
        public static extern short SQLAllocHandle(short HandleType, System.IntPtr InputHandle, out System.IntPtr OutputHandle);

		[DllImport("tcaodbc.dll",  EntryPoint="SQLSetEnvAttr")]
        public static extern short SQLSetEnvAttr(System.IntPtr EnvironmentHandle, int attribute, System.IntPtr valuePtr, int stringLength);

		[DllImport("tcaodbc.dll", EntryPoint="SQLSetConnectAttr")]
		public static extern short SQLSetConnectAttr(System.IntPtr connectionHandle, int attribute, System.IntPtr valuePtr, int stringLength);

		/// <summary>
		/// Used when the connection string names a data source. Each of the three strings is
		/// followed by its own length argument.
		/// </summary>
		[DllImport("tcaodbc.dll", EntryPoint="SQLConnect")]
		public static extern short SQLConnect(IntPtr connectionHandle, [MarshalAs(UnmanagedType.LPWStr)] string serverName, 
			short nameLength1, [MarshalAs(UnmanagedType.LPWStr)] string userName, short nameLength2,
			[MarshalAs(UnmanagedType.LPWStr)] string authentication, short nameLength3);

		/// <summary>
		/// Used when no data source name is given. The input connection string must be complete,
		/// since ConnectToServer supplies no window handle for prompting.
		/// </summary>
		[DllImport("tcaodbc.dll", EntryPoint="SQLDriverConnect")]
		public static extern short SQLDriverConnect(System.IntPtr connectionHandle, System.IntPtr hwnd, [In][MarshalAs(UnmanagedType.LPWStr)] string szConnStrIn, 
			short cbConnStrIn, [MarshalAs(UnmanagedType.LPWStr)] string szConnStrOut, short cbConnStrOutMax, out short pcbConnStrOut, short fDriverCompletion);

		[DllImport("tcaodbc.dll", EntryPoint="SQLDisconnect")]
		public static extern short SQLDisconnect(IntPtr connectionHandle);

		[DllImport("tcaodbc.dll", EntryPoint="SQLFreeHandle")]
		public static extern short SQLFreeHandle(short handleType, IntPtr handle);

		[DllImport("tcaodbc.dll", EntryPoint="SQLFreeStmt")]
		public static extern short SQLFreeStmt(IntPtr StatementHandle, short fOption);

		[DllImport("tcaodbc.dll", EntryPoint="SQLPrepare")]
		[return: MarshalAs(UnmanagedType.U2)]
		public static extern short SQLPrepare(IntPtr StatementHandle, [MarshalAs(UnmanagedType.LPWStr)] string szSqlStr, int cbSqlStr);

		[DllImport("tcaodbc.dll", EntryPoint="SQLExecute")]
		public static extern short SQLExecute(IntPtr StatementHandle);

		[DllImport("tcaodbc.dll", EntryPoint="SQLRowCount")]
		public static extern short SQLRowCount(IntPtr StatementHandle, out Int32 pcrow);

		[DllImport("tcaodbc.dll", EntryPoint="SQLNumResultCols")]
		public static extern short SQLNumResultCols(IntPtr StatementHandle, out Int16 pccol);

        [DllImport("tcaodbc.dll", EntryPoint = "SQLNumParams")]
        public static extern short SQLNumParams(IntPtr StatementHandle, out Int16 pcpar);

        [DllImport("tcaodbc.dll", EntryPoint = "SQLGetStmtOption")]
        public static extern short SQLGetStmtOption(IntPtr StatementHandle, short fOption, out int pvParam);

        [DllImport("tcaodbc.dll", EntryPoint = "SQLSetStmtOption")]
        public static extern short SQLSetStmtOption(IntPtr StatementHandle, short fOption, int vParam);

		[DllImport("tcaodbc.dll", EntryPoint = "SQLGetConnectOption")]
		public static extern short SQLGetConnectOption(IntPtr ConnectionHandle, short fOption, out int pvParam);

		[DllImport("tcaodbc.dll", EntryPoint = "SQLSetConnectOption")]
		public static extern short SQLSetConnectOption(IntPtr ConnectionHandle, short fOption, int vParam);

		/// <summary>
		/// Same native entry point as the integer overload. The pointer is passed unchanged, so the
		/// memory it points to must stay valid for the duration of the call.
		/// </summary>
		[DllImport("tcaodbc.dll", EntryPoint = "SQLSetConnectOption")]
		public unsafe static extern short SQLSetConnectOption(IntPtr ConnectionHandle, short fOption, void* pParam);

		[DllImport("tcaodbc.dll", EntryPoint="SQLColAttributes")]
		public unsafe static extern short SQLColAttributes(IntPtr StatementHandle, 
																		short icol,
																		short fDescType,
																		void * rgbDesc,
																		short cbDescMax,
																		out short pcbDesc,
																		out Int32 pfDesc);
		[DllImport("tcaodbc.dll", EntryPoint="SQLDescribeParam")]
		public static extern short SQLDescribeParam(IntPtr StatementHandle,
																		short ipar,
																		out short pfSqlType,
																		out int pcbColDef,
																		out short pibScale,
																		out short pfNullable);

		[DllImport("tcaodbc.dll", EntryPoint="SQLFetch")]
		public static extern short SQLFetch(IntPtr StatementHandle);

		[DllImport("tcaodbc.dll", EntryPoint="SQLGetData")]
		public unsafe static extern short SQLGetData(IntPtr StatementHandle,
																	short icol,
																	short fCType,
																	void * rgbValue,
																	int cbValueMax,
																	out int pcbValue);

		[DllImport("tcaodbc.dll", EntryPoint="SQLMoreResults")]
		public static extern short SQLMoreResults(IntPtr StatementHandle);

		[DllImport("tcaodbc.dll", EntryPoint = "SQLGetCursorName")]
		public unsafe static extern short SQLGetCursorName(IntPtr StatementHandle,
																	void* szCursor,
																	short cbCursorMax,
																	out short pcbCursor);

		/// <summary>
		/// This pointer overload is the one the private BindParameter helpers call. The rgbValue
		/// and pcbValue addresses are kept by the driver and read again at execute time, so they
		/// must point to memory that does not move.
		/// </summary>
		[DllImport("tcaodbc.dll", EntryPoint = "SQLBindParameter")]
		public unsafe static extern short SQLBindParameter(IntPtr StatementHandle,
																	short ipar,
																	short fParamType,
																	short fCType,
																	short fSqlType,
																	int cbColDef,
																	short ibScale,
																	void* rgbValue,
																	int cbValueMax, 
																	int* pcbValue);

		[DllImport("tcaodbc.dll", EntryPoint = "SQLBindParameter")]
		[return: MarshalAs(UnmanagedType.U2)]
		public static extern short SQLBindParameter(IntPtr StatementHandle,
																	short ipar,
																	short fParamType,
																	short fCType,
																	short fSqlType,
																	int cbColDef,
																	short ibScale,
																	[In, MarshalAs(UnmanagedType.LPWStr)] string rgbValue,
																	int cbValueMax, 
																	out int pcbValue);

		/// <summary>
		/// Error text is written into caller-owned unmanaged buffers. GetError, GetDbcError and
		/// ConnectToServer allocate these buffers and free them after reading.
		/// </summary>
		[DllImport("tcaodbc.dll", EntryPoint="SQLError")]
		public unsafe static extern short SQLError(IntPtr EnvironmentHandle,
																	IntPtr ConnectionHandle,
																	IntPtr StatementHandle,
																	void * szSqlState,
																	out Int32 pfNativeError,
																	void * szErrorMsg,
																	short cbErrorMsgMax,
																	out short pcbErrorMsg);

		[DllImport("tcaodbc.dll", EntryPoint = "SQLStatistics")]
		public static extern short SQLStatistics(IntPtr StatementHandle,
																[MarshalAs(UnmanagedType.LPWStr)] string szTableQualifier,
																short cbTableQualifier,
																[MarshalAs(UnmanagedType.LPWStr)] string szTableOwner,
																short cbTableOwner,
																[MarshalAs(UnmanagedType.LPWStr)] string szTableName,
																short cbTableName,
																short fUnique,
																short fAccuracy);

		[DllImport("tcaodbc.dll", EntryPoint = "SQLTransact")]
		public static extern short SQLTransact(System.IntPtr EnvironmentHandle,
																System.IntPtr ConnectionHandle,
																short fType);
		/*
		* SQLProcedureColumns
		*/
		[DllImport("tcaodbc.dll", EntryPoint = "SQLProcedureColumns")]
        [return: MarshalAs(UnmanagedType.U2)]
        public static extern short SQLProcedureColumns(IntPtr StatementHandle,
																[MarshalAs(UnmanagedType.LPWStr)] string szProcQualifier,
																short cbProcQualifier,
																[MarshalAs(UnmanagedType.LPWStr)] string szProcOwner,
																short cbProcOwner,
																[MarshalAs(UnmanagedType.LPWStr)] string szProcName,
																short cbProcName,
																[MarshalAs(UnmanagedType.LPWStr)] string szColumnName,
																short cbColumnName);

		/// <summary>
		/// Both handles stay IntPtr.Zero until ConnectToServer fills them. CreateStatementHandle
		/// refuses to run while hDbc is zero, and every transaction and connection-option call uses
		/// these two fields.
		/// </summary>
		protected IntPtr hEnv = IntPtr.Zero;
		protected IntPtr hDbc = IntPtr.Zero;

        /// <summary>
        /// The mutex belongs to this driver instance, so it serializes native calls made through
        /// this driver only. Calls on other drivers are not blocked. A System.Threading.Mutex may
        /// be re-entered by the thread that owns it.
        /// </summary>
        internal System.Threading.Mutex mutex = new System.Threading.Mutex();
        /// <summary>
        /// Shared by every NativeDriver instance. Each constructor takes the current value and
        /// increments it, giving each driver a distinct sequence number for its trace id.
        /// </summary>
        internal static int StaticSeqNr = 0;
        internal int SeqNr;

		/// <summary>
		/// Creates a new driver for the given connection
		/// </summary>
        public NativeDriver(GarverexConnectionString settings, GarverexConnection connection)
            : base(settings)
		{
			// The driver starts closed; Open sets isOpen only after ConnectToServer returns
			// without throwing.
			this.isOpen = false;
            this.connection = connection;

            SeqNr = StaticSeqNr++;
            // The id is the sequence number padded to four digits. For example, SeqNr 7 gives
            // "Driver0007", and the first driver created gets "Driver0000".
            this.szId = String.Format("Driver{0:0000}", SeqNr);
			WriteTraceln("NativeDriver::NativeDriver - driver created: " + szId);
        }

        /// <summary>
        /// Reports that batched commands are not supported, so each command goes through its own
        /// prepare and execute.
        /// </summary>
        public override bool SupportsBatch { get { return false; } }

        public override void SetDatabase(string dbName)
        {
            Encoding.GetBytes(dbName);
        }

        public string GetString(Byte[] stringBuffer)
        {
            // A null buffer yields String.Empty instead of reaching the encoding.
            if (null == stringBuffer)
            {
                return String.Empty;
            }

            return encoding.GetString(stringBuffer);
        }

        public Byte[] GetBytes(string s)
        {
            return encoding.GetBytes(s);
        }

		/// <summary>
		/// Opens a new connection
		/// </summary>
		public override void Open()
		{
            // The base Open runs first and the native connect runs second. If ConnectToServer
            // throws, isOpen stays false.
            base.Open();
			WriteTraceln("NativeDriver::Open - connecting to tcACCESS Host...");
			// open d-base connection (boot)
			this.ConnectToServer();

			WriteTraceln("NativeDriver::Open - connected to tcACCESS Host");
			this.isOpen = true;
		}

		/// <summary>
		/// Close an opened connection
		/// </summary>
		public override void Close()
		{
			// The native disconnect runs before base.Close. DisConnectFromServer does nothing
			// unless the owning connection still reports ConnectionState.Open.
			this.DisConnectFromServer();
            base.Close();
		}


		public override void ReadParameterMetadata(IntPtr hStmt, int count, ref GarverexField[] fields)
		{
			// init struct
			fields = new GarverexField[count];
			
			// ODBC numbers parameters from 1, so array slot c describes parameter c+1. A failure
			// on any parameter propagates and ends the loop.
			for(int c=0; c<count; c++)
			{
				try
				{
					fields[c] = this.GetParameterMetaData(hStmt, (short)(c+1));
				}
				catch (GarverexException tcae)
				{
					throw tcae;
				}
			}
		}

		private GarverexField GetParameterMetaData(IntPtr hStmt, short sParam)
		{
            
            GarverexField col = new GarverexField();
			// Starting from SQL_ERROR means any path that skips the native call is treated as a
			// failure.
			short nRet = SQL_ERROR;
			short sSqlType = 0;
			short sScale = 0;
			short sNullable = 0;
			int nSize = 0;

            mutex.WaitOne();
            try
            {
                // The call returns the SQL type, column size, scale and nullability of the 1-based
                // parameter sParam.
                nRet = SQLDescribeParam(hStmt, sParam, out sSqlType, out nSize, out sScale, out sNullable);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			// Only SQL_SUCCESS is accepted; SQL_SUCCESS_WITH_INFO also raises code 2043.
			if(nRet != SQL_SUCCESS)
			{
				GarverexError er = TraceError("NativeDriver::GetParameterMetaData - Failure describing parameter (SQLDescribeParam).", hStmt);
				throw new GarverexException("Unable to describe parameter (SQLDescribeParam failed).",
													2043, er);
			}

			// The native SQL type code is cast straight to GarverexType, and the matching
			// GarverexDbType is then derived from it by GetFromGarverexType.
			col.garverexType		= (GarverexType) sSqlType;
			col.garverexDbType	= this.GetFromGarverexType((GarverexType) sSqlType);
			col.ColumnLength = nSize;
			col.Precision	= (byte) nSize;
			col.Scale		= (byte) sScale;
			// Only the value SQL_NULLABLE leaves the flags at 0. For example, an sNullable of
			// SQL_NULLABLE_UNKNOWN (2) sets NOT_NULL, just as SQL_NO_NULLS (0) does.
			ColumnFlags flags = 0;
			// if not SQL_NULLABLE or SQL_NULLABLE_UNKNOWN set not null flag
			if(sNullable != SQL_NULLABLE)
                flags |= ColumnFlags.NOT_NULL;
			col.Flags		= flags;

			return col;
		}

		private GarverexDbType GetFromGarverexType(GarverexType tcatype)
		{
			// Any type code the switch does not list falls through to String.
			GarverexDbType dbtype = GarverexDbType.String;
			switch(tcatype)
			{
				case GarverexType.SQL_BINARY:
					dbtype = GarverexDbType.Byte;
					break;
				case GarverexType.SQL_LONGVARCHAR:
					dbtype = GarverexDbType.String;
					break;
				case GarverexType.SQL_CHAR:
					dbtype = GarverexDbType.String;
					break;
				case GarverexType.SQL_DECIMAL:
					dbtype = GarverexDbType.Decimal;
					break;
				case GarverexType.SQL_INTEGER:
					dbtype = GarverexDbType.Int32;
					break;
				case GarverexType.SQL_SMALLINT:
					dbtype = GarverexDbType.Int16;
					break;
				case GarverexType.SQL_FLOAT:
					dbtype = GarverexDbType.Float;
					break;
				// SQL_REAL maps to Decimal rather than to Float, and SQL_FLOAT maps to Float.
				case GarverexType.SQL_REAL:
					dbtype = GarverexDbType.Decimal;
					break;
				case GarverexType.SQL_DOUBLE:
					dbtype = GarverexDbType.Double;
					break;
				case GarverexType.SQL_DATE:
					dbtype = GarverexDbType.Date;
					break;
				case GarverexType.SQL_TIME:
					dbtype = GarverexDbType.Time;
					break;
				case GarverexType.SQL_TIMESTAMP:
					dbtype = GarverexDbType.Timestamp;
					break;
				case GarverexType.SQL_VARCHAR:
					dbtype = GarverexDbType.String;
					break;
				case GarverexType.SQL_TYPE_DATE:
					dbtype = GarverexDbType.Date;
					break;
				case GarverexType.SQL_TYPE_TIME:
					dbtype = GarverexDbType.Time;
					break;
				case GarverexType.SQL_TYPE_TIMESTAMP:
					dbtype = GarverexDbType.Timestamp;
					break;
			}
			return dbtype;
		}

		public override void ReadFieldMetadata(IntPtr hStmt, int count, ref GarverexField[] fields)
		{
			// init struct
			fields = new GarverexField[count];
			
			// Works the same way as ReadParameterMetadata: result columns are numbered from 1, so
			// slot c holds column c+1.
			for(int c=0; c<count; c++)
			{
				try
				{
					fields[c] = this.GetFieldMetaData(hStmt, (short)(c+1));
				}
				catch (GarverexException tcae)
				{
					throw tcae;
				}
			}
		}

        /// <summary>
        /// Managed Write String function
        /// </summary>
        /// <param name="szMsg">string value to write</param>
        internal void WriteTrace(string szMsg)
        {
            // Tracing is skipped when the driver has no owning connection.
            if( null != connection ) connection.WriteTrace(szMsg);
        }

        /// <summary>
        /// Managed Write String function
        /// </summary>
        /// <param name="szMsg">string value to write</param>
        internal void WriteTrace(string szMsg, bool bWriteTimeStamp)
        {
            if (null != connection) connection.WriteTrace(szMsg, bWriteTimeStamp);
        }

        /// <summary>
        /// Managed Write String with newline line function
        /// </summary>
        /// <param name="szMsg">string value to write</param>
        internal void WriteTraceln(string szMsg)
        {
            if (null != connection) connection.WriteTraceln(szMsg);
        }

        /// <summary>
        /// Utility function to trace the error returned from the a statement handle
        /// </summary>
        /// <param name="szMessage">The user message to log</param>
        /// <param name="hStmt">the statement handle to read the next error from</param>
        /// <returns>the error received from the driver</returns>
        internal GarverexError TraceError(string szMessage, IntPtr hStmt)
        {
            // GetError throws code 2050 when SQLError itself fails, so TraceError can throw before
            // it writes anything.
            GarverexError error = GetError(hStmt);

            string szErrInfo = String.Empty;

            if (null != error)
            {
                // For example, an error with Level "L", Code 42 and Message "m" gives the cause
                // text "[L][42] : m".
                szErrInfo = String.Format("[{0}][{1:D}] : {2}", error.Level, error.Code, error.Message);                
            }

            // The caller's message is always traced. The cause line follows it only when an error
            // was obtained.
            WriteTraceln(szMessage);
            if (szErrInfo.Length != 0)
            {
                WriteTraceln(" cause:" + szErrInfo);
            }

            return error;
        }

        internal GarverexError TraceDbcError(string szMessage)
        {
            // Reads the error from the environment handle alone, with no connection or statement
            // handle.
            GarverexError error = GetDbcError();

            string szErrInfo = String.Empty;

            if (null != error)
            {
                szErrInfo = String.Format("[{0}][{1:D}] : {2}", error.Level, error.Code, error.Message);
            }

            WriteTraceln(szMessage);

            if (szErrInfo.Length != 0)
            {
                WriteTraceln(" cause: " + szErrInfo);
            }

            return error;
        }

        
        /// <summary>
		/// Opens a connection to the tcHOST server and connects to the database
		/// </summary>
		internal unsafe void ConnectToServer()
		{
			// Holds each native result in turn; any value other than SQL_SUCCESS after an
			// allocation stops the connect.
			short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // The environment handle is allocated with no parent handle and stored straight
                // into the hEnv field.
                sRet = SQLAllocHandle(SQL_HANDLE_ENV, IntPtr.Zero, out this.hEnv);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			// Failure here throws code 2000, and no handle is freed.
			if(sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::ConnectToServer - Failure allocating environment handle.",
																									IntPtr.Zero);
				throw new GarverexException("Unable to open connection (Failure allocating environment handle).", 
																	2000, error);
			}

			string szTmp = string.Format("NativeDriver::ConnectToServer got hEnv = 0x{0:X}",(ulong)this.hEnv );
			WriteTraceln(szTmp);

            mutex.WaitOne();
            try
            {
                // The connection handle is allocated under the environment just obtained and
                // stored in hDbc.
                sRet = SQLAllocHandle(SQL_HANDLE_DBC, this.hEnv, out this.hDbc);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			if(sRet != SQL_SUCCESS)
			{
				// The buffers are 7 bytes for the SQL state and 501 bytes for the message, while
				// SQLError is given a maximum of 500. Both buffers are freed on each branch below
				// before the throw.
				IntPtr pError = Marshal.AllocHGlobal(7);		// SQL State
				IntPtr pErrMsg = Marshal.AllocHGlobal(501);		// Error String
				void * szError = pError.ToPointer();
				void * szErrMsg = pErrMsg.ToPointer();
				Int32 nError = 0;
				Int16 nErrMsg = 0;
				Int16 nRet = 0;

                mutex.WaitOne();
                try
                {
                    // Only the environment handle is passed, since no usable connection handle
                    // exists at this point.
                    nRet = SQLError(this.hEnv, IntPtr.Zero, IntPtr.Zero, szError, out nError, szErrMsg, 500, out nErrMsg);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }

				// When SQLError returns SQL_SUCCESS or SQL_NO_DATA, its text goes into exception
				// 2002. Any other return code gives exception 2050 with no driver text.
				if(nRet == SQL_SUCCESS || nRet == SQL_NO_DATA)
				{
					// The message is read as single-byte, null-terminated text.
					string szErr = new string ((sbyte*)szErrMsg);
					// The "[ODBC Driver]" prefix is removed from the message before it is traced
					// and thrown.
					szErr = szErr.Replace("[ODBC Driver]", "");
					Marshal.FreeHGlobal(pError);
					Marshal.FreeHGlobal(pErrMsg);
					WriteTraceln("NativeDriver::ConnectToServer - Failure allocating database connection handle.");
					WriteTraceln(" cause: " + szErr);
					throw new GarverexException("Unable to open connection (Failure allocating database connection handle) [" + szErr + "].",
																		2002);
				}
				else
				{
					Marshal.FreeHGlobal(pError);
					Marshal.FreeHGlobal(pErrMsg);
					WriteTraceln("NativeDriver::GetError - Failure getting error information.");
					throw new GarverexException("Unable to receive SQL error (Failure while SQLError).", 
																		2050);
				}
			}
			
            szTmp = string.Format("NativeDriver::ConnectToServer got hDbc = 0x{0:X}",(ulong)this.hDbc );
			WriteTraceln(szTmp);

			// The user id, password and data source name are read from the settings passed to the
			// constructor.
			string szUser = connectionString.UserId;
			string szPassword = connectionString.Password;
			string szDsn = connectionString.DataSourceName;

			// A non-empty data source name selects SQLConnect with the separate credentials. An
			// empty one selects SQLDriverConnect with the full connection string.
			if(szDsn.Length > 0)
			{
                mutex.WaitOne();
                try
                {
                    // Each length is a character count; for example, a user id "abc" is passed as
                    // 3.
                    sRet = SQLConnect(this.hDbc, szDsn, (short)szDsn.Length, szUser, (short)szUser.Length, szPassword, (short)szPassword.Length);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }

				// SQLConnect must return exactly SQL_SUCCESS here. SQL_SUCCESS_WITH_INFO also
				// throws code 2005, unlike in the SQLDriverConnect branch.
				if(sRet != SQL_SUCCESS)
				{
					GarverexError error = TraceError("NativeDriver::ConnectToServer - Failure connecting to tcACCESS host (SQLConnect).",
																											IntPtr.Zero);
					// The handles are freed here, since DisConnectFromServer frees them only for an open connection.
					SQLFreeHandle(SQL_HANDLE_DBC, this.hDbc);
					SQLFreeHandle(SQL_HANDLE_ENV, this.hEnv);
					throw new GarverexException("Unable to open connection (SQLConnect failed).", 
																		2005, error);
				}
			}
			else
			{
				// The connection string is rebuilt from the settings, and the fixed DRIVER, Index
				// and HostConnection keywords are placed in front of it.
				string szConnStrIn = connectionString.GetConnectionString(true);
				
				szConnStrIn = "DRIVER={HUHU};Index=Yes;HostConnection=Config;" + szConnStrIn;
				string szConnStrOut = "";
				short pcbConnStrOut = 0;

                mutex.WaitOne();
                try
                {
                    // The output connection string is empty with a capacity of 0, so no completed
                    // string is returned. The last argument, 1, is the driver-completion mode, and
                    // no window handle is given. A driver that reports the string as truncated
                    // returns SQL_SUCCESS_WITH_INFO, and the connection is made all the same.
                    sRet = SQLDriverConnect(this.hDbc, IntPtr.Zero, szConnStrIn, (short)szConnStrIn.Length,
                                                                                 szConnStrOut, (short)szConnStrOut.Length,
                                                                                 out pcbConnStrOut, 1);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }

				// Both SQL_SUCCESS and SQL_SUCCESS_WITH_INFO count as connected; any other result
				// throws code 2006.
				if(sRet != SQL_SUCCESS && sRet != SQL_SUCCESS_WITH_INFO)
				{
					GarverexError error = TraceError("NativeDriver::ConnectToServer - Failure connecting to tcACCESS host (SQLDriverConnect).",
																											IntPtr.Zero);
					// The handles are freed here, since DisConnectFromServer frees them only for an open connection.
					SQLFreeHandle(SQL_HANDLE_DBC, this.hDbc);
					SQLFreeHandle(SQL_HANDLE_ENV, this.hEnv);
					throw new GarverexException("Unable to open connection (SQLDriverConnect failed).", 
																		2006, error);
				}
			}
			
		}

		/// <summary>
		/// Closes an opend connection to the database
		/// </summary>
		internal void DisConnectFromServer()
		{
			// Nothing is released unless the connection reports Open. The handle fields are not
			// reset afterwards.
			if(this.connection.State == ConnectionState.Open)
			{
				short sRet = SQL_ERROR;

                mutex.WaitOne();
                try
                {
                    // The order is disconnect, then free the connection handle, then free the
                    // environment handle. A failure at any step throws codes 2007, 2003 or 2004
                    // and leaves the later handles allocated. The finally block still releases the
                    // mutex.
                    sRet = SQLDisconnect(this.hDbc);
                    if (sRet != SQL_SUCCESS)
                    {
                        GarverexError error = TraceError("NativeDriver::DisConnectFromServer - Failure disconnecting from tcACCESS host (SQLDisConnect).",
                                                                                                                IntPtr.Zero);
                        throw new GarverexException("Unable to close connection (SQLDisConnect failed).",
                                                                            2007, error);
                    }

                    // The connection handle must be freed before its parent environment handle.
                    sRet = SQLFreeHandle(SQL_HANDLE_DBC, this.hDbc);
                    if (sRet != SQL_SUCCESS)
                    {
                        GarverexError error = TraceError("NativeDriver::DisConnectFromServer - Failure freeing database connection handle.",
                                                                                                                IntPtr.Zero);
                        throw new GarverexException("Unable to close connection (Failure freeing database connection handle).",
                                                                            2003, error);
                    }

                    sRet = SQLFreeHandle(SQL_HANDLE_ENV, this.hEnv);
                    if (sRet != SQL_SUCCESS)
                    {
                        GarverexError error = TraceError("NativeDriver::DisConnectFromServer - Failure freeing environment handle.",
                                                                                                                IntPtr.Zero);
                        throw new GarverexException("Unable to close connection (Failure freeing environment handle).",
                                                                            2004, error);
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
			}
		}			
		
		/// <summary>
		/// Reads the next row from the result
		/// </summary>
        /// <param name="hStmt">The statement handle to use</param>
		/// <returns></returns>
		public override bool GetNextRow(IntPtr hStmt)
		{
            // Each call advances the cursor of hStmt by one row; the column values are read
            // separately.
            short sRet = SQL_ERROR;
            mutex.WaitOne();
            try
            {
                sRet = SQLFetch(hStmt);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
            // Three codes are accepted: SQL_SUCCESS, SQL_SUCCESS_WITH_INFO and SQL_NO_DATA. Any
            // other code throws code 2022.
            if (sRet != SQL_SUCCESS && sRet != SQL_SUCCESS_WITH_INFO && sRet != SQL_NO_DATA)
			{
				GarverexError error = this.TraceError("NativeDriver::GetNextRow - Failure fetching next data row.", hStmt);
				throw new GarverexException("Unable to fetch next data row (Failure while SQLFetch).",
																	2022, error);
			}

			// SQL_SUCCESS and SQL_SUCCESS_WITH_INFO report a row, the latter with a warning.
			// SQL_NO_DATA returns false without tracing, and other failures throw 2022.
			return (sRet == SQL_SUCCESS || sRet == SQL_SUCCESS_WITH_INFO);
		}

        /// <summary>
        /// Checks if there are more results available
        /// </summary>
        /// <param name="hStmt">The statement handle to use</param>
        /// <returns></returns>
        public override bool HasMoreResults(IntPtr hStmt)
        {
            // Moves hStmt to its next result set if there is one; the current one is discarded.
            short sRet = SQL_ERROR;
            mutex.WaitOne();
            try
            {
                sRet = SQLMoreResults(hStmt);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            // SQL_SUCCESS and SQL_NO_DATA are expected and not traced. Any other code,
            // SQL_SUCCESS_WITH_INFO included, is traced but not thrown.
            switch (sRet)
            {
                case SQL_SUCCESS:
                    break;

                case SQL_NO_DATA:
                    break;

                default:
                    TraceError("NativeDriver::HasMoreResults - Failure retrieving info.", hStmt);
                    break;
            }

            // Only SQL_SUCCESS reports true. SQL_NO_DATA, a warning or an error all return false.
            return (sRet == SQL_SUCCESS);
        }

		/// <summary>
		/// Gets the number of columns in the result
		/// </summary>
        /// <param name="hStmt">The statement handle to use</param>
		/// <returns>the number of columns</returns>
        public override short GetColCount(IntPtr hStmt)
		{
			// After a successful call, sCount holds the value reported by SQLNumResultCols.
			short sCount = 0;
            short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                sRet = SQLNumResultCols(hStmt, out sCount);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			// Any result other than SQL_SUCCESS throws code 2011; no column count is returned.
			if(sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::GetColCount - Failure retrieving number of columns (SQLNumResultCols).",
																												hStmt);
				throw new GarverexException("Unable to retrieve column count (Failure while SQLNumResultCols).",
																				2011, error);
			}

			// The count is traced on every successful call, including the one Prepare makes only
			// for tracing.
			WriteTraceln("NativeDriver::GetColCount - columns in result: " + sCount);
			return sCount;
		}

		/// <summary>
		/// Gets the number of rows in the result
		/// </summary>
        /// <param name="hStmt">The statement handle to use</param>
		/// <returns>the number of rows</returns>
        public override int GetRowCount(IntPtr hStmt)
		{
			int nCount = 0;
            short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // The count is whatever SQLRowCount reports for the last statement executed on
                // hStmt.
                sRet = SQLRowCount(hStmt, out nCount);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			// The row count is received as a 32-bit integer.
			if(sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::GetRowCount - Failure retrieving row count (SQLRowCount).", hStmt);
				throw new GarverexException("Unable to retrieve row count (Failure while SQLRowCount).",
																	2010, error);
			}

			WriteTraceln("NativeDriver::GetRowCount - rows in result: " + nCount);
			return nCount;
		}

		//
		// Gets the parameters count of a statement handle to use
		//
		// return value:
		// parameters count
		//
        public override short GetParamCount(IntPtr hStmt)
		{
			// The count comes from SQLNumParams. Prepare uses it to size the parameter array and
			// to check the supplied parameter names against it.
			short sCount = 0;
            short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // Reports the number of parameter markers in the statement prepared on hStmt;
                // failure throws code 2012.
                sRet = SQLNumParams(hStmt, out sCount);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			if(sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::GetParamCount - Failure retrieving parameter count (SQLNumParams).", hStmt);
				throw new GarverexException("Unable to retrieve parameter count (Failure while SQLNumParams).",
																	2012, error);
			}

			WriteTraceln("NativeDriver::GetParamCount - parameter in statement: " + sCount);
			return sCount;
		}

        public override void GetStmtOption(IntPtr hStmt, short sOption, out int nValue)
        {			
            // The call arguments are traced before the native call, so a failing call still leaves
            // its inputs in the trace.
            string szTmp = string.Format("NativeDriver::GetStmtOption({0}, {1})", hStmt, sOption);
			WriteTraceln(szTmp);
            short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // nValue is an out parameter, so it holds whatever SQLGetStmtOption wrote, even
                // when the call fails and the method throws 2013.
                sRet = SQLGetStmtOption(hStmt, sOption, out nValue);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			if(sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::GetStmtOption - Failure getting statement option (SQLGetStmtOption).", hStmt);
				throw new GarverexException("Unable to get statement options (Failure while SQLGetStmtOption).",
														2013, error);
			}			
            WriteTraceln("NativeDriver::GetStmtOption returns " + nValue);
        }

        public override void SetStmtOption(IntPtr hStmt, short sOption, int nValue)
        {			
            // The handle, option and value are traced before setting; any result other than
            // SQL_SUCCESS throws code 2014.
            string szTmp = string.Format("NativeDriver::SetStmtOption({0}, {1}, {2})", hStmt, sOption, nValue);
			WriteTraceln(szTmp);
            short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                sRet = SQLSetStmtOption(hStmt, sOption, nValue);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			if(sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::SetStmtOption - Failure setting statement option (SQLSetStmtOption).", hStmt);
				throw new GarverexException("Unable to set statement options (Failure while SQLSetStmtOption).",
														2014, error);
			}			
        }

		public override void GetConnectionOption(short sOption, out int nValue)
		{
			// Connection options always act on this driver's hDbc, so the connection must have
			// been opened first.
			string szTmp = string.Format("NativeDriver::GetConnectionOption({0}, {1})", hDbc, sOption);
			WriteTraceln(szTmp);
			short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // Only SQL_SUCCESS is accepted; any other result throws code 2017.
                sRet = SQLGetConnectOption(hDbc, sOption, out nValue);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			if(sRet != SQL_SUCCESS)
			{
				// The statement handle given is IntPtr.Zero, so the error is read through the
				// environment and connection handles.
				GarverexError error = TraceError("NativeDriver::GetConnectionOption - Failure getting statement option (SQLGetConnectOption).", IntPtr.Zero);
				throw new GarverexException("Unable to get statement options (Failure while SQLGetConnectOption).",
														2017, error);
			}			
			WriteTraceln("NativeDriver::GetConnectionOption returns " + nValue);
		}
        
        public override void SetConnectionOption(short sOption, int nValue)
        {			
            string szTmp = string.Format("NativeDriver::SetConnectionOption({0}, {1}, {2})", hDbc, sOption, nValue);
			WriteTraceln(szTmp);
            short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // Integer-valued options are passed directly as vParam. Any result other than
                // SQL_SUCCESS throws code 2018.
                sRet = SQLSetConnectOption(hDbc, sOption, nValue);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			if(sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::SetConnectionOption - Failure setting connection option (SQLSetConnectOption).", IntPtr.Zero);
				throw new GarverexException("Unable to set connection option (Failure while SQLSetConnectOption).",
														2018, error);
			}			
        }

        /// <summary>
        /// For options whose value is given by address rather than as an integer. The failure code
        /// is 2018, the same as the integer overload.
        /// </summary>
        public override unsafe void SetConnectionOption(short sOption, void* pValue)
        {			
            string szTmp = string.Format("NativeDriver::SetConnectionOption({0}, {1}, void*)", hDbc, sOption);
			WriteTraceln(szTmp);
            short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // Calls the pointer overload of the SQLSetConnectOption import.
                sRet = SQLSetConnectOption(hDbc, sOption, pValue);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			if(sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::SetConnectionOption - Failure setting connection option (SQLSetConnectOption).", IntPtr.Zero);
				throw new GarverexException("Unable to set connection option (Failure while SQLSetConnectOption).",
														2018, error);
			}			
        }

		/// <summary>
		/// Creates an command handle.
		/// </summary>
		/// <returns>A new statement handle</returns>
        public override IntPtr CreateStatementHandle()
		{
			IntPtr hStmt = IntPtr.Zero;
			short sRet = SQL_ERROR;

			// A zero hDbc means the connection was never opened or its connection handle could not
			// be allocated; this throws code 2100.
			if(this.hDbc != IntPtr.Zero)
			{
				// When hDbc is set but the connection does not report Open, nothing is allocated.
				// IntPtr.Zero is returned without an exception.
				if(this.connection.State == ConnectionState.Open)
				{
                    mutex.WaitOne();
                    try
                    {
                        sRet = SQLAllocHandle(SQL_HANDLE_STMT, this.hDbc, out hStmt);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }

					if(sRet != SQL_SUCCESS)
					{
						GarverexError error = TraceError("NativeDriver::CreateStatementHandle - Failure creating statement handle (SQLAllocHandle).", IntPtr.Zero);
								throw new GarverexException("Unable to create statement handle (SQLAllocHandle failed).",
										2100, error);
					}
				}
			}							
			else
			{
				WriteTraceln("NativeDriver::CreateStatementHandle - Unable to create statement handle (given DBC handle is NULL)");
				throw new GarverexException("Unable to create statement handle (given DBC handle is NULL).",
					2100);
			}

			// The handle is traced in hexadecimal after its conversion to ulong, which is also
			// done for IntPtr.Zero.
			string szTmp = string.Format("NativeDriver::CreateStatementHandle - created statement handle 0x{0:X}",(ulong)hStmt );
			WriteTraceln(szTmp);
			return hStmt;
		}

		/// <summary>
		/// Close the cursor and discard all pending results
		/// </summary>
        /// <param name="hStmt">The statement handle to use</param>
        public override void CloseStatementHandle(IntPtr hStmt)
		{
			// A zero handle is ignored, so the call may be repeated on a handle that was never
			// created.
			if(hStmt != IntPtr.Zero)
			{
				string szTmp = string.Format("NativeDriver::CloseStatementHandle - closing statement handle 0x{0:X}",(ulong)hStmt );
				WriteTraceln(szTmp);
				short sRet = SQL_ERROR;

                mutex.WaitOne();
                try
                {
                    // SQL_CLOSE ends the cursor and discards pending results, but the handle stays
                    // allocated. This lets ExecuteStatement reuse it.
                    sRet = SQLFreeStmt(hStmt, SQL_CLOSE);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }

				if(sRet != SQL_SUCCESS)
				{
					GarverexError error = TraceError("NativeDriver::CloseStatementHandle - Failure closing statement handle (SQLFreeStmt with SQL_CLOSE).",
																													hStmt);
					throw new GarverexException("Unable to close statement handle (SQLFreeStmt with SQL_CLOSE).",
															2001, error);
				}
			}
		}

		/// <summary>
		/// Release allocated statment handle resources
		/// </summary>
		/// <param name="hStmt">the statment to drop</param>
        public override void DropStatementHandle(IntPtr hStmt)
		{
			// A zero handle is skipped. After a successful drop, the handle value held by the
			// caller must no longer be passed to native calls.
			if(hStmt != IntPtr.Zero)
			{
				string szTmp = string.Format("NativeDriver::DropStatementHandle - dropping statement handle 0x{0:X}",(ulong)hStmt );
				WriteTraceln(szTmp);
				short sRet = SQL_ERROR;

                mutex.WaitOne();
                try
                {
                    // SQL_DROP frees the statement handle; failure throws code 2002.
                    sRet = SQLFreeStmt(hStmt, SQL_DROP);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }

				if(sRet != SQL_SUCCESS)
				{
					GarverexError error = TraceError("NativeDriver::DropStatementHandle - Failure dropping statement handle (SQLFreeStmt with SQL_DROP).",
																												hStmt);
					throw new GarverexException("Unable to drop statement handle.", 
														2002, error);
				}

				hStmt = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Executes a command against the database.
		/// </summary>
		/// <param name="hStmt">the statement handle / statement context to use</param>
		/// <param name="szCmd">the string of the command to accomplish</param>
		/// <returns>a result reference object</returns>
        public override CommandResult SendQuery(IntPtr hStmt, string szCmd)
		{
			// The full command text is traced with the statement handle.
			string szTmp = string.Format("NativeDriver::SendQuery({0}) for statement 0x{1:X}", szCmd, (ulong)hStmt);
			WriteTraceln(szTmp);
			CommandResult result = null;
			short sRet = SQL_ERROR;	

            // Prepare and execute run under one hold of the mutex, so no other native call through
            // this driver can come between them. A throw inside the try block still releases the
            // mutex.
            mutex.WaitOne();
            try
            {
                // The length is szCmd.Length in UTF-16 characters; a command "SELECT 1" is passed
                // as 8. Any result but SQL_SUCCESS throws code 2020.
                sRet = SQLPrepare(hStmt, szCmd, szCmd.Length);

                if (sRet != SQL_SUCCESS)
                {
                    GarverexError error = TraceError("NativeDriver::SendQuery - Failure sending query (SQLPrepare).", hStmt);
                    throw new GarverexException("Unable to send query (Failure while SQLPrepare).",
                            2020, error);
                }
                szTmp = string.Format("NativeDriver::SendQuery - prepared statement 0x{0:X}", (ulong)hStmt);
                WriteTraceln(szTmp);

                // SQL_NEED_DATA, SQL_STILL_EXECUTING and errors all reach the default branch and
                // throw 2021.
                sRet = SQLExecute(hStmt);
                switch (sRet)
                {
                    // SQL_NO_DATA counts as success here, for statements that affect no rows, and
                    // so does SQL_SUCCESS_WITH_INFO, for statements that succeed with a notice.
                    // Every other code is traced and thrown as 2021.
                    case SQL_SUCCESS:
                    case SQL_SUCCESS_WITH_INFO:
                    case SQL_NO_DATA:
                        szTmp = string.Format("NativeDriver::SendQuery - executed statement 0x{0:X}", (ulong)hStmt);
                        WriteTraceln(szTmp);
                        break;

                    default:
                        GarverexError error = TraceError("NativeDriver::SendQuery - Failure sending query (SQLExecute).", hStmt);
                        throw new GarverexException("Unable to send query (Failure while SQLExecute).",
                                2021, error);
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			// The result wraps the same statement handle, so rows are read afterwards from hStmt
			// itself.
			result = new CommandResult(connection, hStmt, false);
			
			WriteTraceln("NativeDriver::SendQuery - returning CommandResult");
			return result;
		}

		/// <summary>
		/// The bind size nSize is used both as the column size and as the buffer length, and the
		/// scale is always 0.
		/// </summary>
		private unsafe short BindParameter(IntPtr hStmt, short sCol, short bInOut, short nCTyp, short nSqlTyp,
			void * pParam, int nSize, int* pnValue)
		{
			short sRet = SQL_ERROR;
			
            mutex.WaitOne();
            try
            {
                // The mutex is held only for the bind itself; the result code is returned without
                // any check here.
                sRet = SQLBindParameter(hStmt, sCol, bInOut, nCTyp, nSqlTyp, nSize, 0, pParam, nSize, pnValue);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
			
			return sRet;
		}

		/// <summary>
		/// This overload takes separate precision and scale for the column definition and uses
		/// nSize only as the buffer length.
		/// </summary>
		private unsafe short BindParameter(IntPtr hStmt, short sCol, short bInOut, short nCTyp, short nSqlTyp,
			void * pParam, short precision, short scale, int nSize, int* pnValue)
		{
			short sRet = SQL_ERROR;
			
            mutex.WaitOne();
            try
            {
                // Precision goes into the column-size argument and scale into the decimal-digits
                // argument.
                sRet = SQLBindParameter(hStmt, sCol, bInOut, nCTyp, nSqlTyp, precision, scale, pParam, nSize, pnValue);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

			return sRet;
		}

		/// <summary>
		/// Binds parameter sParam of hStmt using the memory the GarverexParameter already owns.
		/// pVoid holds the value and pnSize holds its length indicator. The GarverexDbType selects
		/// the native type codes and the byte size. The branch binds only when the runtime type of
		/// Value fits that GarverexDbType. When bRebindNeeded is false, only the length indicator
		/// is rewritten, and the earlier bind to the same addresses is reused.
		/// </summary>
		public override unsafe short BindParameter(IntPtr hStmt, short sParam, GarverexField Field, GarverexParameter Parameter)
		{
			string szTmp = string.Format("NativeDriver::BindParameter(Type of object: {0}, Type to bind as: {1})",
				Parameter.Value.GetType(), Parameter.GarverexDbType.ToString());
			WriteTraceln(szTmp);
			// sRet starts as SQL_SUCCESS, so a matching type with no rebind needed passes the bind
			// check below.
			short sRet = SQL_SUCCESS;
			// result stays false when no branch matches the GarverexDbType or the runtime type of
			// Value; that case throws code 2040 below.
			bool result = false;

			if(Parameter.GarverexDbType == GarverexDbType.String)
			{
				if(Parameter.Value is string)
				{
					result = true;
					// For strings the length indicator is set to SQL_NTS, which marks the value as
					// null-terminated. The native driver reads it at execute time, so it lives in the
					// parameter's unmanaged memory.
					*Parameter.pnSize = SQL_NTS;
					// rebind statement but not when executing same statement with only different parameters
					if(Parameter.bRebindNeeded)
						sRet = BindParameter(hStmt, sParam, SQL_PARAM_INPUT, 1, 1,
							Parameter.pVoid, Parameter.Size, Parameter.pnSize);
				}
			}
			else if(Parameter.GarverexDbType == GarverexDbType.Int32)
			{
				if(Parameter.Value is System.Int32)
				{
					result = true;
					// An Int32 is bound with a length of sizeof(int), which is 4 bytes; the same
					// value is written to the indicator and passed as the buffer length.
					int count = sizeof(int);
					*Parameter.pnSize = count;
					// rebind statement but not when executing same statement with only different parameters
					if(Parameter.bRebindNeeded)
						sRet = BindParameter(hStmt, sParam, SQL_PARAM_INPUT, 4, 4,
							Parameter.pVoid, count, Parameter.pnSize);
				}
			}
			else if(Parameter.GarverexDbType == GarverexDbType.Int16)
			{
				if(Parameter.Value is System.Int16)
				{
					result = true;
					// An Int16 is bound with sizeof(Int16), which is 2 bytes.
					int count = sizeof(Int16);
					*Parameter.pnSize = count;
					// rebind statement but not when executing same statement with only different parameters
					if(Parameter.bRebindNeeded)
						sRet = BindParameter(hStmt, sParam, SQL_PARAM_INPUT, 5, 5,
							Parameter.pVoid, count, Parameter.pnSize);
				}
			}
			else if(Parameter.GarverexDbType == GarverexDbType.Double || Parameter.GarverexDbType == GarverexDbType.Float ||
				Parameter.GarverexDbType == GarverexDbType.Decimal)
			{
				if(Parameter.Value is System.Double || Parameter.Value is System.Single
					|| Parameter.Value is System.Decimal)
				{
					result = true;
					// Double, Float and Decimal all use the sizeof(double) length of 8 bytes.
					// Precision and scale come from the described Field rather than from the
					// parameter.
					int count = sizeof(double);
					*Parameter.pnSize = count;
					// rebind statement but not when executing same statement with only different parameters
					if(Parameter.bRebindNeeded)
						sRet = BindParameter(hStmt, sParam, SQL_PARAM_INPUT, 8, 8,
							Parameter.pVoid, Field.Precision, Field.Scale, count, Parameter.pnSize);
				}
			}
			else if(Parameter.GarverexDbType == GarverexDbType.Time)
			{
				if(Parameter.Value is System.TimeSpan)
				{
					result = true;
					// A TimeSpan value uses a 6-byte length, written to the indicator and passed
					// as the buffer length.
					int count = 6;
					*Parameter.pnSize = count;
					// rebind statement but not when executing same statement with only different parameters
					if(Parameter.bRebindNeeded)
						sRet = BindParameter(hStmt, sParam, SQL_PARAM_INPUT, 10, 10,
							Parameter.pVoid, count, Parameter.pnSize);
				}
			}
			else if(Parameter.GarverexDbType == GarverexDbType.Date)
			{
				if(Parameter.Value is System.DateTime)
				{
					result = true;
					// A Date value uses a 16-byte length and a different type code from the
					// Timestamp branch below.
					int count = 16;
					*Parameter.pnSize = count;
					// rebind statement but not when executing same statement with only different parameters
					if(Parameter.bRebindNeeded)
						sRet = BindParameter(hStmt, sParam, SQL_PARAM_INPUT, 9, 9,
							Parameter.pVoid, count, Parameter.pnSize);
				}
			}
			else if(Parameter.GarverexDbType == GarverexDbType.Timestamp || Parameter.GarverexDbType == GarverexDbType.Datetime)
			{
				// Timestamp and Datetime are bound with the TIMESTAMP type code and its 16-byte
				// struct, so the time of day is kept.
				if(Parameter.Value is System.DateTime)
				{
					result = true;
					int count = 16;
					*Parameter.pnSize = count;
					// rebind statement but not when executing same statement with only different parameters
					if(Parameter.bRebindNeeded)
						sRet = BindParameter(hStmt, sParam, SQL_PARAM_INPUT, 11, 11,
							Parameter.pVoid, count, Parameter.pnSize);
				}
			}

			// A failed bind is checked first and throws 2042, so a type mismatch is reported only
			// after a bind has succeeded or been skipped.
			if(sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::BindParameter - Failure binding parameter (SQLBindParameter).", hStmt);
				throw new GarverexException("Unable to bind parameter (Failure of SQLBindParameter).", 
					2042, error);
			}

			// Reached when GarverexDbType matches no branch, or Value's runtime type does not fit
			// it. For example, a value of type long with GarverexDbType Int32 ends here.
			if(!result)
			{
				WriteTraceln("NativeDriver::BindParameter - Type of parameter value is in conflict with defined parameter data type.");
				throw new GarverexException("Type of parameter value is in conflict with defined parameter data type.",
					2040);
			}

			WriteTraceln("NativeDriver::BindParameter - parameter bound.");
			return sRet;
		}

		/// <summary>
		/// Prepares szCmd once and builds a PreparedStatement. The parameter metadata comes from
		/// the driver, and the names come from parmNames in order. For a statement with parameters,
		/// parmNames must hold exactly one name per parameter marker. Binding and ExecuteStatement
		/// then run on the same hStmt.
		/// </summary>
		public override PreparedStatement Prepare(IntPtr hStmt, string szCmd, string[] parmNames)
		{
			string szTmp = string.Format("NativeDriver::Prepare({0}) for statement 0x{1:X}", szCmd, (ulong)hStmt);
			WriteTraceln(szTmp);
			short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // Only SQL_SUCCESS is accepted; any other result throws code 2030.
                sRet = SQLPrepare(hStmt, szCmd, szCmd.Length);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            if (sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::Prepare - Failure preparing prepared statement (SQLPrepare).", hStmt);
				throw new GarverexException("Unable to prepare (Failure while SQLPrepare).",
													2030, error);
			}

			// resultsets return a count of 0 after prepare - that's normal
			this.GetColCount(hStmt);
			// check how many parameters are used
			short count = this.GetParamCount(hStmt);
			
			// With no parameters, the array stays empty and parmNames is not checked.
			GarverexField[] parameters = new GarverexField[count];
			if(count > 0)
			{
				try
				{
					// read meta-data to override type of actual parameters
					this.ReadParameterMetadata(hStmt, count, ref parameters);
				}
				catch (GarverexException tcae)
				{
					throw tcae;
				}
				// A mismatch between the name count and the parameter count throws, before any
				// name is assigned.
				if(parmNames.Length != parameters.Length)
				{
					throw new GarverexException("Incorrect number of parameters received for prepared statement");
				}
				for(int x = 0; x < parmNames.Length; x++)
				{
					// Names are given by position: the first name goes to parameter 1, and so on.
					parameters[x].ColumnName = parmNames[x];
				}
			}

			// The cursor name of hStmt is passed to the PreparedStatement along with the described
			// parameters.
			string szCursorName = this.GetCursorName(hStmt);

			WriteTraceln("NativeDriver::Prepare - returning PreparedStatement");
			return new PreparedStatement(this, this.connection, hStmt, szCursorName, parameters);
		}

		public override CommandResult ExecuteStatement(IntPtr hStmt, int nExecutionCount)
		{
			string szTmp = string.Format("NativeDriver::ExecuteStatement for statement 0x{0:X}", (ulong)hStmt);
			WriteTraceln(szTmp);
			short sRet = SQL_ERROR;

			// Close the statement handle first
			if(nExecutionCount==1)
			{
				// Only the first execution closes the cursor first. A failure there is traced and
				// swallowed, so the execute is still attempted.
				try
				{
					this.CloseStatementHandle(hStmt);
				}
				catch(GarverexException te)
				{
					WriteTraceln("NativeDriver::ExecuteStatement - Exception caught while closing Statement handle. " + te.ToString());
				}
			}

            mutex.WaitOne();
            try
            {
                // This only executes; the statement must already be prepared and its parameters
                // bound on hStmt.
                sRet = SQLExecute(hStmt);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            // SQL_SUCCESS and SQL_NO_DATA, for statements that affect no rows, are accepted for
            // a prepared execution. SQL_SUCCESS_WITH_INFO throws 2031, unlike SendQuery.
            if (sRet != SQL_SUCCESS && sRet != SQL_NO_DATA)
			{
				GarverexError error = TraceError("NativeDriver::ExecuteStatement - Failure executing prepared statement (SQLExecute).",
																								hStmt);
				throw new GarverexException("Unable to execute prepared statement (Failure while SQLExecute).",
													2031, error);
			}

			// Like SendQuery, the result reads rows from the same statement handle.
			CommandResult result = new CommandResult(this.connection, hStmt, false);
			
			WriteTraceln("NativeDriver::ExecuteStatement - returning CommandResult");
			return result;
		}

		/// <summary>
		/// Get the next driver error of the statement handle
		/// </summary>
		/// <param name="hStmt">the statement handle</param>
		/// <returns>a error string</returns>
        public override unsafe GarverexError GetError(IntPtr hStmt)
		{
			// The buffers are 7 and 501 bytes, matching the 500-byte maximum passed to SQLError,
			// and are freed on both branches below.
			IntPtr pError = Marshal.AllocHGlobal(7);		// SQL State
			IntPtr pErrMsg = Marshal.AllocHGlobal(501);		// Error String
			void * szError = pError.ToPointer();
			void * szErrMsg = pErrMsg.ToPointer();
			Int32 nError = 0;
			Int16 nErrMsg = 0;
			Int16 nRet = 0;

            mutex.WaitOne();
            try
            {
                // Passes the environment, connection and statement handles together, so the error
                // reported can come from whichever of them is set.
                nRet = SQLError(this.hEnv, this.hDbc, hStmt, szError, out nError, szErrMsg, 500, out nErrMsg);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            // Both SQL_SUCCESS and SQL_NO_DATA build a GarverexError from the buffers. Any other
            // code frees them and throws code 2050.
            switch (nRet)
			{
				case SQL_SUCCESS:
				case SQL_NO_DATA:
					string szSQLSt = new string((sbyte*)szError);
					string szErr = new string ((sbyte*)szErrMsg);
					// The SQL state and message are read as single-byte, null-terminated text, and
					// the "[ODBC Driver]" prefix is stripped from the message.
					szErr = szErr.Replace("[ODBC Driver]", "");
					GarverexError error = new GarverexError(szSQLSt, nError, szErr);
					Marshal.FreeHGlobal(pError);
					Marshal.FreeHGlobal(pErrMsg);
					return error;
				default:
					Marshal.FreeHGlobal(pError);
					Marshal.FreeHGlobal(pErrMsg);
					WriteTraceln("NativeDriver::GetError - Failure getting error information.");
					throw new GarverexException("Unable to receive SQL error (Failure while SQLError).",
													2050);
			}
		}

        /// <summary>
        /// Get the next driver error of the connection handle
        /// </summary>
        /// <returns>a error string</returns>
        public override unsafe GarverexError GetDbcError()
        {
            // Uses the same buffer sizes and freeing rules as GetError.
            IntPtr pError = Marshal.AllocHGlobal(7);		// SQL State
            IntPtr pErrMsg = Marshal.AllocHGlobal(501);		// Error String
            void* szError = pError.ToPointer();
            void* szErrMsg = pErrMsg.ToPointer();
            Int32 nError = 0;
            Int16 nErrMsg = 0;
            Int16 nRet = 0;

            mutex.WaitOne();
            try
            {
                // Passes only the environment handle, so the error read is at environment level.
                nRet = SQLError(this.hEnv, IntPtr.Zero, IntPtr.Zero, szError, out nError, szErrMsg, 500, out nErrMsg);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            switch (nRet)
            {
                case SQL_SUCCESS:
                case SQL_NO_DATA:
                    string szSQLSt = new string((sbyte*)szError);
                    string szErr = new string((sbyte*)szErrMsg);
                    szErr = szErr.Replace("[ODBC Driver]", "");
                    GarverexError error = new GarverexError(szSQLSt, nError, szErr);
                    Marshal.FreeHGlobal(pError);
                    Marshal.FreeHGlobal(pErrMsg);
                    return error;
                default:
                    Marshal.FreeHGlobal(pError);
                    Marshal.FreeHGlobal(pErrMsg);
                    WriteTraceln("NativeDriver::GetError - Failure getting error information.");
                    throw new GarverexException("Unable to receive SQL error (Failure while SQLError).",
                                                    2050);
            }
        }

		//
		// Call Statistics of a table
		//
		public override CommandResult GetStatistics(IntPtr hStmt, string szOwner, string szTable, Int16 fUnique)
		{
			// The owner and table are traced in owner.table form.
			string szTmp = string.Format("NativeDriver::GetStatistics('{0}.{1}')", szOwner, szTable);
			WriteTraceln(szTmp);
			CommandResult result = null;
			short sRet = SQL_ERROR;	

            mutex.WaitOne();
            try
            {
                // Lengths here are character counts, as for every other string: an owner of "ABC"
                // is passed as 3. The qualifier is an empty string with length 0.
                sRet = SQLStatistics(hStmt, "", 0, szOwner, (short)szOwner.Length, szTable, (short)szTable.Length, fUnique, 0);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

				// Only SQL_SUCCESS yields a result; any other code throws code 2051. The
				// statistics rows are then read from hStmt.
				if(sRet == SQL_SUCCESS)
				{
					 result = new CommandResult(this.connection, hStmt, false);
				}
				else
				{
					GarverexError error = TraceError("NativeDriver::GetStatistics - Failure gettings statistics (SQLStatistics).", hStmt);
					throw new GarverexException("Unable to get statistics (Failure while SQLStatistics).", 2051, error);
				}

				WriteTraceln("NativeDriver::GetStatistics - returning CommandResult");
				return result;
		}

        #region Transactions

		// Save changes
		// return 0, wenn OK
		public override short Commit()
		{
			// Traced before the native call, so a failed commit still shows that it was attempted.
			WriteTraceln("NativeDriver::Commit");
			short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // Commits the work on hDbc under the environment hEnv; any result but SQL_SUCCESS
                // throws 2070.
                sRet = SQLTransact(this.hEnv, this.hDbc, SQL_COMMIT);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
            if (sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::Commit - Failure committing transaction (SQLTransact).", IntPtr.Zero);
				throw new GarverexException("Unable to commit transaction (Failure while SQLTransact).",
													2070, error);
			}

			WriteTraceln("NativeDriver::Commit - transaction commited.");
			// Since every failure throws, this returns only SQL_SUCCESS, that is 0.
			return sRet;
		}

		//
		// Reset changes
		//
		// return 0, wenn OK
		//
		public override short Rollback()
		{
			WriteTraceln("NativeDriver::Rollback");
			short sRet = SQL_ERROR;

            mutex.WaitOne();
            try
            {
                // Rolls back the work on hDbc; any result but SQL_SUCCESS throws 2071, so the
                // return is always 0.
                sRet = SQLTransact(this.hEnv, this.hDbc, SQL_ROLLBACK);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            if (sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::Rollback - Failure rolling back transaction (SQLTransact).", IntPtr.Zero);
				throw new GarverexException("Unable to roll back transaction (Failure while SQLTransact).",
													2071, error);
			}

			WriteTraceln("NativeDriver::Rollback - transaction rolled back.");
			return sRet;
		}

        #endregion

		/// <summary>
		/// Get the column info of Procedures
		/// </summary>
		/// <param name="StatementHandle">the statement context</param>
		/// <param name="szProcOwner">the owner of the procedure</param>
		/// <param name="szProcName">the procedure</param>
		/// <param name="szColumnName">the column</param>
		/// <returns>an open CommandResult object with the needed information</returns>
        public override CommandResult GetProcedureColumns(IntPtr StatementHandle,
			string szProcOwner, string szProcName, string szColumnName)
		{
			// Each name is traced as given; none of them may be null, because their lengths are
			// read below.
			WriteTraceln("NativeDriver::GetProcedureColumns(" + szProcOwner + ", " + szProcName + ", " + szColumnName + ")");
			CommandResult result = null;
			short sRet = SQL_ERROR;	

            mutex.WaitOne();
            try
            {
                // These lengths are character counts: a procedure name of "ABC" is passed as 3.
                // The qualifier is an empty string with length 0.
                sRet = SQLProcedureColumns(StatementHandle, "", 0, szProcOwner, (short)szProcOwner.Length, szProcName, (short)szProcName.Length, szColumnName, (short)szColumnName.Length);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            // Only SQL_SUCCESS yields a result whose rows describe the procedure columns. Other
            // results throw code 2052.
            if (sRet == SQL_SUCCESS)
			{
				 result = new CommandResult(this.connection, StatementHandle, false);
			}
			else
			{
				GarverexError error = TraceError("NativeDriver::GetProcedureColumns - Failure gettings procedure columns (SQLProcedureColumns).", StatementHandle);
				throw new GarverexException("Unable to get procedure columns (Failure while SQLProcedureColumns).", 2052, error);
			}

			WriteTraceln("NativeDriver::GetProcedureColumns - returning CommandResult");
			return result;
		}

	}
}
