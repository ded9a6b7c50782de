using System.IO;
using System.Text;
using System.Text.Json;

namespace ZalbeTix.WPF.Services;

/// <summary>
/// Bu cihaz için son login bilgilerini şifreli dosyaya yazan/okuyan statik yardımcı.
/// <list type="bullet">
///  <item><description><c>Email</c> — hatırlanan e-posta.</description></item>
///  <item><description><c>DeviceToken</c> — cihaz token'ı.</description></item>
///  <item><description><c>LastRefreshUtc</c> — son yenileme zamanı.</description></item>
/// </list>
///
/// Dosya %ProgramData%\ZalbeTix\device.dat altında, <c>DataProtectionScope.LocalMachine</c> ile
/// şifreli. Aynı makinede farklı kullanıcılar aynı dosyayı okuyabilir.
/// </summary>
public static class DeviceStore
{
    /// <summary>DPAPI entropy'si — sabit, uygulama-spesifik bayt dizisi.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("<entropy-placeholder>");

    /// <summary>Serileştirilen state'in tek dosyada tutulan nesnesi.</summary>
    public sealed class Data
    {
        public string? Email { get; set; }
        public string? DeviceToken { get; set; }
        public string? LastRefreshUtc { get; set; }
    }

    private static string PathOf => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ZalbeTix", "device.dat");

    /// <summary>Şifreli dosyadan okuyup deserialize et. Yoksa ya da bozuksa boş nesne döndür (exception atmasın).</summary>
    public static Data Read()
    {
        try
        {
            if (!File.Exists(PathOf)) return new Data();
            var cipher = File.ReadAllBytes(PathOf);
            var clear = System.Security.Cryptography.ProtectedData.Unprotect(
                cipher, Entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<Data>(Encoding.UTF8.GetString(clear)) ?? new Data();
        }
        catch
        {
            // Bozuk/değiştirilmiş dosya — boş state döner.
            return new Data();
        }
    }

    /// <summary>Mevcut state'i şifreli olarak diske yaz. Hata olursa sessizce atla (login akışını bozma).</summary>
    public static void Save(Data d)
    {
        try
        {
            // ProgramData/ZalbeTix dizini yoksa oluştur.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            var clear = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(d));
            var cipher = System.Security.Cryptography.ProtectedData.Protect(
                clear, Entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            File.WriteAllBytes(PathOf, cipher);
        }
        catch
        {
            // Disk dolu, izin yok — hiçbir hata fırlatma.
        }
    }

    /// <summary>Device store dosyasını silen yardımcı.</summary>
    public static void Clear()
    {
        try { if (File.Exists(PathOf)) File.Delete(PathOf); } catch { }
    }
}
