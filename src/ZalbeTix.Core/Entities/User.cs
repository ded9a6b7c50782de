/*
 * Holds the records behind PIN login. A User stores a PIN hash and salt, not the PIN itself, and
 * points to a Role through RoleId, with RoleName and IsAdmin kept alongside. A Role carries its
 * permission codes as strings.
 */
namespace ZalbeTix.Core.Entities;

/// <summary>Uygulama kullanıcısı — PIN ile giriş yapar, bir role bağlıdır.</summary>
public class User
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string PinHash { get; set; } = string.Empty;
    public string PinSalt { get; set; } = string.Empty;
    public int RoleId { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>Kullanıcı rolü ve sahip olduğu yetki kodları.</summary>
public class Role
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public bool IsSystem { get; set; }
    public List<string> Permissions { get; set; } = new List<string>();
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Admin roles show the fixed all-permissions text whatever the list holds; other roles show
    /// the count, e.g. three codes give "3 yetki".
    /// </summary>
    public string Summary => IsAdmin ? "Yönetici — tüm yetkiler" : $"{Permissions.Count} yetki";
}

/// <summary>Tek bir yetki tanımı.</summary>
public class Permission
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
