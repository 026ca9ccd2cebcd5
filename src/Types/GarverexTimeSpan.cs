namespace Garverex.Data.Types
{
	/// <summary>
	/// A TIME column's value.
	/// </summary>
	public sealed class GarverexTimeSpan : GarverexValue<System.TimeSpan>
	{
		public GarverexTimeSpan() : base("TIME")
		{
		}
	}
}
