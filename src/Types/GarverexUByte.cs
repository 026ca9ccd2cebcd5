namespace Garverex.Data.Types
{
	/// <summary>
	/// A BIT column's value.
	/// </summary>
	public sealed class GarverexUByte : GarverexValue<byte>
	{
		public GarverexUByte() : base("BIT")
		{
		}
	}
}
