// SQL Server stand-in: a small TDS server on 127.0.0.1 for the service's System.Data.SqlClient.
// It takes any login and runs every batch, sp_executesql call and transaction request on a
// SQLite database file (Microsoft.Data.Sqlite), rewriting first the T-SQL that SQLite lacks.
// Started with a schema (T-SQL CREATE TABLEs), it makes the database file from it when the file
// is new. Usage: SqlServer --db FILE [--schema FILE] [--port 1433]
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Program
{
	static int Main(string[] args)
	{
		string db = "garmezo.db", schema = null;
		int port = 1433;
		for (int i = 0; i + 1 < args.Length; i += 2)
		{
			if (args[i] == "--db") db = args[i + 1];
			else if (args[i] == "--schema") schema = args[i + 1];
			else if (args[i] == "--port") port = int.Parse(args[i + 1]);
		}
		string connStr = new SqliteConnectionStringBuilder { DataSource = db }.ToString();
		using (var conn = new SqliteConnection(connStr))
		{
			conn.Open();
			using var cmd = conn.CreateCommand();
			cmd.CommandText = "PRAGMA journal_mode=WAL";
			cmd.ExecuteNonQuery();
			cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'";
			if (Convert.ToInt64(cmd.ExecuteScalar()) == 0 && schema != null)
			{
				cmd.CommandText = Dialect.Schema(File.ReadAllText(schema));
				cmd.ExecuteNonQuery();
			}
		}
		var listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, database {Path.GetFullPath(db)}");
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => new Session(client, connStr).Run()) { IsBackground = true }.Start();
		}
	}
}
