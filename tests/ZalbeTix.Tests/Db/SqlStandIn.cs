// Test fixture for the SQL Server stand-in (stubs/SqlServer): runs it in-process on a free 127.0.0.1 port and
// hands out fresh databases made the way the program makes them.
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using SqlServerStandIn;
using ZalbeTix.Data;
using ZalbeTix.Data.Services;

namespace ZalbeTix.Tests;

/// <summary>
/// With xUnit, every test class marked [Collection("db")] shares one SqlStandIn instance, and tests
/// in that collection do not run in parallel.
/// </summary>
[CollectionDefinition("db")]
public sealed class DbCollection : ICollectionFixture<SqlStandIn> { }

public sealed class SqlStandIn : IDisposable
{
    private readonly StandInServer _server;

    public SqlStandIn()
    {
        // ZALBETIX_PG, when set, overrides the PgConnectionString given to the engine.
        var pg = Environment.GetEnvironmentVariable("ZALBETIX_PG");
        _server = new StandInServer(new EngineOptions
        {
            PgConnectionString = string.IsNullOrWhiteSpace(pg) ? "Host=127.0.0.1;Username=zalbetix;Password=zalbetix" : pg
        });
        // Start(0) lets the server pick a free port and returns the port it bound. Port then feeds
        // every connection string.
        Port = _server.Start(0);
    }

    public int Port { get; }

    public string ConnectionString(string database) =>
        $"Data Source=127.0.0.1,{Port};Initial Catalog={database};User ID=sa;Password=standin;Encrypt=False;Connect Timeout=10";

    public async Task<SqlConnectionFactory> NewDatabaseAsync(bool schema = true)
    {
        // The name uses 16 hex characters from a new GUID, so databases made in one test run do
        // not collide.
        var name = "zt_" + Guid.NewGuid().ToString("N")[..16];
        await using (var conn = new SqlConnection(ConnectionString("master")))
        {
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"IF DB_ID(N'{name}') IS NULL CREATE DATABASE [{name}]";
            await cmd.ExecuteNonQueryAsync();
        }
        var factory = new SqlConnectionFactory(ConnectionString(name));
        // Pass schema: false to get an empty database, as DatabaseStartTests needs for its
        // bootstrap path.
        if (schema)
        {
            var upgrader = new LocalSchemaUpgrader(factory, NullLogger<LocalSchemaUpgrader>.Instance);
            Assert.True(await upgrader.EnsureSchemaAsync(), upgrader.LastError);
        }
        return factory;
    }

    public void Dispose()
    {
        // Idle pooled connections are closed first, so that none stay open to the server after it
        // stops.
        SqlConnection.ClearAllPools();
        _server.Stop();
    }
}
