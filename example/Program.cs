using System;
using Garverex.Data.GarverexClient;

// Opens a connection, creates a table, inserts rows through a prepared command inside a
// transaction, and reads them back. The data source name is the first argument, garverex if none.
string szDsn = args.Length > 0 ? args[0] : "garverex";
using (GarverexConnection connection = new GarverexConnection("DSN=" + szDsn + ";UID=postgres;Trace=0"))
{
	connection.Open();
	new GarverexCommand("DROP TABLE IF EXISTS example", connection).ExecuteNonQuery();
	new GarverexCommand("CREATE TABLE example (id integer, name varchar(40), born date)", connection).ExecuteNonQuery();

	GarverexTransaction transaction = connection.BeginTransaction();
	GarverexCommand insert = new GarverexCommand("INSERT INTO example VALUES (?, ?, ?)", connection);
	GarverexParameter id = new GarverexParameter("id", 0);
	GarverexParameter name = new GarverexParameter("name", "");
	GarverexParameter born = new GarverexParameter("born", DateTime.Today);
	insert.Parameters.Add(id);
	insert.Parameters.Add(name);
	insert.Parameters.Add(born);
	insert.Prepare();
	string[] names = { "Ada", "Grace", "Edsger" };
	for (int i = 0; i < names.Length; i++)
	{
		id.Value = i + 1;
		name.Value = names[i];
		born.Value = new DateTime(1900 + 10 * i, 1, 1);
		insert.ExecuteNonQuery();
	}
	transaction.Commit();

	GarverexCommand select = new GarverexCommand("SELECT id, name, born FROM example ORDER BY id", connection);
	using (GarverexDataReader reader = select.ExecuteReader())
	{
		while (reader.Read())
			Console.WriteLine("{0} {1} {2:yyyy-MM-dd}", reader.GetInt32(0), reader.GetString(1), reader.GetDateTime(2));
	}
}
