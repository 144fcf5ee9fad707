// SQL Server stand-in, used on machines without SQL Server.
//
// A small TDS 7.4 server that speaks SQL Server's wire protocol to Mono's managed
// System.Data.SqlClient and hands every SQL batch and stored-procedure call to a local
// PostgreSQL server. Logins are PostgreSQL roles, databases are PostgreSQL databases and
// stored procedures are PostgreSQL functions (see TdsSession.cs for the conventions).
// SQL Server system objects (@@VERSION, SERVERPROPERTY, sys.databases, ...) come from
// sqlserver_emulation.sql, which is loaded into each database the first time it is used.
//
// Usage: SqlServerStandIn [--port 1433] [--pg-host HOST] [--pg-port 5432]
// Environment: SQLSAFE_PG_HOST, SQLSAFE_PG_PORT (used when the options are not given).

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Melretro.SQLsafe.Stubs.SqlServer
{
    internal sealed class Settings
    {
        public int Port = 1433;
        public string PgHost = "127.0.0.1";
        public int PgPort = 5432;
        public string EmulationSql;
        public string ServerName = Environment.MachineName.ToUpperInvariant();
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            var settings = new Settings();
            settings.PgHost = Environment.GetEnvironmentVariable("SQLSAFE_PG_HOST") ?? settings.PgHost;
            var envPort = Environment.GetEnvironmentVariable("SQLSAFE_PG_PORT");
            if (!string.IsNullOrEmpty(envPort))
                settings.PgPort = int.Parse(envPort);

            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": settings.Port = int.Parse(args[i + 1]); break;
                    case "--pg-host": settings.PgHost = args[i + 1]; break;
                    case "--pg-port": settings.PgPort = int.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("Usage: SqlServerStandIn [--port 1433] [--pg-host HOST] [--pg-port 5432]");
                        return 2;
                }
            }

            var sqlPath = Path.Combine(AppContext.BaseDirectory, "sqlserver_emulation.sql");
            settings.EmulationSql = File.ReadAllText(sqlPath);

            var listener = new TcpListener(IPAddress.Loopback, settings.Port);
            listener.Start();
            Log("listening on 127.0.0.1:" + settings.Port + ", PostgreSQL at " + settings.PgHost + ":" + settings.PgPort);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                Task.Run(() => new TdsSession(client, settings).Run());
            }
        }

        public static void Log(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }
    }
}
