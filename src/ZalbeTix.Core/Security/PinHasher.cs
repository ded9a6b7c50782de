using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalbeTix.Core.Security;

/// <summary>
/// PIN'ler açık tutulmaz: PBKDF2-SHA256 ile salt'lı hash (hash ve salt base64).
/// </summary>
public static class PinHasher
{
    private const int Iterations = 100_000; // PBKDF2-SHA256
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>PIN'i yeni salt ile hash'ler; hash ve salt'ı base64 olarak döndürür.</summary>
    public static (string HashB64, string SaltB64) Hash(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    /// <summary>Girilen PIN kayıtlı hash+salt ile eşleşiyor mu (timing-safe).</summary>
    public static bool Verify(string pin, string hashB64, string saltB64)
    {
        try
        {
            var salt = Convert.FromBase64String(saltB64);
            var hash = Convert.FromBase64String(hashB64);
            var computed = Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, hash.Length);
            return CryptographicOperations.FixedTimeEquals(computed, hash);
        }
        catch { return false; }
    }
}
