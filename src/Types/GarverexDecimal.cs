namespace Garverex.Data.Types
{
	/// <summary>
	/// A NUMERIC or DECIMAL column's value.
	/// </summary>
	public sealed class GarverexDecimal : GarverexValue<decimal>
	{
		public GarverexDecimal() : base("DECIMAL")
		{
		}
	}
}
