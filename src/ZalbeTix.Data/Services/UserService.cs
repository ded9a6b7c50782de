/*
 * Reads and writes users, roles and role-permission links in SQL Server through Dapper. Each
 * method opens its own connection from the injected factory and disposes it before returning. Both
 * user reads share one query that joins each user to its role's name and admin flag. Saving a user
 * checks the name and four-digit PIN, refuses a PIN that already verifies for another active user,
 * then hashes it and either updates or inserts. Role saves rewrite the permission links inside one
 * transaction, and deactivation and role deletion check guard conditions first.
 */
using System.Data;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Security;
using Dapper;

namespace ZalbeTix.Data.Services;

/// <summary>Kullanıcılar, roller ve yetkiler.</summary>
public sealed class UserService : IUserService
{
    private readonly IDbConnectionFactory _factory;
    public UserService(IDbConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// Shared base query for ListAsync and GetByIdAsync; the inner join returns the role name and
    /// IsAdmin with each user and drops any user whose RoleId matches no role.
    /// </summary>
    private const string SelectUser = """
        SELECT u.*, r.Name AS RoleName, r.IsAdmin
        FROM dbo.Users u INNER JOIN dbo.Roles r ON r.Id = u.RoleId
        """;

    public async Task<IReadOnlyList<User>> ListAsync(bool includeInactive = false)
    {
        using var conn = _factory.Create();
        // With includeInactive false the active-only filter is appended before ORDER BY; otherwise
        // nothing is appended and every user comes back, sorted by name.
        var rows = await conn.QueryAsync<User>(
            SelectUser + (includeInactive ? "" : " WHERE u.IsActive = 1") + " ORDER BY u.Name;").ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<User?> GetByIdAsync(int id)
    {
        using var conn = _factory.Create();
        return await conn.QueryFirstOrDefaultAsync<User>(SelectUser + " WHERE u.Id = @Id;", new { Id = id }).ConfigureAwait(false);
    }

    public async Task<int> SaveAsync(User user, string? newPin)
    {
        if (string.IsNullOrWhiteSpace(user.Name)) throw new ArgumentException("Kullanıcı adı zorunlu.", nameof(user));
        // An Id of zero or below marks a new user, which must get a PIN; an existing user may pass
        // a null or blank PIN to keep the stored hash.
        if (user.Id <= 0 && string.IsNullOrWhiteSpace(newPin))
            throw new ArgumentException("Yeni kullanıcı için PIN zorunlu.", nameof(newPin));
        // A given PIN must be exactly four digit characters: "0427" passes, while "427" or "12a4"
        // throws. char.IsDigit also accepts non-ASCII Unicode decimal digits.
        if (!string.IsNullOrWhiteSpace(newPin) && (newPin.Length != 4 || !newPin.All(char.IsDigit)))
            throw new ArgumentException("PIN 4 haneli rakam olmalı.", nameof(newPin));

        using var conn = _factory.Create();

        if (!string.IsNullOrWhiteSpace(newPin))
        {
            // Aynı PIN başka aktif kullanıcıda varsa kayıt engellenir (kendi kaydı hariç).
            var others = await conn.QueryAsync<User>(
                "SELECT Id, PinHash, PinSalt FROM dbo.Users WHERE IsActive = 1 AND Id <> @Id;", new { Id = user.Id }).ConfigureAwait(false);
            // Each PIN has its own salt, so uniqueness is checked by verifying the new PIN against
            // every other active user's hash and salt. Id <> @Id stops a user from clashing with
            // its own current PIN, and for a new user nothing is excluded.
            if (others.Any(o => PinHasher.Verify(newPin, o.PinHash, o.PinSalt)))
                throw new InvalidOperationException("Bu PIN başka bir kullanıcıda kayıtlı — farklı bir PIN seçin.");
            // The new hash and salt are written onto the caller's user object, so parms below
            // picks them up.
            var (h, s) = PinHasher.Hash(newPin);
            user.PinHash = h; user.PinSalt = s;
        }

        // Name is trimmed and a blank phone is stored as NULL; when no new PIN is given, the hash
        // fields in parms are not used by the chosen UPDATE.
        var parms = new
        {
            user.Id, Name = user.Name.Trim(), user.PinHash, user.PinSalt, user.RoleId,
            Phone = string.IsNullOrWhiteSpace(user.Phone) ? null : user.Phone!.Trim(), user.IsActive
        };
        if (user.Id > 0)
        {
            // The two UPDATE texts differ only in setting PinHash and PinSalt, so editing a user
            // without a new PIN leaves the stored credentials untouched.
            var hashSql = string.IsNullOrWhiteSpace(newPin)
                ? "UPDATE dbo.Users SET Name=@Name, RoleId=@RoleId, Phone=@Phone, IsActive=@IsActive, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;"
                : "UPDATE dbo.Users SET Name=@Name, PinHash=@PinHash, PinSalt=@PinSalt, RoleId=@RoleId, Phone=@Phone, IsActive=@IsActive, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            await conn.ExecuteAsync(hashSql, parms).ConfigureAwait(false);
            return user.Id;
        }
        // OUTPUT INSERTED.Id returns the new row's identity, which is stored back on the user and
        // returned.
        user.Id = await conn.ExecuteScalarAsync<int>("""
            INSERT INTO dbo.Users (Name, PinHash, PinSalt, RoleId, Phone, IsActive, CreatedAt)
            OUTPUT INSERTED.Id VALUES (@Name, @PinHash, @PinSalt, @RoleId, @Phone, @IsActive, SYSUTCDATETIME());
            """, parms).ConfigureAwait(false);
        return user.Id;
    }

    public async Task SetActiveAsync(int id, bool isActive)
    {
        using var conn = _factory.Create();
        // The last-admin guard runs only when deactivating; activation goes straight to the
        // UPDATE.
        if (!isActive)
        {
            // Son aktif yöneticinin pasife alınması reddedilir
            var adminCount = await conn.ExecuteScalarAsync<int>("""
                SELECT COUNT(*) FROM dbo.Users u INNER JOIN dbo.Roles r ON r.Id = u.RoleId
                WHERE u.IsActive = 1 AND r.IsAdmin = 1 AND u.Id <> @Id;
                """, new { Id = id }).ConfigureAwait(false);
            var targetIsAdmin = await conn.ExecuteScalarAsync<bool>("""
                SELECT r.IsAdmin FROM dbo.Users u INNER JOIN dbo.Roles r ON r.Id = u.RoleId WHERE u.Id = @Id;
                """, new { Id = id }).ConfigureAwait(false);
            // adminCount counts active admins other than the target. If the target is the only
            // active admin, the count is 0 and the call throws; with a second active admin it is 1
            // and deactivation proceeds.
            if (targetIsAdmin && adminCount == 0)
                throw new InvalidOperationException("Son yönetici pasife alınamaz.");
        }
        await conn.ExecuteAsync("UPDATE dbo.Users SET IsActive = @A, UpdatedAt = SYSUTCDATETIME() WHERE Id = @Id;", new { Id = id, A = isActive }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Role>> GetRolesAsync()
    {
        using var conn = _factory.Create();
        // Admin roles sort first, then by name.
        var roles = (await conn.QueryAsync<Role>("SELECT * FROM dbo.Roles ORDER BY IsAdmin DESC, Name;").ConfigureAwait(false)).ToList();
        // All links are loaded in one query and grouped into a RoleId-to-codes map, so no query is
        // needed per role.
        var perms = (await conn.QueryAsync<(int RoleId, string Code)>(
            "SELECT rp.RoleId, p.Code FROM dbo.RolePermissions rp INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId;").ConfigureAwait(false))
            .GroupBy(x => x.RoleId).ToDictionary(g => g.Key, g => g.Select(x => x.Code).ToList());
        // A role with no links gets an empty list, not null.
        foreach (var r in roles) r.Permissions = perms.TryGetValue(r.Id, out var p) ? p : new();
        return roles;
    }

    public async Task<IReadOnlyList<Permission>> GetPermissionsAsync()
    {
        using var conn = _factory.Create();
        return (await conn.QueryAsync<Permission>("SELECT * FROM dbo.Permissions ORDER BY Id;").ConfigureAwait(false)).ToList();
    }

    public async Task<int> SaveRoleAsync(Role role)
    {
        if (string.IsNullOrWhiteSpace(role.Name)) throw new ArgumentException("Rol adı zorunlu.", nameof(role));
        using var conn = _factory.Create();
        // The connection is opened here because BeginTransaction needs an open connection.
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The UPDATE matches only rows with IsSystem = 0, so a system role keeps its name and
            // admin flag, but the permission rewrite below still runs for it.
            if (role.Id > 0)
                await conn.ExecuteAsync("UPDATE dbo.Roles SET Name=@Name, IsAdmin=@IsAdmin WHERE Id=@Id AND IsSystem=0;",
                    new { role.Id, Name = role.Name.Trim(), role.IsAdmin }, tx).ConfigureAwait(false);
            else
                role.Id = await conn.ExecuteScalarAsync<int>(
                    "INSERT INTO dbo.Roles (Name, IsAdmin) OUTPUT INSERTED.Id VALUES (@Name, @IsAdmin);",
                    new { Name = role.Name.Trim(), role.IsAdmin }, tx).ConfigureAwait(false);

            // Links are replaced wholesale: all are deleted and then recreated from
            // role.Permissions. Codes with no Permissions row are dropped by the SELECT. Dapper
            // expands @Codes into a parameter list, and the insert is skipped for an empty list.
            await conn.ExecuteAsync("DELETE FROM dbo.RolePermissions WHERE RoleId = @R;", new { R = role.Id }, tx).ConfigureAwait(false);
            if (role.Permissions.Count > 0)
                await conn.ExecuteAsync("""
                    INSERT INTO dbo.RolePermissions (RoleId, PermissionId)
                    SELECT @R, p.Id FROM dbo.Permissions p WHERE p.Code IN @Codes;
                    """, new { R = role.Id, Codes = role.Permissions }, tx).ConfigureAwait(false);
            tx.Commit();
            return role.Id;
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }

    /// <summary>Sistem rolü / atanmış rol silinemez.</summary>
    public async Task<bool> DeleteRoleAsync(int roleId)
    {
        using var conn = _factory.Create();
        // Returns false for a system role or for any role still assigned to a user, active or not.
        // An Id with no role passes the check, and the DELETE removes nothing but true is still
        // returned.
        var blocked = await conn.ExecuteScalarAsync<int>("""
            SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Roles WHERE Id = @R AND IsSystem = 1) THEN 1
            WHEN EXISTS (SELECT 1 FROM dbo.Users WHERE RoleId = @R) THEN 1 ELSE 0 END;
            """, new { R = roleId }).ConfigureAwait(false);
        if (blocked == 1) return false;
        await conn.ExecuteAsync("DELETE FROM dbo.Roles WHERE Id = @R;", new { R = roleId }).ConfigureAwait(false);
        return true;
    }
}
