/*
 * Reads and writes string key/value rows in dbo.AppSettings, each call on its own connection from
 * the factory. Typed readers parse the raw string and fall back to a caller-supplied default.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using ZalbeTix.Core.Abstractions;

namespace ZalbeTix.Data.Services;

public sealed class AppSettingsService : IAppSettingsService
{
    private readonly IDbConnectionFactory _factory;
    public AppSettingsService(IDbConnectionFactory factory) { _factory = factory; }

    public async Task<string?> GetAsync(string key)
    {
        using IDbConnection conn = _factory.Create();
        return await conn.ExecuteScalarAsync<string?>(
            "SELECT [Value] FROM dbo.AppSettings WHERE [Key] = @Key;", new { Key = key }).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses with the invariant culture, so "12.5" gives 12.5 whatever the machine locale; a
    /// missing key, a NULL value or unparsable text yields fallback.
    /// </summary>
    public async Task<decimal> GetDecimalAsync(string key, decimal fallback)
    {
        var raw = await GetAsync(key).ConfigureAwait(false);
        return decimal.TryParse(raw, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fallback;
    }

    public async Task<bool> GetBoolAsync(string key, bool fallback)
    {
        var raw = await GetAsync(key).ConfigureAwait(false);
        // bool.TryParse accepts only true/false in any letter case, so a stored "1" returns
        // fallback.
        return bool.TryParse(raw, out var b) ? b : fallback;
    }

    public async Task SetAsync(string key, string? value)
    {
        using IDbConnection conn = _factory.Create();
        // MERGE inserts the key when it is absent and otherwise overwrites its value, stamping
        // UpdatedAt in UTC either way.
        await conn.ExecuteAsync(@"
MERGE dbo.AppSettings AS t
USING (SELECT @Key AS [Key]) AS s ON t.[Key] = s.[Key]
WHEN MATCHED THEN UPDATE SET [Value] = @Value, UpdatedAt = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT ([Key], [Value], UpdatedAt) VALUES (@Key, @Value, SYSUTCDATETIME());",
            new { Key = key, Value = value }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<string, string?>> GetAllAsync()
    {
        using IDbConnection conn = _factory.Create();
        var rows = await conn.QueryAsync<(string Key, string? Value)>(
            "SELECT [Key], [Value] FROM dbo.AppSettings;").ConfigureAwait(false);
        // Lookups ignore case; two stored keys that differ only by case make ToDictionary throw.
        return rows.ToDictionary(r => r.Key, r => r.Value, System.StringComparer.OrdinalIgnoreCase);
    }
}
