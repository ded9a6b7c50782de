using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace ZalbeTix.Core.Security;

/// <summary>
/// Gizli değerler Windows DPAPI (per-machine scope) ile şifrelenir ve
/// "ENC:" öneki + base64 olarak saklanır. Aynı makinedeki herhangi bir
/// Windows kullanıcısı çözebilir.
///
/// Öneksiz (eski, açık) değerler olduğu gibi okunur.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecretProtector
{
    private const string Marker = "ENC:";

    /// <summary>Açık metni DPAPI ile şifreler; "ENC:" öneki eklenmiş base64 döndürür.</summary>
    public static string Protect(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return plaintext ?? string.Empty;
        if (plaintext.StartsWith(Marker, StringComparison.Ordinal)) return plaintext;
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.LocalMachine);
        return Marker + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// "ENC:" önekli base64 → açık metin. Öneklenmemiş değer olduğu gibi döndürülür.
    /// Çözme başarısızsa exception fırlatır.
    /// </summary>
    public static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        if (!value.StartsWith(Marker, StringComparison.Ordinal)) return value; // legacy plaintext
        var raw = Convert.FromBase64String(value[Marker.Length..]);
        var bytes = ProtectedData.Unprotect(raw, null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(bytes);
    }

    public static bool IsProtected(string value) => !string.IsNullOrEmpty(value) && value.StartsWith(Marker, StringComparison.Ordinal);
}
