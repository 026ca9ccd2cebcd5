namespace Garverex.Data.Types
{
	/// <summary>
	/// A FLOAT or DOUBLE column's value.
	/// </summary>
	public sealed class GarverexDouble : GarverexValue<double>
	{
		public GarverexDouble() : base("DOUBLE")
		{
		}
	}
}
