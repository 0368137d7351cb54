// Stand-in for SQL Server, for the tests and the example of UtilitiesLibrary. It is not SQL Server:
// it listens on a loopback port, speaks enough TDS for System.Data.SqlClient (no TLS) and hands
// the SQL, translated where T-SQL and SQLite differ, to a SQLite database.
//
//   dotnet run --project stubs/SqlServerStandIn -- [--port 14330] [--database file]
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

static class Program
{
    static void Main(string[] args)
    {
        int port = 14330;
        string database = null;

        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port")
                port = int.Parse(args[i + 1]);
            else if (args[i] == "--database")
                database = args[i + 1];
        }

        // Each start begins with an empty database.
        database ??= Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + port + ".db");

        SqlEngine.CreateDatabase(database);

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", database " + database);

        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new TdsSession(client, new SqlEngine(database)).Run()) { IsBackground = true }.Start();
        }
    }
}
