/*
 * Adds lookup by name to an ArrayList of a command's parameters: IndexOf scans for a matching
 * ParameterName, and the name indexer and RemoveAt use GetIndex, which throws
 * IndexOutOfRangeException for an absent name.
 */
using System;
using System.Collections;
using System.Data;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// The parameters of a <see cref="GarverexCommand"/>, in the order of its markers.
	/// </summary>
	public sealed class GarverexParameterCollection : ArrayList, IDataParameterCollection
	{
		public object this[string parameterName]
		{
			get { return this[GetIndex(parameterName)]; }
			set { this[GetIndex(parameterName)] = value; }
		}

		public bool Contains(string parameterName)
		{
			return IndexOf(parameterName) >= 0;
		}

		public int IndexOf(string parameterName)
		{
			for (int i = 0; i < Count; i++)
			{
				// Names compare ordinally and case-sensitively, and the first match wins, so a
				// duplicate name is never found.
				if (((GarverexParameter)this[i]).ParameterName == parameterName)
					return i;
			}
			return -1;
		}

		public void RemoveAt(string parameterName)
		{
			RemoveAt(GetIndex(parameterName));
		}

		private int GetIndex(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
				throw new IndexOutOfRangeException("Unable to find parameter " + parameterName);
			return index;
		}
	}
}
