using System;

namespace Garverex.Data.Types
{
	/// <summary>
	/// A binary column's value.
	/// </summary>
	public sealed class GarverexBinary : GarverexValue<byte[]>
	{
		public GarverexBinary() : base("VARBINARY")
		{
		}

		/// <summary>
		/// Gets the bytes as hexadecimal text, two digits a byte.
		/// </summary>
		public override string ToString()
		{
			return Convert.ToHexString(Value);
		}
	}
}
