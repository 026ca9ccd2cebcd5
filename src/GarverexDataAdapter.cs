using System;
using System.Data;
using System.Data.Common;

namespace Garverex.Data.GarverexClient
{
	/// <summary>
	/// Fills a DataSet from a database and writes its changes back, through GarverexCommands.
	/// </summary>
	/// <example>
	/// <code>
	/// GarverexDataAdapter adapter = new GarverexDataAdapter(new GarverexCommand("select id, name from myTable", connection));
	/// DataTable table = new DataTable();
	/// adapter.Fill(table);
	/// </code>
	/// </example>
	public sealed class GarverexDataAdapter : DbDataAdapter, IDbDataAdapter
	{
		/// <summary>
		/// Raised before a command of Update runs against a row.
		/// </summary>
		public event EventHandler<GarverexRowUpdatingEventArgs> RowUpdating;

		/// <summary>
		/// Raised after a command of Update ran against a row.
		/// </summary>
		public event EventHandler<GarverexRowUpdatedEventArgs> RowUpdated;

		public GarverexDataAdapter()
		{
		}

		public GarverexDataAdapter(GarverexCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}

		public new GarverexCommand SelectCommand
		{
			get { return (GarverexCommand)((IDbDataAdapter)this).SelectCommand; }
			set { ((IDbDataAdapter)this).SelectCommand = value; }
		}

		public new GarverexCommand InsertCommand
		{
			get { return (GarverexCommand)((IDbDataAdapter)this).InsertCommand; }
			set { ((IDbDataAdapter)this).InsertCommand = value; }
		}

		public new GarverexCommand UpdateCommand
		{
			get { return (GarverexCommand)((IDbDataAdapter)this).UpdateCommand; }
			set { ((IDbDataAdapter)this).UpdateCommand = value; }
		}

		public new GarverexCommand DeleteCommand
		{
			get { return (GarverexCommand)((IDbDataAdapter)this).DeleteCommand; }
			set { ((IDbDataAdapter)this).DeleteCommand = value; }
		}

		protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new GarverexRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
		}

		protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new GarverexRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
		}

		protected override void OnRowUpdating(RowUpdatingEventArgs value)
		{
			if (RowUpdating != null)
				RowUpdating(this, (GarverexRowUpdatingEventArgs)value);
		}

		protected override void OnRowUpdated(RowUpdatedEventArgs value)
		{
			if (RowUpdated != null)
				RowUpdated(this, (GarverexRowUpdatedEventArgs)value);
		}
	}
}
