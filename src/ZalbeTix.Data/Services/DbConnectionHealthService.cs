using ZalbeTix.Core.Abstractions;
using Dapper;

namespace ZalbeTix.Data.Services;

/// <summary>Hafif bağlantı sağlık kontrolü — kalıcı yapılandırılmış bir DB yoksa sorgu denemez.
/// Kısa (3sn) statement timeout verilir: sunucu kapalıysa bile UI donmasın diye.</summary>
public sealed class DbConnectionHealthService : IConnectionHealthService
{
    private readonly IDbConnectionFactory _factory;
    public DbConnectionHealthService(IDbConnectionFactory factory) => _factory = factory;

    public async Task<bool> IsDbReachableAsync(CancellationToken ct = default)
    {
        if (!_factory.IsConfigured) return false;
        try
        {
            using var conn = _factory.Create();
            var v = await conn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT 1;", commandTimeout: 3, cancellationToken: ct)).ConfigureAwait(false);
            return v == 1;
        }
        catch { return false; }
    }
}
