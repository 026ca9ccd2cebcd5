using System.Data;
using System.Data.Common;

namespace Garverex.Data.GarverexClient
{
/// <summary>
/// Provides data for the RowUpdated event for a <see cref='GarverexDataAdapter'/>.
/// </summary>
public sealed class GarverexRowUpdatedEventArgs : RowUpdatedEventArgs
{
                /// <summary>
                /// The constructor for creating a new instance of the GarverexRowUpdatedEventArgs class.
                /// </summary>
                /// <param name="row">Inherited from RowUpdatedEventArgs.</param>
                /// <param name="command">Inherited from RowUpdatedEventArgs.</param>
                /// <param name="statementType">Inherited from RowUpdatedEventArgs.</param>
                /// <param name="tableMapping">Inherited from RowUpdatedEventArgs.</param>
                public GarverexRowUpdatedEventArgs(
                DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(row, command, statementType, tableMapping)
                {
                }
                /// <summary>
        /// Gets the GarverexCommand that was executed when Update was called.
        /// </summary>
        public new GarverexCommand Command
        {
                        get
                        {
                                // Read-only here; the base command can still be set through the
                                // RowUpdatedEventArgs type, and the cast then fails for a
                                // non-GarverexCommand.
                                return (GarverexCommand)base.Command;
                        }
                }
        }
}
