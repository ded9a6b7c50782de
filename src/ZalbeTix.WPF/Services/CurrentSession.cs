using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.Services;

/// <summary>
/// Oturum açmış kullanıcının masaüstü içindeki durumu. Ekranlar bunu okur.
/// </summary>
public static class CurrentSession
{
    /// <summary>Giriş yapan kullanıcının id'si; 0 ise kimse giriş yapmamış.</summary>
    public static int UserId { get; private set; }

    /// <summary>Ad — UI'da gösterim için.</summary>
    public static string UserName { get; private set; } = string.Empty;

    /// <summary>Rol etiketi — UI için.</summary>
    public static string RoleName { get; private set; } = string.Empty;

    /// <summary>Yönetici: tüm yetkilere sahip kabul edilir.</summary>
    public static bool IsAdmin { get; private set; }

    /// <summary>Rolün sahip olduğu izin kodları. <see cref="HasPermission"/> buradan okur.</summary>
    public static HashSet<string> Permissions { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Oturum açıldı mı?</summary>
    public static bool IsLoggedIn => UserId > 0;

    /// <summary>Oturum değiştiğinde tetiklenir.</summary>
    public static event Action? Changed;

    /// <summary>Giriş yapan kullanıcının id'si; giriş yoksa null.</summary>
    public static int? UserIdOrNull => UserId > 0 ? UserId : null;

    /// <summary>Bu oturum verilen izne sahip mi?</summary>
    public static bool HasPermission(string code) => IsAdmin || Permissions.Contains(code);

    /// <summary>Maliyet görünür mü? Yönetici ya da ViewCost izni.</summary>
    public static bool CanViewCost => HasPermission(PermissionCodes.ViewCost);

    /// <summary>Oturumu set et.</summary>
    public static void Set(int userId, string userName, string roleName, bool isAdmin, IEnumerable<string> permissions)
    {
        UserId = userId;
        UserName = userName;
        RoleName = roleName;
        IsAdmin = isAdmin;
        Permissions.Clear();
        foreach (var p in permissions) Permissions.Add(p);
        Changed?.Invoke();
    }

    /// <summary>Oturumu temizle.</summary>
    public static void Clear()
    {
        UserId = 0;
        UserName = string.Empty;
        RoleName = string.Empty;
        IsAdmin = false;
        Permissions.Clear();
        Changed?.Invoke();
    }
}
