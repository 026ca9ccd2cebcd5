namespace Garverex.Data.Types
{
	/// <summary>
	/// A BIGINT column's value.
	/// </summary>
	public sealed class GarverexInt64 : GarverexValue<long>
	{
		public GarverexInt64() : base("BIGINT")
		{
		}
	}
}
