using System;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// A statement that the driver prepared, executed with a command's parameters.
	/// </summary>
	internal sealed class PreparedStatement
	{
		Driver driver;
		IntPtr hStmt;
		/// <summary>
		/// The described parameters, in marker order, named after the command's parameters.
		/// </summary>
		GarverexField[] fields;
		int nExecutionCount;

		public PreparedStatement(Driver driver, GarverexConnection connection, IntPtr hStmt, string szCursorName, GarverexField[] fields)
		{
			this.driver = driver;
			this.hStmt = hStmt;
			this.fields = fields;
		}

		public CommandResult Execute(GarverexParameterCollection parameters)
		{
			nExecutionCount++;
			for (int i = 0; i < fields.Length; i++)
			{
				GarverexParameter parameter = (GarverexParameter)parameters[fields[i].ColumnName];
				// The described type overrides the type the parameter was given.
				parameter.GarverexDbType = fields[i].Type;
				parameter.Store(driver.Encoding);
				// A new statement has none of the parameter's bindings yet.
				if (nExecutionCount == 1)
					parameter.bRebindNeeded = true;
				driver.BindParameter(hStmt, (short)(i + 1), fields[i], parameter);
				parameter.bRebindNeeded = false;
			}
			return driver.ExecuteStatement(hStmt, nExecutionCount);
		}
	}
}
