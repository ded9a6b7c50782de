/*
 * Logs a user in by PIN alone. Every active user is loaded with their role name and admin flag,
 * and the PIN is checked against each stored hash and salt. The first match gets its role's
 * permission codes and a fresh LastLoginAt.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Security;

namespace ZalbeTix.Data.Services;

public sealed class AuthService : IAuthService
{
    private readonly IDbConnectionFactory _factory;
    private readonly ILogger<AuthService> _logger;

    public AuthService(IDbConnectionFactory factory, ILogger<AuthService> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    /// <summary>PIN doğrula; başarılı ise kullanıcı + izin listesi döndür.</summary>
    public async Task<(User? User, IReadOnlyList<string> Permissions)> LoginAsync(string pin)
    {
        // Blank input returns the same empty result as a wrong PIN, without touching the database.
        if (string.IsNullOrWhiteSpace(pin)) return (null, System.Array.Empty<string>());

        using IDbConnection conn = _factory.Create();

        var users = await conn.QueryAsync<User>(@"
SELECT u.*, r.Name AS RoleName, r.IsAdmin
FROM dbo.Users u INNER JOIN dbo.Roles r ON r.Id = u.RoleId
WHERE u.IsActive = 1 ORDER BY u.Id;").ConfigureAwait(false);

        User? user = null;
        // Candidates are checked in ascending Id order, so if two active users share a PIN the
        // lower Id wins.
        foreach (var candidate in users)
            if (PinHasher.Verify(pin, candidate.PinHash, candidate.PinSalt))
            { user = candidate; break; }

        if (user is null) return (null, System.Array.Empty<string>());

        var perms = (await conn.QueryAsync<string>(@"
SELECT p.Code FROM dbo.RolePermissions rp
INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
WHERE rp.RoleId = @R;", new { R = user.RoleId }).ConfigureAwait(false)).ToList();

        // Runs only after a match, on the same connection, so failed attempts leave LastLoginAt
        // unchanged.
        await conn.ExecuteAsync("UPDATE dbo.Users SET LastLoginAt = SYSUTCDATETIME() WHERE Id = @Id;",
            new { user.Id }).ConfigureAwait(false);

        _logger.LogInformation("Giriş: {Name} ({Role})", user.Name, user.RoleName);
        return (user, perms);
    }
}
