using System.Data;
using System.Data.Common;

namespace Garverex.Data.GarverexClient
{
/// <summary>
/// Encapsulates the event arguments for the RowUpdating event, such as the SQL statement that is executed when the Update method of a <see cref='GarverexDataAdapter'/> is called.
/// </summary>
public sealed class GarverexRowUpdatingEventArgs : RowUpdatingEventArgs
{
/// <summary>
/// The constructor for creating a new instance of the GarverexRowUpdatingEventArgs class.
/// </summary>
/// <param name="row">Inherited from RowUpdatingEventArgs.</param>
/// <param name="command">Inherited from RowUpdatingEventArgs.</param>
/// <param name="statementType">Inherited from RowUpdatingEventArgs.</param>
/// <param name="tableMapping">Inherited from RowUpdatingEventArgs.</param>
public GarverexRowUpdatingEventArgs(
DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(row, command, statementType, tableMapping)
{
}
/// <summary>
/// Gets or sets the GarverexCommand to execute when performing the Update.
/// </summary>
public new GarverexCommand Command
{
get
{
// The cast throws InvalidCastException if the base command was set to an IDbCommand that is not a
// GarverexCommand.
return (GarverexCommand)base.Command;
}
set
{
// A null value is passed through unchanged, so the base command can be cleared.
base.Command = value;
}
}
}
}
