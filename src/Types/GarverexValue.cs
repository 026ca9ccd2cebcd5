using System;
using System.Globalization;
using Garverex.Data.GarverexClient;

namespace Garverex.Data.Types
{
	/// <summary>
	/// Base class of the values that the columns of a result hold.
	/// </summary>
	public abstract class GarverexValue
	{
		private string szTypeName;

		protected GarverexValue(string szTypeName)
		{
			this.szTypeName = szTypeName;
			// A value is NULL until the driver reads one into it.
			IsNull = true;
		}

		/// <summary>
		/// Indicates whether the column read was NULL.
		/// </summary>
		public bool IsNull { get; internal set; }

		/// <summary>
		/// Gets the value as a .NET object.
		/// </summary>
		public abstract object ValueAsObject { get; }

		/// <summary>
		/// Gets the .NET type of the value.
		/// </summary>
		public abstract Type SystemType { get; }

		/// <summary>
		/// Gets the name of the database type.
		/// </summary>
		public string GetGarverexTypeName()
		{
			return szTypeName;
		}

		public override string ToString()
		{
			return Convert.ToString(ValueAsObject, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Creates the value object that holds a column of the given SQL type.
		/// </summary>
		public static GarverexValue GetGarverexValue(GarverexType type)
		{
			switch (type)
			{
				case GarverexType.SQL_BINARY:
				case GarverexType.SQL_VARBINARY:
				case GarverexType.SQL_LONGVARBINARY:
					return new GarverexBinary();
				case GarverexType.SQL_NUMERIC:
				case GarverexType.SQL_DECIMAL:
					return new GarverexDecimal();
				case GarverexType.SQL_INTEGER:
					return new GarverexInt32();
				case GarverexType.SQL_SMALLINT:
					return new GarverexInt16();
				case GarverexType.SQL_BIGINT:
					return new GarverexInt64();
				case GarverexType.SQL_TINYINT:
					return new GarverexByte();
				case GarverexType.SQL_BIT:
					return new GarverexUByte();
				case GarverexType.SQL_FLOAT:
				case GarverexType.SQL_DOUBLE:
					return new GarverexDouble();
				case GarverexType.SQL_REAL:
					return new GarverexFloat();
				case GarverexType.SQL_DATE:
				case GarverexType.SQL_TYPE_DATE:
					return new GarverexDateTime(GarverexDbType.Date);
				case GarverexType.SQL_TIMESTAMP:
				case GarverexType.SQL_TYPE_TIMESTAMP:
					return new GarverexDateTime(GarverexDbType.Timestamp);
				case GarverexType.SQL_TIME:
				case GarverexType.SQL_TYPE_TIME:
					return new GarverexTimeSpan();
				default:
					// Character types, and any code not listed, are read as text.
					return new GarverexString();
			}
		}
	}
}
