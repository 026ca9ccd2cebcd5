using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// A parameter of a <see cref="GarverexCommand"/>.
	/// </summary>
	/// <remarks>
	/// Its value is kept in unmanaged memory, in the C layout its type binds with, and stays there
	/// between executions, so that a new value is written in place of the bound one.
	/// </remarks>
	public sealed unsafe class GarverexParameter : IDbDataParameter
	{
		/// <summary>
		/// The length indicator that NativeDriver.BindParameter binds. The native driver reads it
		/// at execute time, so it stays in unmanaged memory for as long as the parameter.
		/// </summary>
		internal int* pnSize = (int*)Marshal.AllocHGlobal(sizeof(int));
		/// <summary>
		/// Set when the memory moved or the type changed, so the bound address is stale.
		/// </summary>
		internal bool bRebindNeeded = true;
		internal void* pVoid;
		GarverexDbType storedType;
		int size;

		public GarverexParameter()
		{
			ParameterName = "";
			SourceColumn = "";
			Direction = ParameterDirection.Input;
			SourceVersion = DataRowVersion.Current;
		}

		public GarverexParameter(string parameterName, object value) : this()
		{
			ParameterName = parameterName;
			Value = value;
		}

		~GarverexParameter()
		{
			if (pVoid != null)
				Marshal.FreeHGlobal((IntPtr)pVoid);
			Marshal.FreeHGlobal((IntPtr)pnSize);
		}

		/// <summary>
		/// Gets or sets the type the value binds as; a prepared statement sets the type it describes.
		/// </summary>
		public GarverexDbType GarverexDbType { get; set; }
		public DbType DbType { get; set; }
		public ParameterDirection Direction { get; set; }
		public bool IsNullable { get { return true; } }
		public string ParameterName { get; set; }
		public string SourceColumn { get; set; }
		public DataRowVersion SourceVersion { get; set; }
		public object Value { get; set; }
		public byte Precision { get; set; }
		public byte Scale { get; set; }

		/// <summary>
		/// Gets or sets the size of the value's memory in bytes, a text's terminator included.
		/// </summary>
		public int Size
		{
			get { return size; }
			set { size = value; }
		}

		/// <summary>
		/// Writes the value to its memory in the layout of GarverexDbType. A value whose type does
		/// not fit is left for BindParameter to refuse.
		/// </summary>
		internal void Store(Encoding encoding)
		{
			byte[] text = null;
			if (GarverexDbType == GarverexDbType.String && Value is string)
				text = encoding.GetBytes((string)Value + "\0");
			// 16 bytes hold the largest fixed layout, the TIMESTAMP struct.
			int nNeeded = text != null ? text.Length : 16;
			if (pVoid == null || nNeeded > size)
			{
				size = Math.Max(size, nNeeded);
				pVoid = (void*)(pVoid == null ? Marshal.AllocHGlobal(size) : Marshal.ReAllocHGlobal((IntPtr)pVoid, size));
				bRebindNeeded = true;
			}
			if (GarverexDbType != storedType)
			{
				storedType = GarverexDbType;
				bRebindNeeded = true;
			}

			short* p = (short*)pVoid;
			if (text != null)
				Marshal.Copy(text, 0, (IntPtr)pVoid, text.Length);
			else if (Value is int)
				*(int*)pVoid = (int)Value;
			else if (Value is short)
				*p = (short)Value;
			else if (Value is double || Value is float || Value is decimal)
				*(double*)pVoid = Convert.ToDouble(Value);
			else if (Value is TimeSpan)
			{
				TimeSpan time = (TimeSpan)Value;
				p[0] = (short)time.Hours;
				p[1] = (short)time.Minutes;
				p[2] = (short)time.Seconds;
			}
			else if (Value is DateTime)
			{
				// The TIMESTAMP struct; the DATE struct is its first three fields.
				DateTime dt = (DateTime)Value;
				p[0] = (short)dt.Year;
				p[1] = (short)dt.Month;
				p[2] = (short)dt.Day;
				p[3] = (short)dt.Hour;
				p[4] = (short)dt.Minute;
				p[5] = (short)dt.Second;
				*(int*)(p + 6) = (int)(dt.Ticks % TimeSpan.TicksPerSecond * 100);
			}
		}
	}
}
