// Stand-in for Microsoft SQL Server, which can't be had on these machines. It listens on 127.0.0.1
// and speaks enough TDS 7.4 (no encryption) for Mono's System.Data.SqlClient: pre-login, login,
// SQL batches, RPC sp_executesql with typed parameters and transaction-manager requests. Each client
// connection gets its own PostgreSQL connection; the T-SQL that the project uses is translated by
// TSql.cs and the values are handed on as parameters.
// usage: SqlServer <port> <PostgreSQL connection string> [file.sql ...]
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: SqlServer <port> <PostgreSQL connection string> [file.sql ...]");
            return 2;
        }
        var target = new NpgsqlConnectionStringBuilder(args[1]) { Pooling = false };
        string database = target.Database ?? "cgss";
        var admin = new NpgsqlConnectionStringBuilder(target.ConnectionString) { Database = "postgres" };
        await using (var conn = new NpgsqlConnection(admin.ConnectionString))
        {
            await conn.OpenAsync();
            string quoted = "\"" + database.Replace("\"", "\"\"") + "\"";
            foreach (var sql in new[] { $"DROP DATABASE IF EXISTS {quoted} WITH (FORCE)", $"CREATE DATABASE {quoted}" })
                await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
        }
        target.Database = database;
        using (var setup = new Executor(target.ConnectionString))
        {
            setup.RunNative("CREATE EXTENSION citext; CREATE SCHEMA sys; " +
                "CREATE VIEW sys.tables AS SELECT c.relname::citext AS name FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
                "WHERE n.nspname = current_schema() AND c.relkind = 'r'");
            foreach (var file in args.Skip(2))
                setup.RunScript(File.ReadAllText(file));
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}, database {database}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => new TdsSession(client, target.ConnectionString).Run());
        }
    }
}
