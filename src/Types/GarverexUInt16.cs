namespace Garverex.Data.Types
{
	/// <summary>
	/// An unsigned SMALLINT column's value.
	/// </summary>
	public sealed class GarverexUInt16 : GarverexValue<ushort>
	{
		public GarverexUInt16() : base("SMALLINT UNSIGNED")
		{
		}
	}
}
