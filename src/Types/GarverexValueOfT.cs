using System;

namespace Garverex.Data.Types
{
	/// <summary>
	/// Base class of the values that hold one .NET value of type T.
	/// </summary>
	public abstract class GarverexValue<T> : GarverexValue
	{
		protected GarverexValue(string szTypeName) : base(szTypeName)
		{
		}

		/// <summary>
		/// Gets the value read from the column.
		/// </summary>
		public T Value { get; internal set; }

		public override object ValueAsObject
		{
			get { return Value; }
		}

		public override Type SystemType
		{
			get { return typeof(T); }
		}
	}
}
