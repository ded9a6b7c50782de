/*
 * Runs a first start against a newly created empty database. It creates the database through
 * master, runs DatabaseBootstrap and LocalSchemaUpgrader, checks that the health service can reach
 * it, and logs in with the seeded admin PIN. Running the schema upgrade twice must succeed both
 * times, so the upgrade is idempotent.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using ZalbeTix.Data;
using ZalbeTix.Data.Services;

namespace ZalbeTix.Tests;

[Collection("db")]
public sealed class DatabaseStartTests
{
    private readonly SqlStandIn _db;
    public DatabaseStartTests(SqlStandIn db) => _db = db;

    // İlk kurulum: bağlantı ekranının oluşturduğu boş veritabanında program açılır ve Yönetici 1234 ile girer.
    [Fact]
    public async Task FreshDatabase_GetsSchema_AndSeededAdminLogsIn()
    {
        // The first 12 hex characters of a new GUID give each run its own database name.
        var name = "zt_start_" + Guid.NewGuid().ToString("N")[..12];
        await using (var conn = new SqlConnection(_db.ConnectionString("master")))
        {
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"IF DB_ID(N'{name}') IS NULL CREATE DATABASE [{name}];";
            await cmd.ExecuteNonQueryAsync();
        }
        var cs = _db.ConnectionString(name);
        // The database already exists empty at this point, so EnsureDatabaseAsync has to accept an
        // existing database.
        Assert.True((await DatabaseBootstrap.EnsureDatabaseAsync(cs)).Ok);

        var factory = new SqlConnectionFactory(cs);
        var upgrader = new LocalSchemaUpgrader(factory, NullLogger<LocalSchemaUpgrader>.Instance);
        Assert.True(await upgrader.EnsureSchemaAsync(), upgrader.LastError);
        // The second call runs on the schema built by the first and must still succeed.
        Assert.True(await upgrader.EnsureSchemaAsync(), upgrader.LastError);
        Assert.True(await new DbConnectionHealthService(factory).IsDbReachableAsync());

        var auth = new AuthService(factory, NullLogger<AuthService>.Instance);
        // The PIN is all the login needs: LoginAsync returns the matching user, or null User when
        // no PIN matches.
        var (admin, _) = await auth.LoginAsync("1234");
        Assert.NotNull(admin);
        Assert.Equal("Yönetici", admin.Name);
        Assert.True(admin.IsAdmin);
        // A PIN that no seeded user has gives no user.
        Assert.Null((await auth.LoginAsync("9876")).User);
    }
}
