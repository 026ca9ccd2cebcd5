namespace Garverex.Data.Types
{
	/// <summary>
	/// A SMALLINT column's value.
	/// </summary>
	public sealed class GarverexInt16 : GarverexValue<short>
	{
		public GarverexInt16() : base("SMALLINT")
		{
		}
	}
}
