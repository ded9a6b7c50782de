using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;

namespace ZalbeTix.Core.Security;

/// <summary>
/// Masaüstü SQL bağlantısını ProgramData'ya (DPAPI per-machine)
/// şifreli olarak kaydeder / okur.
///
/// İlk kurulumda bir JSON seed bırakılabilir →
/// "ProgramData\ZalbeTix\connection.seed.json". Uygulama onu şifreleyip
/// kalıcı override dosyasına yazar ve seed'i siler.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ConnectionBootstrap
{
    private static string OverridePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "ZalbeTix", "connection.dat");

    /// <summary>Şifreli kalıcı override'dan okur; yoksa veya çözülemezse null.</summary>
    public static string? ReadOverride()
    {
        try
        {
            if (!File.Exists(OverridePath)) return null;
            var protectedBase64 = File.ReadAllText(OverridePath).Trim();
            if (string.IsNullOrEmpty(protectedBase64)) return null;
            return SecretProtector.Unprotect(protectedBase64);
        }
        catch { return null; }
    }

    /// <summary>Plaintext connection string'i DPAPI ile şifreleyip diske yazar.</summary>
    public static void Save(string plaintextConnectionString)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(OverridePath)!);
        File.WriteAllText(OverridePath, SecretProtector.Protect(plaintextConnectionString));
    }

    /// <summary>Override dosyası var mı?</summary>
    public static bool HasOverride()
    {
        try { return File.Exists(OverridePath); }
        catch { return false; }
    }

    /// <summary>
    /// Seed JSON'dan connection string üretir, şifreler (DPAPI) ve kalıcı override'a yazar.
    /// Sonra seed dosyasını siler.
    /// Beklenen JSON:
    /// {"Server":"host\\SQLEXPRESS","Database":"ZalbeTix","UserId":"sa","Password":"...",
    ///  "IntegratedSecurity":false}
    /// </summary>
    public static bool ImportSeed()
    {
        var seedPath = Path.Combine(Path.GetDirectoryName(OverridePath)!, "connection.seed.json");
        try
        {
            if (!File.Exists(seedPath)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(seedPath));
            var root = doc.RootElement;
            string? Get(string k) => root.TryGetProperty(k, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
            bool? GetB(string k)
            {
                if (!root.TryGetProperty(k, out var el)) return null;
                return el.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null
                };
            }

            var server = (Get("Server") ?? string.Empty).Trim();
            var db = (Get("Database") ?? "ZalbeTix").Trim();
            if (server.Length == 0) { TryDelete(seedPath); return false; }

            var baseCs =
                $"Data Source={server};Initial Catalog={db};TrustServerCertificate=True;Encrypt=False;Connect Timeout=15;Application Name=ZalbeTix;";
            string authPart;
            if (GetB("IntegratedSecurity") == true)
            {
                authPart = "Integrated Security=True;";
            }
            else
            {
                var uid = (Get("UserId") ?? "sa").Trim();
                var pwd = (Get("Password") ?? string.Empty).Replace("\"", "\"\"");
                authPart = $"User ID={uid};Password=\"{pwd}\";";
            }

            Save(baseCs + authPart);
            TryDelete(seedPath);
            return true;
        }
        catch { return false; }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* silinemezse sessizce geç */ }
    }
}
