using System;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// Flags about a column, as GarverexField reads them.
	/// </summary>
	[Flags]
	internal enum ColumnFlags
	{
		NOT_NULL = 1,
		PRIMARY_KEY = 2,
		UNIQUE_KEY = 4,
		BLOB = 8,
		UNSIGNED_FLAG = 16,
		BINARY = 32,
		AUTO_INCREMENT = 64,
		NUM = 128
	}
}
