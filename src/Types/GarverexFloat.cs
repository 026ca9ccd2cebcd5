namespace Garverex.Data.Types
{
	/// <summary>
	/// A REAL column's value.
	/// </summary>
	public sealed class GarverexFloat : GarverexValue<float>
	{
		public GarverexFloat() : base("REAL")
		{
		}
	}
}
