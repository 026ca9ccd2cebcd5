using System;
using Garverex.Data.Types;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// Summary description for GarverexField.
	/// </summary>
	internal class GarverexField
	{
		/// <summary>
		/// Starts at 0 until metadata sets it, so IsLong stays false when no length is known.
		/// </summary>
		internal int		ColumnLength = 0;
		internal string		ColumnName;
		
		internal string		ColumnTypeName;
        internal ColumnFlags	colFlags;
		internal int		charSetIndex;
		/// <summary>
		/// Precision and scale are unsigned bytes, 0 to 255, and cannot hold -1.
		/// </summary>
		internal byte		precision;
		internal byte		scale;
		internal GarverexDbType	garverexDbType;
		internal GarverexType	garverexType;


					

		public GarverexField()
		{
		}

		public int CharacterSetIndex
		{
			get { return charSetIndex; }
			set { charSetIndex = value; }
		}
		
        /// <summary>
        /// Gets and Sets the garverexDBType of the column
        /// </summary>
		public GarverexDbType Type
		{
			get { return garverexDbType; }
			set { garverexDbType = value;      }
		}

        /// <summary>
        /// Gets and Sets the precision of the column
        /// </summary>
		public byte Precision
		{
			get { return precision; }
			set { precision = value;      }
		}

        /// <summary>
        /// Gets and Sets the scale of the column
        /// </summary>
		public byte Scale
		{
			get { return scale; }
			set { scale = value;      }
		}

		/// <summary>
		/// Gets and Sets flags about each column
		/// </summary>
		public ColumnFlags Flags
		{
			get { return colFlags; }
			set { colFlags = value; }
		}
			
		/// <summary>
		/// Indicates if the column is auto incremented.
		/// </summary>
		public bool IsAutoIncrement
		{
			// Each flag property tests one bit of colFlags; a value of zero makes them all false.
			get { return ((colFlags & ColumnFlags.AUTO_INCREMENT) > 0); }
		}

		/// <summary>
		/// Indicates if the column is numeric type.
		/// </summary>
		public bool IsNumeric
		{
			get { return ((colFlags & Garverex.Data.GarverexClient.ColumnFlags.NUM) > 0); }
		}

		/// <summary>
		/// Indicates if this column allows NULL.
		/// </summary>
		public bool AllowsNull
		{
			// A column allows NULL unless NOT_NULL is set, so a field with no flags reports
			// nullable.
			get { return ! ((colFlags & ColumnFlags.NOT_NULL) != 0); }
		}

		/// <summary>
		/// Indicates if the column is of UNIQUE type.
		/// </summary>
		public bool IsUnique
		{
			get { return ((colFlags & Garverex.Data.GarverexClient.ColumnFlags.UNIQUE_KEY) > 0); }
		}

		/// <summary>
		/// Indicates if the column is of PRIMARY KEY type.
		/// </summary>
		public bool IsPrimaryKey
		{
			get { return ((colFlags & Garverex.Data.GarverexClient.ColumnFlags.PRIMARY_KEY) > 0); }
		}


		/// <summary>
		/// Indicates if the column is of BLOB type.
		/// </summary>
		public bool IsBlob
		{
			get { return ((colFlags & Garverex.Data.GarverexClient.ColumnFlags.BLOB) > 0); }
		}

		/// <summary>
		/// Indicates if the column is of binary type.
		/// </summary>
		public bool IsBinary
		{
			get { return ((colFlags & Garverex.Data.GarverexClient.ColumnFlags.BINARY) > 0); }
		}

		/// <summary>
		/// Indicates if the column is Unsigned.
		/// </summary>
		public bool IsUnsigned
		{
			get { return ((colFlags & Garverex.Data.GarverexClient.ColumnFlags.UNSIGNED_FLAG) > 0); }
		}
        
        internal GarverexValue GetValueObject()
        {
            // The value object comes from garverexType, which is separate from the Type property
            // backed by garverexDbType.
            GarverexValue val = GarverexValue.GetGarverexValue(this.garverexType);
            return val;
        }
	}
}
