/*
 * Talks JSON over HTTP to a license server: a GET for public info, and POSTs for activation,
 * registration, payment start and refresh. The base URL comes from the "License:ServerUrl"
 * setting, and the first non-blank, non-# line of server.txt in common application data replaces
 * it when that line parses as an absolute URI. Every POST goes through PostAsync, which catches
 * timeouts, transport errors, non-success statuses and other exceptions and returns a fresh result
 * object whose Message holds the error, so callers check Ok rather than catching. The result and
 * info classes mirror the server's JSON, read case-insensitively.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.Services;

/// <summary>
/// Shared reply of activate, register and refresh; LicenseText is the text LicenseWatchdog
/// installs, and on failure only Message is filled while Ok stays false.
/// </summary>
public sealed class ActivateResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? LicenseText { get; set; }
    public string? ValidUntil { get; set; }
    public string? Edition { get; set; }
    public bool IsTrial { get; set; }
    public int DaysLeft { get; set; }
    public string? Customer { get; set; }
    /// <summary>Sunucu satın almaya izin veriyorsa true.</summary>
    public bool CanBuy { get; set; }

    /// <summary>Sunucunun verdiği cihaz belirteci; lisans yenilemede kullanılır.</summary>
    public string? DeviceToken { get; set; }
}

/// <summary>
/// On any failure Url and PanelUrl stay null and only Message is set.
/// </summary>
public sealed class PaymentStartResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string? PanelUrl { get; set; }
}

/// <summary>Kayıt sırasında istemcinin verebildiği fatura bilgileri (hepsi isteğe bağlı).</summary>
public sealed class BillingInfo
{
    /// <summary>
    /// Sent flattened into the register body as billingTitle, taxNo and so on; a null BillingInfo
    /// sends every one of these as null.
    /// </summary>
    public string? BillingTitle { get; set; }
    public string? TaxNo { get; set; }
    public string? TaxOffice { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }
}

/// <summary>
/// Filled from GET /api/v1/info; prices are taken as the server sends them, nothing is computed
/// here.
/// </summary>
public sealed class ServerInfo
{
    public string SiteName { get; set; } = string.Empty;
    public string SiteUrl { get; set; } = string.Empty;
    public int TrialDays { get; set; }
    public decimal YearlyPriceTry { get; set; }
    public decimal VatPercent { get; set; }
    public decimal YearlyGrossTry { get; set; }
    public int PlanMonths { get; set; }
    public bool PaymentAvailable { get; set; }
    public bool TestPayment { get; set; }
}

/// <summary>Merkezi lisans sunucusuyla konuşur (aktivasyon + yenileme).
/// Adres appsettings "License:ServerUrl".</summary>
public sealed class OnlineLicenseClient : IOnlineLicenseClient
{
    /// <summary>
    /// Static so every instance shares one connection pool; a request running past 30 seconds
    /// surfaces as TaskCanceledException, which PostAsync maps to its timeout message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Case-insensitive reading accepts any casing of the server's field names; the camelCase
    /// policy applies when writing DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    private readonly ILogger<OnlineLicenseClient> _log;

    public string ServerUrl { get; }
    /// <summary>
    /// An empty URL turns the client off: GetInfoAsync returns null and every POST returns the
    /// not-configured failure without any network call.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerUrl);

    public OnlineLicenseClient(IConfiguration config, ILogger<OnlineLicenseClient> log)
    {
        _log = log;
        // The trailing slash is removed so ServerUrl + "/api/v1/info" does not contain a double
        // slash.
        ServerUrl = (config["License:ServerUrl"] ?? string.Empty).Trim().TrimEnd('/');

        // Lisans sunucusu adresi ortak veri klasöründeki server.txt ile değiştirilebilir.
        // Dosya yoksa/bozuksa appsettings'teki adres geçerli kalır. Değer geçerli bir mutlak URL olmalı.
        try
        {
            var serverTxt = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ZalbeTix", "server.txt");
            if (File.Exists(serverTxt))
            {
                // Lines are trimmed before the # test, so an indented "#" line still counts as a
                // comment; only the first remaining line is used.
                var raw = File.ReadAllLines(serverTxt)
                    .Select(l => l.Trim())
                    .FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
                // A value that is not an absolute URI is ignored without logging and the
                // configured URL stays.
                if (!string.IsNullOrWhiteSpace(raw)
                    && Uri.TryCreate(raw, UriKind.Absolute, out _))
                {
                    ServerUrl = raw.TrimEnd('/');
                    log.LogInformation("Lisans sunucusu server.txt ile değiştirildi: {Url}", ServerUrl);
                }
            }
        }
        catch (Exception ex)
        {
            // A read error such as denied access leaves the configured URL in place.
            log.LogWarning(ex, "server.txt okunamadı");
        }
    }

    /// <summary>Sunucu bilgileri (fiyat, site, deneme gün). Sunucuya
    /// ulaşılamazsa null.</summary>
    public async Task<ServerInfo?> GetInfoAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return null;
        try
        {
            // GetFromJsonAsync throws on a non-success status, so that case also ends in the catch
            // and returns null.
            return await Http.GetFromJsonAsync<ServerInfo>(ServerUrl + "/api/v1/info", Json, ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Lisans sunucusu info alınamadı ({Url})", ServerUrl);
            return null;
        }
    }

    /// <summary>
    /// The anonymous object's property names become the JSON field names of the request.
    /// </summary>
    public Task<ActivateResult> ActivateAsync(string email, string password, string hardwareId,
        string? deviceName, CancellationToken ct = default)
        => PostAsync<ActivateResult>("/api/v1/activate", new { email, password, hardwareId, deviceName }, ct);

    public Task<ActivateResult> RegisterAsync(string email, string password, string companyName,
        string? phone, string hardwareId, string? deviceName,
        BillingInfo? billing = null, CancellationToken ct = default)
        => PostAsync<ActivateResult>("/api/v1/register", new
        {
            email, password, companyName, phone, hardwareId, deviceName,
            billingTitle = billing?.BillingTitle, taxNo = billing?.TaxNo, taxOffice = billing?.TaxOffice,
            address = billing?.Address, city = billing?.City, district = billing?.District,
        }, ct);

    public Task<PaymentStartResult> StartPaymentAsync(string email, string password, CancellationToken ct = default)
        => PostAsync<PaymentStartResult>("/api/v1/payment/start", new { email, password }, ct);

    /// <summary>
    /// Sends the hardware id together with the device token that an earlier activation stored.
    /// </summary>
    public Task<ActivateResult> RefreshAsync(string hardwareId, string deviceToken, CancellationToken ct = default)
        => PostAsync<ActivateResult>("/api/v1/refresh", new { hardwareId, deviceToken }, ct);

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct) where T : class, new()
    {
        if (!IsConfigured)
            return Fail<T>("Lisans sunucusu adresi ayarlanmamış (appsettings License:ServerUrl).");
        try
        {
            using var resp = await Http.PostAsJsonAsync(ServerUrl + path, body, Json, ct);
            // The body is read even on error so it can be logged below.
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("Lisans sunucusu {Path} HTTP {Code}: {Body}", path,
                    (int)resp.StatusCode, text.Length > 300 ? text[..300] : text);
                return Fail<T>($"Sunucu hatası (HTTP {(int)resp.StatusCode}).");
            }
            // A literal "null" body becomes the empty-reply failure; malformed JSON throws and
            // ends in the general catch.
            return JsonSerializer.Deserialize<T>(text, Json) ?? Fail<T>("Sunucudan boş yanıt.");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 30-second timeout as TaskCanceledException, so this branch
            // gives the user a connection hint instead of a raw error.
            return Fail<T>("Sunucu yanıt vermedi (zaman aşımı). İnternet bağlantınızı kontrol edin.");
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "Lisans sunucusuna ulaşılamadı");
            return Fail<T>("Sunucuya ulaşılamadı: " + ex.Message);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Lisans isteği hata");
            return Fail<T>("Beklenmeyen hata: " + ex.Message);
        }
    }

    private static T Fail<T>(string msg) where T : class, new()
    {
        // A new T has Ok false by default, so each failure reads as not ok; only the two known
        // result types get the message, and any other T returns with defaults only.
        var o = new T();
        if (o is ActivateResult a) a.Message = msg;
        else if (o is PaymentStartResult p) p.Message = msg;
        return o;
    }
}
