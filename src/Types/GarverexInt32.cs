namespace Garverex.Data.Types
{
	/// <summary>
	/// An INTEGER column's value.
	/// </summary>
	public sealed class GarverexInt32 : GarverexValue<int>
	{
		public GarverexInt32() : base("INTEGER")
		{
		}
	}
}
