using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Collections;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// Provides a means of reading a forward-only stream of rows from a TiMesten database
	/// </summary>
    /// <example>
    /// 
    /// Creates an instance of GarverexDataReader using GarverexCommand.
    /// 
    /// <code>
    /// GarverexConnection connection = new GarverexConnection("Driver={TimesTen 6.0};DataStore=temp;OracleNetServiceName=;Trace=0");
    /// connection.Open();
    /// GarverexCommand command = new GarverexCommand("select col1, col2, col3, col4 from myTable", connection);
    ///
    /// GarverexDataReader reader = command.ExecuteReader();
    /// </code>
    /// 
    /// </example>
	public sealed class GarverexDataReader : MarshalByRefObject, IEnumerable, IDataReader, IDataRecord
	{
		#region Fields

		/// <summary>
		/// Null until a result is attached, so members that dereference it fail before then;
		/// FieldCount alone checks for null.
		/// </summary>
		GarverexField[] fields;
		CommandBehavior		commandBehavior;
		GarverexCommand			command;
		bool				canRead;
		bool				isOpen = true;
		bool				hasRows;
		CommandResult		currentResult;
		/// <summary>
		/// Reset to zero on each NextResult; GetFieldValue refuses access while it is zero, so Read
		/// must come first.
		/// </summary>
		int readCount;				// the count of rows that have been read by DataReader
		/// <summary>
		/// Cached per result by GetSchemaTable and cleared by NextResult, since the schema depends
		/// on currentResult.
		/// </summary>
		DataTable			schemaTable = null;
        GarverexConnection connection = null;

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves currentResult and fields unset; NextResult must run first to load the first
		/// result before Read or field access.
		/// </summary>
		internal GarverexDataReader (GarverexCommand cmd, CommandBehavior behavior)
		{
			this.command = cmd;
			this.connection = command.Connection;
			this.commandBehavior = behavior;
		}
        //
        //Used by GarverexCommand.ReadNestedRowset
        //
        internal GarverexDataReader(CommandResult result, GarverexConnection connection)
        {
            // With no command, RecordsAffected, NextResult and Close with CloseConnection depend
            // on members this reader does not have.
            command = null;
            this.connection = connection;
            this.currentResult = result;
            this.fields = result.Fields;
            // The result is already positioned, so Read may be called at once without NextResult.
            this.canRead = true;
        }
		#endregion

		#region Properties
		/// <summary>
		/// Gets a value indicating the depth of nesting for the current row.
		/// This method is not supported currently and always returns 0.
		/// </summary>
		public int Depth 
		{
			get
			{ 
				return 0;
			}
		}
		internal CommandBehavior Behavior
		{
			get {return commandBehavior;}
		}
		internal CommandResult CurrentResult
		{
			get { return currentResult;}
		}

		/// <summary>
		/// Gets a value indicating whether the data reader is closed.
		/// </summary>
		public bool IsClosed 
		{
			get
			{
				return ! isOpen;
			}
		}

		void IDisposable.Dispose()
		{
			if (isOpen)
				Close();
		}

		/// <summary>
		/// Gets the number of rows changed, inserted, or deleted by execution of the SQL statement.
		/// </summary>
        /// <example>
        /// Shown in GarverexDataReader's class example.
        /// <see cref="T:Garverex.Data.GarverexClient.GarverexDataReader"/>
        /// </example>
		public int RecordsAffected 
		{ 
			get	
			{ 
				// Dereferences command, so this throws for a reader built from a nested rowset.
				WriteTraceln("GarverexDataReader::RecordsAffected - returns " + this.command.UpdateCount);
				return command.UpdateCount;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the current result set has one or more rows of data.
		/// </summary>
		/// <value><c>true</c> if HasRows; otherwise, <c>false</c>.</value>
		public bool HasRows 
        { 
                get 
                {
                        WriteTraceln("GarverexDataReader::HasRows - returns " + hasRows);
                        return hasRows;
                }
        }

		/// <summary>
		/// Closes the <see cref="GarverexDataReader"/> instance.
		/// </summary>
		public void Close()
        {
                WriteTraceln("GarverexDataReader::Close");

                // A second Close or Dispose does nothing, so closing twice is harmless.
                if (!isOpen)
                        return;

                try {

                        // closes the reader and also the connection if necessary
                        connection.Reader = null;
                        
                        if ((commandBehavior & CommandBehavior.CloseConnection) != 0)
                                connection.Close();
                }
                catch (GarverexException e)
                {
					WriteTraceln("GarverexDataReader::Close - GarverexException caught: " + e.Message);

					// A fatal error also terminates the connection; either way the exception is
					// rethrown after the finally block marks the reader closed.
					if (e.IsFatal)
					{
						connection.Reader = null;
						connection.Terminate();
					}
					throw;
				}
				finally
				{
					// Runs even when Close throws, so a failed close still leaves the reader
					// closed.
					isOpen = false;
				}
        }

		/// <summary>
		/// Gets a value indicating the number of columns in the current row.
		/// </summary>
		public int FieldCount 
		{
			get
			{
				int result=0;
				if (fields != null)
					result = fields.Length;
				WriteTraceln("GarverexDataReader::FieldCount - returns " + result);
				return result;
			}
		}

		/// <summary>
		/// Gets the <see cref="System.Object"/> at the specified index. C# indexer.
		/// </summary>
		/// <value>The <see cref="System.Object"/>.</value>
		public object  this [ int i ]
		{
			get
			{ 
				return GetValue (i); 
			}
		}

		/// <summary>
		/// Gets the <see cref="System.Object"/> at the specified name. C# indexer.
		/// </summary>
        /// <example>
        /// Shown in GarverexDataReader's class example.
        /// <see cref="T:Garverex.Data.GarverexClient.GarverexDataReader"/>
        /// </example>
		public object this [ string name ]
		{
			get
			{ 
				return this [GetOrdinal (name) ]; 
			}
		}

		#endregion

		#region Methods

		#region System.Data methods

		/// <summary>
		/// Gets the value of the specified column as a <see cref="System.Boolean"/>.
		/// </summary>
		public bool GetBoolean (int i)
		{
			return Convert.ToBoolean(GetValue(i));
		}

		/// <summary>
		/// Gets the value of the specified column as a <see cref="System.Byte"/>.
		/// </summary>
		public byte GetByte (int i)
		{
			Garverex.Data.Types.GarverexValue tv = GetFieldValue(i);
			// Any column that is neither GarverexUByte nor GarverexByte fails the cast with
			// InvalidCastException.
			if (tv is Types.GarverexUByte)
				return ((Types.GarverexUByte)tv).Value;
			else
				return (byte)((Types.GarverexByte)tv).Value;
		}

		/// <summary>
		/// Reads a stream of bytes from the specified column offset into the buffer as an array, starting at the given buffer offset.
		/// </summary>
		/// <param name="i">The zero-based column ordinal.</param>
		/// <param name="dataIndex">The index within the field from which to begin the read operation.</param>
		/// <param name="buffer">The buffer into which to read the stream of bytes.</param>
		/// <param name="bufferIndex">The index within the buffer at which to begin writing.</param>
		/// <param name="length">The maximum number of bytes to read.</param>
		public long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
		{
			// Only the upper bound is checked here; a negative ordinal is rejected by
			// GetFieldValue.
			if (i >= fields.Length)
				throw new IndexOutOfRangeException();

            Garverex.Data.Types.GarverexValue val = this.GetFieldValue(i);
			if (!(val is Garverex.Data.Types.GarverexBinary))
                throw new GarverexException("GetBytes can only be called on binary columns");

			Garverex.Data.Types.GarverexBinary bin = (Garverex.Data.Types.GarverexBinary)val;
			// With a null buffer the call only reports the total length, following the IDataRecord
			// convention.
			if (buffer == null)
				return bin.Value.Length;

			if (bufferIndex >= buffer.Length || bufferIndex < 0)
				throw new IndexOutOfRangeException("Invalid buffer index");

			if (buffer.Length < (bufferIndex + length))
				throw new ArgumentException("Insufficient buffer length for requested data");

			// A zero-length value is allowed at offset 0 so that reading an empty column returns 0
			// instead of throwing.
			if (dataIndex < 0 || ((dataIndex >= bin.Value.Length) && bin.Value.Length > 0))
				throw new IndexOutOfRangeException("Invalid field index");

			byte[] data = bin.Value;
            
			// Clips to the bytes left, e.g. 10 bytes from offset 6 with length 8 copies 4.
			if ((dataIndex + length) > bin.Value.Length)
				length = (int)(bin.Value.Length - dataIndex);

			Array.Copy(data, (int)dataIndex, buffer, bufferIndex, length);

			return length;
		}


		/// <summary>
		/// Gets the value of the specified column as a single character.
		/// </summary>
		public char GetChar (int i)
		{
				string val = GetString(i);
				// Throws IndexOutOfRangeException for an empty string.
				return val[0];
		}

		/// <summary>
		/// Reads a stream of characters from the specified column offset into the buffer as an array, starting at the given buffer offset.
		/// </summary>
		/// <param name="i">The zero-based column ordinal to read data from.</param>
		/// <param name="fieldOffset">The index within the row from which to begin the read operation.</param>
		/// <param name="buffer">The buffer into which to copy data.</param>
		/// <param name="bufferoffset">The index within the buffer at which to begin writing data.</param>
		/// <param name="length">The number of characters to read.</param>
		public long GetChars( int i, long fieldOffset, char[] buffer, int bufferoffset, int length)
		{
			if (i >= fields.Length)
				throw new IndexOutOfRangeException();

			string data=GetString(i);
            
			if (buffer == null)
				return data.Length;

			if (bufferoffset >= buffer.Length || bufferoffset < 0)
				throw new IndexOutOfRangeException("Invalid buffer index");

			if (buffer.Length < bufferoffset + length)
				throw new ArgumentException("Insufficient buffer length for requested data");

			// Unlike GetBytes, an empty value throws here even at offset 0.
			if (fieldOffset < 0 || fieldOffset >= data.Length)
				throw new IndexOutOfRangeException("Invalid field index");

			// Clips to the characters left, e.g. 5 chars from offset 3 with length 4 copies 2.
			if (data.Length - fieldOffset < length)
				length = (int)(data.Length - fieldOffset);

			data.CopyTo((int)fieldOffset, buffer, bufferoffset, length);
			return length;
		}


		/// <summary>
		/// Gets the name of the data type of the specified column. 
		/// </summary>
		public string GetDataTypeName(int i)
		{
			if (!isOpen)
				throw new Exception("No current query in data reader");

			if (i >= fields.Length)
				throw new IndexOutOfRangeException();

			// Reads type information from currentResult by ordinal, not from fields.
			return currentResult[i].GetGarverexTypeName();
		}

		/// <summary>
		/// Gets the value of the specified column as a <see cref="System.DateTime"/>.
		/// </summary>
		public DateTime GetDateTime(int index)
		{
			Garverex.Data.Types.GarverexValue tv = this.GetFieldValue(index);

			if (tv is Garverex.Data.Types.GarverexDateTime)
			{
				Garverex.Data.Types.GarverexDateTime dt = (Types.GarverexDateTime)tv;
				// An invalid stored date maps to DateTime.MinValue instead of throwing.
				if (! dt.IsValidDateTime)
					return DateTime.MinValue;

				return dt.GetDateTime();
			}

			if (tv is Garverex.Data.Types.GarverexString)
			{
				// String columns are parsed into a date; a malformed string surfaces whatever
				// error ParseGarverex raises.
				Garverex.Data.Types.GarverexDateTime dt = new Types.GarverexDateTime(GarverexDbType.Datetime);
				dt.ParseGarverex(((Types.GarverexString)tv).Value);
				return dt.GetDateTime();
			}
			throw new NotSupportedException("Unable to convert from type " + tv.GetType().ToString() + " to DateTime");
		}

		/// <summary>
		/// Gets the value of the specified column as a <see cref="System.Decimal"/>.
		/// </summary>
		public decimal GetDecimal(int index)
		{
			Garverex.Data.Types.GarverexValue value = this.GetFieldValue(index);          
			// The native type is unwrapped directly; any other type goes through Convert, which
			// can throw on overflow or on a non-numeric value.
			if (value is Garverex.Data.Types.GarverexDecimal)
				return ((Garverex.Data.Types.GarverexDecimal)value).Value;
			else return System.Convert.ToDecimal(value.ValueAsObject);
		}

		/// <summary>
		/// Gets the value of the specified column as a <see cref="System.Double"/>.
		/// </summary>
		public double GetDouble(int index)
		{
			Garverex.Data.Types.GarverexValue value = this.GetFieldValue(index);          
			if (value is Garverex.Data.Types.GarverexDouble)
				return ((Garverex.Data.Types.GarverexDouble)value).Value;
			else return System.Convert.ToDouble(value.ValueAsObject);
		}

		/// <summary>
		/// Gets the data type of the specified column as a System.Type.
		/// </summary>
		public Type GetFieldType(int i)
		{
			if (!isOpen)
				throw new Exception("No current query in data reader");

			if (i >= fields.Length)
				throw new IndexOutOfRangeException();

			// Date columns are reported as DateTime so that the type matches what GetValue returns
			// for them.
			if (currentResult[i] is Types.GarverexDateTime)
				return typeof(DateTime);

			return currentResult[i].SystemType;
		}

		/// <summary>
		/// Gets the value of the specified column as a <see cref="System.Single"/>.
		/// </summary>
		public float GetFloat(int index)
		{
			Garverex.Data.Types.GarverexValue value = this.GetFieldValue(index);          
			if (value is Types.GarverexFloat)
				return ((Garverex.Data.Types.GarverexFloat)value).Value;
			else return System.Convert.ToSingle(value.ValueAsObject);
		}

        /// <summary>
        /// Gets the value of the specified column as a <see cref="System.Guid"/>.
        /// </summary>
        public Guid GetGuid(Int32 index)
        {
            // The column text must be a format the Guid constructor accepts, or FormatException is
            // thrown.
            return new Guid(GetString(index));
        }

		/// <summary>
		/// Gets the value of the specified column as a 16-bit signed integer.
		/// </summary>
		public short GetInt16(int index)
		{
			Garverex.Data.Types.GarverexValue value = this.GetFieldValue(index);          
			if (value is Garverex.Data.Types.GarverexInt16)
				return ((Garverex.Data.Types.GarverexInt16)value).Value;
			else return System.Convert.ToInt16(value.ValueAsObject);
		}

		/// <summary>
		/// Gets the value of the specified column as a 32-bit signed integer.
		/// </summary>
		public int GetInt32(int index)
		{
			Garverex.Data.Types.GarverexValue value = this.GetFieldValue(index);          
			if (value is Garverex.Data.Types.GarverexInt32)
				return ((Garverex.Data.Types.GarverexInt32)value).Value;
			else return System.Convert.ToInt32(value.ValueAsObject);
		}

		/// <summary>
		/// Gets the value of the specified column as a 64-bit signed integer.
		/// </summary>
		public long GetInt64(int index)
		{
			Garverex.Data.Types.GarverexValue value = this.GetFieldValue(index);          
			if (value is Garverex.Data.Types.GarverexInt64)
				return ((Garverex.Data.Types.GarverexInt64)value).Value;
			else return System.Convert.ToInt64(value.ValueAsObject);
		}

		/// <summary>
		/// Gets the name for the field to find.
		/// </summary>
		public string GetName(int i)
		{
			// Not checked against isOpen or bounds, so a bad ordinal throws from the array access.
			return fields[i].ColumnName;
		}

		/// <summary>
		/// Gets the column ordinal, given the name of the column.
		/// </summary>
		/// <remarks>
		/// Since column ordinals are zero based, you can use the result of GetOrdinal
		/// directly as an index into a DataReader.
		/// <example>For example, both:
		/// <code>
		/// object value = reader[reader.GetOrdinal("something")];
		/// </code>
		/// and:
		/// <code>
		/// object value = reader["other"];
		/// </code>
		/// will work.
		/// </example>
		/// </remarks>
		public int GetOrdinal(string name)
		{
			if (!isOpen)
				throw new Exception("No current query in data reader");

			// Matching ignores case under the invariant culture, and the first matching column
			// wins when names repeat.
			name = name.ToLower(CultureInfo.InvariantCulture);
			for (int i = 0; i < fields.Length ; i++) 
			{
				if (fields[i].ColumnName.ToLower(CultureInfo.InvariantCulture) == name) {
					return i;
				}
			}

			throw new IndexOutOfRangeException("Unable to find specified column name in result");
		}

		/// <summary>
		/// Retrieves the metadata information for the current row stored in the DataReader.
		/// </summary>
		public DataTable GetSchemaTable()
		{
			this.WriteTraceln("GarverexDataReader::GetSchemaTable");
			// We'll return the table if we've already retrieved it once
			if(schemaTable != null)
				return schemaTable;

			// No point in doing extra work if we don't have fields, so we'll
			// just return null.
			if (fields.Length == 0)
				return null;

			DataTable dataTableSchema = new DataTable("SchemaTable");
		
			dataTableSchema.Columns.Add("ColumnName", typeof(string));
			dataTableSchema.Columns.Add("ColumnOrdinal", typeof(int));
			dataTableSchema.Columns.Add("ColumnSize", typeof(int));
			dataTableSchema.Columns.Add("NumericPrecision", typeof(int));
			dataTableSchema.Columns.Add("NumericScale", typeof(int));
			dataTableSchema.Columns.Add("IsUnique", typeof(bool));
			dataTableSchema.Columns.Add("IsKey", typeof(bool));
			DataColumn column = dataTableSchema.Columns["IsKey"];
			// IsKey allows DBNull so that consumers can tell an unknown key status apart from
			// false.
			column.AllowDBNull = true;

			dataTableSchema.Columns.Add("BaseCatalogName", typeof(string)); 
			dataTableSchema.Columns.Add("BaseColumnName", typeof(string)); 
			dataTableSchema.Columns.Add("BaseSchemaName", typeof(string)); 
			dataTableSchema.Columns.Add("BaseTableName", typeof(string));
			dataTableSchema.Columns.Add("DataType", typeof(System.Type));
			dataTableSchema.Columns.Add("AllowDBNull", typeof(bool));
			dataTableSchema.Columns.Add("ProviderType", typeof(int));    
			dataTableSchema.Columns.Add("IsAliased", typeof(bool));
			dataTableSchema.Columns.Add("IsExpression", typeof(bool));
			dataTableSchema.Columns.Add("IsIdentity", typeof(bool));
			dataTableSchema.Columns.Add("IsAutoIncrement", typeof(bool));
			dataTableSchema.Columns.Add("IsRowVersion", typeof(bool));
			dataTableSchema.Columns.Add("IsHidden", typeof(bool));
			dataTableSchema.Columns.Add("IsLong", typeof(bool));
			dataTableSchema.Columns.Add("IsReadOnly", typeof(bool));

			// ColumnOrdinal starts at 1 here, while reader ordinals start at 0.
			int ordinal = 1;
			for(int i = 0; i < fields.Length; ++i)
			{
                GarverexField field = fields[i];

                DataRow schemaRow = dataTableSchema.NewRow();
				schemaRow["ColumnName"] = field.ColumnName;
                
				schemaRow["ColumnOrdinal"] = ordinal++;
				schemaRow["ColumnSize"] = field.ColumnLength;
   				int precision = field.Precision;
				int scale = field.Scale;
				// Precision and Scale are bytes and never equal -1, so both columns are always
				// filled.
				if (precision != -1)
				{
					schemaRow["NumericPrecision"] = (short)precision;
				}
				if (scale != -1)
				{
					schemaRow["NumericScale"] = (short)scale;
				}
				schemaRow["DataType"] = GetFieldType(i);
				schemaRow["ProviderType"] = (int)field.Type;
				// A column counts as long only when it is a BLOB wider than 255, e.g. 255 gives
				// false and 256 gives true.
				schemaRow["IsLong"] = field.IsBlob && field.ColumnLength > 255;
				schemaRow["AllowDBNull"] = field.AllowsNull;
				schemaRow["IsReadOnly"] = false;
				schemaRow["IsRowVersion"] = false;
				// A primary key is also reported as unique.
				schemaRow["IsUnique"] = field.IsUnique || field.IsPrimaryKey;
				schemaRow["IsKey"] = field.IsPrimaryKey;
				schemaRow["IsAutoIncrement"] = field.IsAutoIncrement;
				schemaRow["BaseSchemaName"] = "";
				schemaRow["BaseCatalogName"] = "";
				schemaRow["BaseTableName"] = "";
				schemaRow["BaseColumnName"] = "";

				dataTableSchema.Rows.Add(schemaRow);
			}
            
			this.schemaTable = dataTableSchema;
			return dataTableSchema;
		}

		/// <summary>
		/// Gets the value of the specified column as a <see cref="System.String"/>.
		/// </summary>
		public string GetString(int index)
		{
			Garverex.Data.Types.GarverexValue tv = this.GetFieldValue(index);          
			if (tv is Types.GarverexString)
				return ((Garverex.Data.Types.GarverexString)tv).Value;
			else if (tv is Garverex.Data.Types.GarverexBinary)
				return ((Garverex.Data.Types.GarverexBinary)currentResult[index]).ToString();
			else
				return tv.ToString();
		}

		/// <summary>
		/// Gets the value of the specified column as a <see cref="System.TimeSpan"/>.
		/// </summary>
		public TimeSpan GetTimeSpan(Int32 index)
		{
			// A non-timespan column fails this cast with InvalidCastException.
			Types.GarverexTimeSpan garverexTimeSpan = (Types.GarverexTimeSpan)GetFieldValue(index);
			return garverexTimeSpan.Value;
		}

		/// <summary>
		/// Gets the value of the specified column in its native format.
		/// </summary>
		/// <remarks>
		/// NOTE: DATE columns are treated as DateTime objects because Garverex's DATE column '
		/// stores time to the second whereas DateTime objects store it in milliseconds.
		/// </remarks>
		public object GetValue(int i)
		{
			if (!isOpen)
				throw new Exception("No current query in data reader");

			if (i >= fields.Length)
				throw new IndexOutOfRangeException();

			Garverex.Data.Types.GarverexValue tv = GetFieldValue(i);          
                        // NULL is checked first, so a null date becomes DBNull and not
                        // DateTime.MinValue.
                        if (tv.IsNull)
				return System.DBNull.Value;

			if (tv is Types.GarverexDateTime) 
			{
				Garverex.Data.Types.GarverexDateTime dt = (Types.GarverexDateTime)tv;
				if (! dt.IsValidDateTime)
					return DateTime.MinValue;

				return dt.GetDateTime();
			}

			return tv.ValueAsObject;
		}

		/// <summary>
		/// Gets all attribute columns in the collection for the current row.
		/// </summary>
		/// <param name="values">An array of <see cref="System.Object"/> into which to copy the attribute columns.</param>
		/// <returns>The number of instances of <see cref="System.Object"/> in the array.</returns>
		public int GetValues(object[] values)
		{
			if (values == null)
				return 0;

			// Copies min(values.Length, FieldCount), e.g. an array of 3 against 5 columns fills 3.
			int count = System.Math.Min(values.Length, fields.Length);
			for (int i = 0; i < count; i += 1) 
			{
				values[i] = GetValue(i);
			}
			return count;
		}
		
		/// <summary>
		/// Gets the value of the specified column as a UInt16.
		/// </summary>
		public UInt16 GetUInt16(int index)
		{
			Garverex.Data.Types.GarverexValue value = this.GetFieldValue(index);          
			if (value is Types.GarverexUInt16)
				return ((Garverex.Data.Types.GarverexUInt16)value).Value;
			else return System.Convert.ToUInt16(value.ValueAsObject);
		}

		/// <summary>
		/// Gets the value of the specified column as a 32-bit unsigned integer.
		/// </summary>
		public UInt32 GetUInt32(int index)
		{
			Garverex.Data.Types.GarverexValue value = this.GetFieldValue(index);          
			if (value is Types.GarverexUInt32)
				return ((Garverex.Data.Types.GarverexUInt32)value).Value;
			else return System.Convert.ToUInt32(value.ValueAsObject);
		}

		/// <summary>
		/// Gets the value of the specified column as a 64-bit unsigned integer.
		/// </summary>
		public UInt64 GetUInt64(int index)
		{
			Garverex.Data.Types.GarverexValue value = this.GetFieldValue(index);          
			if (value is Types.GarverexUInt64)
				return ((Garverex.Data.Types.GarverexUInt64)value).Value;
			else return System.Convert.ToUInt64(value.ValueAsObject);
		}


		IDataReader IDataRecord.GetData(int i)
		{
			throw new NotSupportedException("DataReader::GetData not supported.");
		}

		/// <summary>
		/// Gets a value indicating whether the value of the specified column contains nonexistent or missing values.
		/// </summary>
		public bool IsDBNull(int i)
		{
			// Fetches the full value; a null date becomes DBNull, so it is correctly reported as
			// null.
			return System.DBNull.Value == GetValue(i);
		}

		/// <summary>
		/// Advances the reader to the next result when reading the results of a batch of statements.
		/// If there are no more results, the method returns <c>false</c>.
		/// </summary>
		public bool NextResult()
		{
			WriteTraceln("GarverexDataReader::NextResult");

			if (!isOpen)
				throw new GarverexException("Calling NextResult on closed reader is an invalid option.");

			//clear out everything that has been read of the current result
			try {

				// With no current result, the command supplies the first result set; otherwise the
				// driver is asked whether the statement has more.
				if (currentResult == null) 
				{
					CommandResult result;
					result = this.command.GetNextResultSet(this);
					if (result != null) 
						currentResult = result;
					else 
					{
						this.canRead = false;
						return false;
					}
				}
				else 
				{
					// Reads from command.hStmt, so a reader from a nested rowset has no command to
					// continue from.
					bool hasRows = connection.driver.HasMoreResults (command.hStmt);
					if (hasRows) 
					{
						CommandResult result = new CommandResult(connection, command.hStmt, false);
						if (result != null) 
                                                {
							currentResult = result;
						}
					}
					else 
					{
						this.canRead=false;
						this.currentResult = null;
						return false;
					}
				}

                readCount = 0;
                this.schemaTable = null; //since it is based on new currentResult
                connection.SetState (ConnectionState.Fetching);
                // Load reports whether the new result has rows; the value feeds both canRead and
                // hasRows.
                this.canRead = this.hasRows = this.currentResult.Load();
                this.fields = currentResult.Fields;

				return true;
			}
			catch (Exception ex) {
				WriteTraceln("GarverexDataReader::NextResult - caught GarverexException: " + ex.Message);

				// A non-fatal error returns the connection to Open; any other exception terminates
				// it before rethrowing.
				if ((ex is GarverexException) && (! (ex as GarverexException).IsFatal))
					connection.SetState (ConnectionState.Open);
				else
					connection.Terminate ();

				throw;
			}
			finally
			{
				// Leaves a connection in Closed or Open untouched and resets any other state, such
				// as Fetching, to Open.
				if (connection.State != ConnectionState.Closed && connection.State != ConnectionState.Open)
					connection.SetState (ConnectionState.Open);
			}
		}


		/// <summary>
		/// Advances the <see cref="GarverexDataReader"/> to the next record.
		/// </summary>
        /// <example>
        /// Shown in GarverexDataReader's class example.
        /// <see cref="T:Garverex.Data.GarverexClient.GarverexDataReader"/>
        /// </example>
		public bool Read()
		{
			WriteTraceln("GarverexDataReader::Read");

			if (!isOpen)
			{
				WriteTraceln("GarverexDataReader::Read - reader is closed.");
				throw new GarverexException("Calling Read on closed reader is an invalid option.");
			}

			if (!canRead)
				return false;

			// The count goes up before fetching, so a failed or final Read still enables field
			// access.
			readCount++;
			connection.SetState (ConnectionState.Fetching);
                        try
                        {
                                try
                                {
                                        // Sequential access passes false to ReadDataRow; every
                                        // other behavior passes true.
                                        if ((Behavior & CommandBehavior.SequentialAccess) != 0)
                                                this.canRead = currentResult.ReadDataRow(false);
                                        else
                                                this.canRead = currentResult.ReadDataRow(true);

					if (! canRead)
						return false;
				}
				catch (GarverexException e)
				{
					WriteTraceln("GarverexDataReader::Read - caught GarverexException: " + e.Message);

					if (e.IsFatal)
						connection.Terminate();

					throw;
				}

				// SingleRow, alone or combined with other flags, stops after the first row.
				if ((Behavior & CommandBehavior.SingleRow) != 0)
					canRead = false;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine("tcACCESS error: " + e.Message);

				throw;
			}
			finally
			{
				// The connection returns to Open after every fetch, even when the fetch throws,
				// unless a fatal error terminated it.
				if (connection.State == ConnectionState.Fetching)
					connection.SetState (System.Data.ConnectionState.Open);
			}

			return true;
		}

		#endregion

		#region Private member functions

		private Garverex.Data.Types.GarverexValue GetFieldValue(int index)
		{
			if (index < 0 || index >= fields.Length)
			{
				WriteTraceln("GarverexDataReader::GetFieldValue - invalid column ordinal: " + index);
				throw new ArgumentException("An invalid column ordinal was specified.");
			}

			try
			{
				// The value is read before the readCount check, so a read error can surface ahead
				// of the "call Read first" error.
				Garverex.Data.Types.GarverexValue val = currentResult.ReadColumnValue(index);
	
				if (readCount == 0)
				{
					WriteTraceln("GarverexDataReader::GetFieldValue - Read() has not been called before.");
					throw new GarverexException("Accessing a field before calling Read() is an invalid option.");
				}

				return val;
			}
			catch (GarverexException e)
			{
				WriteTraceln("GarverexDataReader::GetFieldValue - caught GarverexException: " + e.Message);

				// A fatal error detaches the reader and terminates the connection before
				// rethrowing.
				if (e.IsFatal)
				{
					connection.Reader = null;
					connection.Terminate();
				}

				throw;
			}
		}

		#endregion


		internal void WriteTraceln(string szMsg)
		{
			if (this.connection != null)
				connection.WriteTraceln(szMsg);
		}
		#endregion

#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			// DbEnumerator walks the rows through Read, so enumerating moves this reader forward.
			return new System.Data.Common.DbEnumerator(this); 
		}

#endregion
    }
    
}// namespace Garverex.Data.GarverexClient
