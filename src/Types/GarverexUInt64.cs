namespace Garverex.Data.Types
{
	/// <summary>
	/// An unsigned BIGINT column's value.
	/// </summary>
	public sealed class GarverexUInt64 : GarverexValue<ulong>
	{
		public GarverexUInt64() : base("BIGINT UNSIGNED")
		{
		}
	}
}
