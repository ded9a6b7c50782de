// Stand-in for Microsoft SQL Server (not the real server): starts the TDS listener on 127.0.0.1 that runs the
// project's T-SQL on a local PostgreSQL. Options: --port N (default 1433), --pg "<Npgsql connection string>".
using SqlServerStandIn;

int port = 1433;
string pg = "Host=127.0.0.1;Username=zalbetix;Password=zalbetix";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--pg") pg = args[i + 1];
}

var server = new StandInServer(new EngineOptions { PgConnectionString = pg });
Console.WriteLine($"listening on 127.0.0.1:{server.Start(port)}");
Thread.Sleep(Timeout.Infinite);
