namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// The provider's types of columns and parameters.
	/// </summary>
	public enum GarverexDbType
	{
		String,
		Byte,
		Int16,
		Int32,
		Float,
		Double,
		Decimal,
		Date,
		Time,
		Timestamp,
		Datetime
	}
}
