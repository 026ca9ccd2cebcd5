namespace Garverex.Data.Types
{
	/// <summary>
	/// A character column's value.
	/// </summary>
	public sealed class GarverexString : GarverexValue<string>
	{
		public GarverexString() : base("VARCHAR")
		{
		}
	}
}
