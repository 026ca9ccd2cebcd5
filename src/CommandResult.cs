using System;
using Garverex.Data.Types;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// One result of an execution, read row by row through the statement handle.
	/// </summary>
	internal sealed class CommandResult
	{
		GarverexConnection connection;
		IntPtr hStmt;
		GarverexField[] fields = new GarverexField[0];
		GarverexValue[] values = new GarverexValue[0];
		/// <summary>
		/// Which columns of the current row were read; ODBC hands each column out once.
		/// </summary>
		bool[] isRead = new bool[0];
		/// <summary>
		/// Set when Load fetched the first row and no ReadDataRow has taken it yet.
		/// </summary>
		bool bRowPending;

		/// <param name="bReserved">Every caller passes false.</param>
		public CommandResult(GarverexConnection connection, IntPtr hStmt, bool bReserved)
		{
			this.connection = connection;
			this.hStmt = hStmt;
		}

		public GarverexField[] Fields
		{
			get { return fields; }
		}

		/// <summary>
		/// Gets the value object of a column, as last read.
		/// </summary>
		public GarverexValue this[int index]
		{
			get { return values[index]; }
		}

		/// <summary>
		/// Reads the columns' metadata and fetches the first row.
		/// </summary>
		/// <returns>true when the result has a row; a statement with no result set has none.</returns>
		public bool Load()
		{
			Driver driver = connection.driver;
			short count = driver.GetColCount(hStmt);
			if (count == 0)
				return false;

			driver.ReadFieldMetadata(hStmt, count, ref fields);
			values = new GarverexValue[count];
			for (int i = 0; i < count; i++)
				values[i] = fields[i].GetValueObject();
			isRead = new bool[count];
			bRowPending = driver.GetNextRow(hStmt);
			return bRowPending;
		}

		/// <summary>
		/// Moves to the next row.
		/// </summary>
		/// <param name="readAll">true reads every column now; false leaves each until it is asked for.</param>
		public bool ReadDataRow(bool readAll)
		{
			if (bRowPending)
				bRowPending = false;
			else if (connection.driver.GetNextRow(hStmt))
				isRead = new bool[fields.Length];
			else
				return false;

			if (readAll)
			{
				for (int i = 0; i < fields.Length; i++)
					ReadColumnValue(i);
			}
			return true;
		}

		public GarverexValue ReadColumnValue(int index)
		{
			if (!isRead[index])
			{
				values[index] = connection.driver.GetColumnValue(hStmt, index, fields[index], values[index]);
				isRead[index] = true;
			}
			return values[index];
		}
	}
}
