namespace ZalbeTix.Data.Services.Sms;

using System.Net.Http;
using Core.Abstractions;

/// <summary>
/// Netgsm gönderici (GET API).
/// Dönüş formatı: "KOD ID" — 00/01/02 başarılı sayılır, ID sağlayıcı referansıdır;
/// https://api.netgsm.com.tr/sms/send/get/?usercode=..&amp;password=..&amp;gsmno=..&amp;message=..&amp;msgheader=..
///
/// Başlık boşsa kullanıcı kodu başlık olarak gönderilir.
/// Hata kodları (Netgsm):
///   00 — Başarılı (ID döner)
///   01 — Başarılı
///   02 — Başarılı, kota uyarısı
///   20 — Mesaj uzun/karakter hatası
///   30 — Geçersiz kullanıcı adı/şifre
///   40 — Gönderici başlığı sistemde kayıtlı değil
///   50 — Abone hesabı ile İYS kontrollü gönderim yapılamaz
///   51 — Aboneliğe ait İYS marka bilgisi bulunamadı
///   70 — Parametre hatası
///   80 — Gönderim sınırı aşıldı
///   85 — Mükerrer gönderim sınırı
/// </summary>
public sealed class NetgsmSmsSender : ISmsSender
{
    public string Name => "netgsm";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    public async Task<(bool ok, string? providerRef, string? error)> SendAsync(
        string phone, string text, SmsConfig cfg, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cfg.Username) || string.IsNullOrWhiteSpace(cfg.Password))
        {
            return (false, null, "Netgsm kullanıcı adı / şifre boş (Ayarlar → SMS).");
        }

        // msgheader: tanımlıysa onu al; yoksa kullanıcı kodu
        var header = string.IsNullOrWhiteSpace(cfg.Header) ? cfg.Username.Trim() : cfg.Header.Trim();
        var url = "https://api.netgsm.com.tr/sms/send/get/"
                + "?usercode="  + Uri.EscapeDataString(cfg.Username.Trim())
                + "&password="  + Uri.EscapeDataString(cfg.Password.Trim())
                + "&gsmno="     + Uri.EscapeDataString(phone)
                + "&message="   + Uri.EscapeDataString(text)
                + "&msgheader=" + Uri.EscapeDataString(header)
                + "&dil=TR";

        string resp;
        try
        {
            using var httpResponse = await Http.GetAsync(url, ct).ConfigureAwait(false);
            resp = (await httpResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
            if (!httpResponse.IsSuccessStatusCode)
            {
                return (false, null, $"HTTP {(int)httpResponse.StatusCode}: {Short(resp)}");
            }
        }
        catch (Exception ex)
        {
            return (false, null, "Bağlantı hatası: " + ex.Message);
        }

        // Yanıt örn: "00 111111" veya sadece hata kodu "20"
        var parts = resp.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var code = parts.Length > 0 ? parts[0] : resp;
        var id   = parts.Length > 1 ? parts[1] : null;

        return code switch
        {
            "00" or "01" or "02" => (true, id, code == "02" ? "Kota uyarısı (02)" : null),
            "20" => (false, null, "Mesaj çok uzun ya da karakter hatası (20)."),
            "30" => (false, null, "Geçersiz kullanıcı adı/şifre ya da API erişimi kapalı (30)."),
            "40" => (false, null, "Gönderici başlığı sistemde kayıtlı değil (40)."),
            "50" => (false, null, "Abone hesabı ile İYS kontrollü gönderim yapılamaz (50)."),
            "51" => (false, null, "Aboneliğe ait İYS marka bilgisi bulunamadı (51)."),
            "70" => (false, null, "Parametre hatası (70)."),
            "80" => (false, null, "Gönderim sınırı aşıldı (80)."),
            "85" => (false, null, "Mükerrer gönderim sınırı (85)."),
            _ => (false, null, "Netgsm yanıtı: " + Short(resp))
        };
    }

    private static string Short(string s) => s.Length <= 160 ? s : s[..160] + "…";
}
