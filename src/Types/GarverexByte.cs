namespace Garverex.Data.Types
{
	/// <summary>
	/// A TINYINT column's value.
	/// </summary>
	public sealed class GarverexByte : GarverexValue<sbyte>
	{
		public GarverexByte() : base("TINYINT")
		{
		}
	}
}
