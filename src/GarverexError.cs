namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// This class is used to provide a container for driver error conditions which can be returned
	/// to the underlying provider.
	/// </summary>
	public class GarverexError
	{
		private string		level;
		private int			code;
		private string		message;

		public GarverexError(string level, int code, string message)
		{
			this.level = level;
			this.code = code;
			this.message = message;
		}

		public string Level
		{
			get { return level; }
		}

		public int Code
		{
			get { return code; }
		}

		public string Message
		{
			get { return message; }
		}
	}
}
