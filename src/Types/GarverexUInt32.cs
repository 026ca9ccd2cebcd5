namespace Garverex.Data.Types
{
	/// <summary>
	/// An unsigned INTEGER column's value.
	/// </summary>
	public sealed class GarverexUInt32 : GarverexValue<uint>
	{
		public GarverexUInt32() : base("INTEGER UNSIGNED")
		{
		}
	}
}
