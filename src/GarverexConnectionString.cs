using System;
using System.Collections;
using System.Text;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// Parses a connection string of <c>key=value;</c> pairs, whose values may stand in braces.
	/// </summary>
	/// <remarks>
	/// The provider's own keys are Pooling, Min Pool Size, Max Pool Size, Connection Lifetime,
	/// Connection Timeout and Trace; every other pair goes to the ODBC driver as it is.
	/// </remarks>
	internal sealed class GarverexConnectionString
	{
		/// <summary>
		/// The pairs for the ODBC driver, in the order given, each as it was written.
		/// </summary>
		ArrayList odbcPairs = new ArrayList();

		public GarverexConnectionString(string szConnectionString)
		{
			DataSourceName = "";
			UserId = "";
			Password = "";
			Pooling = true;
			ConnectionTimeout = 15;
			MaxPoolSize = 100;

			string s = szConnectionString;
			int pos = 0;
			while (pos < s.Length)
			{
				int equals = s.IndexOf('=', pos);
				if (equals < 0)
					break;
				// A braced value runs to its closing brace, and may hold semicolons.
				int end = equals + 1;
				if (s.Substring(end).TrimStart().StartsWith("{"))
					end = s.IndexOf('}', end);
				end = end < 0 ? -1 : s.IndexOf(';', end);
				if (end < 0)
					end = s.Length;
				string szKey = s.Substring(pos, equals - pos).Trim();
				string szRaw = s.Substring(equals + 1, end - equals - 1).Trim();
				string szValue = szRaw.StartsWith("{") ? szRaw.Trim('{', '}') : szRaw;
				if (szKey.Length > 0)
					SetValue(szKey, szValue, szKey + "=" + szRaw);
				pos = end + 1;
			}
		}

		private void SetValue(string szKey, string szValue, string szPair)
		{
			switch (szKey.ToLowerInvariant())
			{
				case "pooling":
					Pooling = ToBoolean(szValue);
					return;
				case "min pool size":
					MinPoolSize = int.Parse(szValue);
					return;
				case "max pool size":
					MaxPoolSize = int.Parse(szValue);
					return;
				case "connection lifetime":
					ConnectionLifetime = int.Parse(szValue);
					return;
				case "connection timeout":
					ConnectionTimeout = int.Parse(szValue);
					return;
				case "trace":
					Trace = ToBoolean(szValue);
					return;
				case "dsn":
					DataSourceName = szValue;
					break;
				case "uid":
					UserId = szValue;
					break;
				case "pwd":
					Password = szValue;
					break;
			}
			odbcPairs.Add(new DictionaryEntry(szKey, szPair));
		}

		private static bool ToBoolean(string szValue)
		{
			switch (szValue.ToLowerInvariant())
			{
				case "true":
				case "yes":
				case "1":
					return true;
				case "false":
				case "no":
				case "0":
					return false;
			}
			throw new ArgumentException("Invalid boolean value in connection string: " + szValue);
		}

		public string DataSourceName { get; private set; }
		public string UserId { get; private set; }
		public string Password { get; private set; }
		public bool Pooling { get; private set; }
		public int MinPoolSize { get; private set; }
		public int MaxPoolSize { get; private set; }
		/// <summary>
		/// In seconds; 0, the default, sets no limit.
		/// </summary>
		public int ConnectionLifetime { get; private set; }
		/// <summary>
		/// In seconds, 15 by default.
		/// </summary>
		public int ConnectionTimeout { get; private set; }
		public bool Trace { get; private set; }

		/// <summary>
		/// Gets the pairs for the ODBC driver, with or without the password.
		/// </summary>
		public string GetConnectionString(bool includePassword)
		{
			StringBuilder sb = new StringBuilder();
			foreach (DictionaryEntry pair in odbcPairs)
			{
				if (includePassword || !"pwd".Equals(((string)pair.Key).ToLowerInvariant()))
					sb.Append(pair.Value).Append(';');
			}
			return sb.ToString();
		}
	}
}
