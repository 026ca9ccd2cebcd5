using System;
using System.Globalization;
using System.IO;
using Garverex.Data.Types;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// The part of the native driver that reads column metadata and values.
	/// </summary>
	internal partial class NativeDriver
	{
		/*
		** C data types of SQLGetData
		*/
		const short SQL_C_CHAR = 1;
		const short SQL_C_BINARY = -2;
		const short SQL_C_SSHORT = -15;
		const short SQL_C_SLONG = -16;
		const short SQL_C_SBIGINT = -25;
		const short SQL_C_STINYINT = -26;
		const short SQL_C_UTINYINT = -28;
		const short SQL_C_FLOAT = 7;
		const short SQL_C_DOUBLE = 8;
		const short SQL_C_TYPE_TIME = 92;
		const short SQL_C_TYPE_TIMESTAMP = 93;
		const int SQL_NO_TOTAL = (-4);

		/// <summary>
		/// Reads the metadata of one column; column numbers start at 1.
		/// </summary>
		private GarverexField GetFieldMetaData(IntPtr hStmt, short sCol)
		{
			GarverexField col = new GarverexField();
			string szText;

			GetColumnAttribute(hStmt, sCol, SQL_COLUMN_NAME, out col.ColumnName);
			GetColumnAttribute(hStmt, sCol, SQL_COLUMN_TYPE_NAME, out col.ColumnTypeName);
			col.garverexType = (GarverexType) GetColumnAttribute(hStmt, sCol, SQL_COLUMN_TYPE, out szText);
			col.garverexDbType = this.GetFromGarverexType(col.garverexType);
			col.ColumnLength = GetColumnAttribute(hStmt, sCol, SQL_COLUMN_LENGTH, out szText);
			// As for parameters, precision and scale are cast to a byte.
			col.Precision = (byte) GetColumnAttribute(hStmt, sCol, SQL_COLUMN_PRECISION, out szText);
			col.Scale = (byte) GetColumnAttribute(hStmt, sCol, SQL_COLUMN_SCALE, out szText);

			ColumnFlags flags = 0;
			if (GetColumnAttribute(hStmt, sCol, SQL_COLUMN_NULLABLE, out szText) == SQL_NO_NULLS)
				flags |= ColumnFlags.NOT_NULL;
			if (GetColumnAttribute(hStmt, sCol, SQL_COLUMN_UNSIGNED, out szText) != 0)
				flags |= ColumnFlags.UNSIGNED_FLAG;
			if (GetColumnAttribute(hStmt, sCol, SQL_COLUMN_AUTO_INCREMENT, out szText) != 0)
				flags |= ColumnFlags.AUTO_INCREMENT;
			col.Flags = flags;

			return col;
		}

		/// <summary>
		/// Reads one attribute of a column: its number is returned, its text goes to szValue.
		/// </summary>
		private unsafe int GetColumnAttribute(IntPtr hStmt, short sCol, short sDescType, out string szValue)
		{
			byte* buffer = stackalloc byte[256];
			buffer[0] = 0;
			short sLength = 0;
			int nValue = 0;
			short sRet = SQL_ERROR;

			mutex.WaitOne();
			try
			{
				sRet = SQLColAttributes(hStmt, sCol, sDescType, buffer, 256, out sLength, out nValue);
			}
			finally
			{
				mutex.ReleaseMutex();
			}

			if (sRet != SQL_SUCCESS && sRet != SQL_SUCCESS_WITH_INFO)
			{
				GarverexError error = TraceError("NativeDriver::GetColumnAttribute - Failure describing column (SQLColAttributes).", hStmt);
				throw new GarverexException("Unable to describe column (Failure while SQLColAttributes).",
													2015, error);
			}

			szValue = encoding.GetString(buffer, new ReadOnlySpan<byte>(buffer, 256).IndexOf((byte)0));
			return nValue;
		}

		/// <summary>
		/// Reads a column of the current row into its value object; an index of 0 reads column 1.
		/// </summary>
		public override unsafe GarverexValue GetColumnValue(IntPtr hStmt, int index, GarverexField field, GarverexValue valObject)
		{
			short sCol = (short)(index + 1);
			byte* buffer = stackalloc byte[16];
			short* parts = (short*)buffer;

			if (valObject is GarverexString || valObject is GarverexDecimal || valObject is GarverexBinary)
			{
				byte[] data = GetLongData(hStmt, sCol, valObject is GarverexBinary ? SQL_C_BINARY : SQL_C_CHAR);
				valObject.IsNull = (data == null);
				if (data == null)
					return valObject;
				if (valObject is GarverexBinary)
					((GarverexBinary)valObject).Value = data;
				else if (valObject is GarverexString)
					((GarverexString)valObject).Value = encoding.GetString(data);
				else
					((GarverexDecimal)valObject).Value = decimal.Parse(encoding.GetString(data), NumberStyles.Float, CultureInfo.InvariantCulture);
			}
			else if (valObject is GarverexInt16)
			{
				if (GetFixedData(hStmt, sCol, SQL_C_SSHORT, buffer, valObject))
					((GarverexInt16)valObject).Value = *parts;
			}
			else if (valObject is GarverexInt32)
			{
				if (GetFixedData(hStmt, sCol, SQL_C_SLONG, buffer, valObject))
					((GarverexInt32)valObject).Value = *(int*)buffer;
			}
			else if (valObject is GarverexInt64)
			{
				if (GetFixedData(hStmt, sCol, SQL_C_SBIGINT, buffer, valObject))
					((GarverexInt64)valObject).Value = *(long*)buffer;
			}
			else if (valObject is GarverexByte)
			{
				if (GetFixedData(hStmt, sCol, SQL_C_STINYINT, buffer, valObject))
					((GarverexByte)valObject).Value = *(sbyte*)buffer;
			}
			else if (valObject is GarverexUByte)
			{
				if (GetFixedData(hStmt, sCol, SQL_C_UTINYINT, buffer, valObject))
					((GarverexUByte)valObject).Value = *buffer;
			}
			else if (valObject is GarverexDouble)
			{
				if (GetFixedData(hStmt, sCol, SQL_C_DOUBLE, buffer, valObject))
					((GarverexDouble)valObject).Value = *(double*)buffer;
			}
			else if (valObject is GarverexFloat)
			{
				if (GetFixedData(hStmt, sCol, SQL_C_FLOAT, buffer, valObject))
					((GarverexFloat)valObject).Value = *(float*)buffer;
			}
			else if (valObject is GarverexTimeSpan)
			{
				if (GetFixedData(hStmt, sCol, SQL_C_TYPE_TIME, buffer, valObject))
					((GarverexTimeSpan)valObject).Value = new TimeSpan(parts[0], parts[1], parts[2]);
			}
			else if (valObject is GarverexDateTime)
			{
				// A date is read as a timestamp at midnight. The fraction is in nanoseconds.
				GarverexDateTime dt = (GarverexDateTime)valObject;
				if (GetFixedData(hStmt, sCol, SQL_C_TYPE_TIMESTAMP, buffer, valObject))
				{
					dt.year = parts[0];
					dt.month = parts[1];
					dt.day = parts[2];
					dt.hour = parts[3];
					dt.minute = parts[4];
					dt.second = parts[5];
					dt.millisecond = (int)(*(uint*)(parts + 6) / 1000000);
				}
			}
			return valObject;
		}

		/// <summary>
		/// Reads a value of fixed size into buffer.
		/// </summary>
		/// <returns>false when the column is NULL.</returns>
		private unsafe bool GetFixedData(IntPtr hStmt, short sCol, short sCType, byte* buffer, GarverexValue valObject)
		{
			int nLength = 0;
			GetData(hStmt, sCol, sCType, buffer, 16, out nLength);
			valObject.IsNull = (nLength == SQL_NULL_DATA);
			return !valObject.IsNull;
		}

		/// <summary>
		/// Reads a text or binary value in pieces, as long as it is.
		/// </summary>
		/// <returns>null when the column is NULL.</returns>
		private unsafe byte[] GetLongData(IntPtr hStmt, short sCol, short sCType)
		{
			// Each piece of text ends in a terminator that is not part of the value.
			int nPiece = 4096 - (sCType == SQL_C_CHAR ? 1 : 0);
			byte[] piece = new byte[4096];
			MemoryStream data = new MemoryStream();
			fixed (byte* buffer = piece)
			{
				short sRet = SQL_SUCCESS_WITH_INFO;
				while (sRet == SQL_SUCCESS_WITH_INFO)
				{
					int nLength = 0;
					sRet = GetData(hStmt, sCol, sCType, buffer, piece.Length, out nLength);
					if (nLength == SQL_NULL_DATA)
						return null;
					// SQL_NO_DATA follows the last piece; a longer or unknown length fills the piece.
					if (sRet != SQL_NO_DATA)
						data.Write(piece, 0, (nLength == SQL_NO_TOTAL || nLength > nPiece) ? nPiece : nLength);
				}
			}
			return data.ToArray();
		}

		private unsafe short GetData(IntPtr hStmt, short sCol, short sCType, byte* buffer, int nBufferLength, out int nLength)
		{
			short sRet = SQL_ERROR;
			nLength = 0;

			mutex.WaitOne();
			try
			{
				sRet = SQLGetData(hStmt, sCol, sCType, buffer, nBufferLength, out nLength);
			}
			finally
			{
				mutex.ReleaseMutex();
			}

			if (sRet != SQL_SUCCESS && sRet != SQL_SUCCESS_WITH_INFO && sRet != SQL_NO_DATA)
			{
				GarverexError error = TraceError("NativeDriver::GetData - Failure reading column (SQLGetData).", hStmt);
				throw new GarverexException("Unable to read column value (Failure while SQLGetData).",
													2016, error);
			}
			return sRet;
		}

		/// <summary>
		/// Gets the name of the statement's cursor.
		/// </summary>
		public override unsafe string GetCursorName(IntPtr hStmt)
		{
			byte* buffer = stackalloc byte[129];
			short sLength = 0;
			short sRet = SQL_ERROR;

			mutex.WaitOne();
			try
			{
				sRet = SQLGetCursorName(hStmt, buffer, 129, out sLength);
			}
			finally
			{
				mutex.ReleaseMutex();
			}

			if (sRet != SQL_SUCCESS)
			{
				GarverexError error = TraceError("NativeDriver::GetCursorName - Failure getting cursor name (SQLGetCursorName).", hStmt);
				throw new GarverexException("Unable to get cursor name (Failure while SQLGetCursorName).",
													2019, error);
			}
			return encoding.GetString(buffer, Math.Min((int)sLength, 128));
		}
	}
}
