/*
 * Wraps the e-invoice provider's REST API for listing incoming e-invoices, reading one invoice's
 * content and setting flags on it. Each login reloads the credentials and base address from the
 * settings service. It then exchanges the secret key and WS user/password for encrypted
 * credentials, and trades those plus the API key for a bearer token cached for 23 hours. Every
 * data call goes through GetAsync, which makes sure a token exists, sends it as a Bearer header,
 * and retries once after a fresh login. LastError, the token and the credential fields are
 * instance state shared by all calls.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;

using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.Data.Services.Efatura;

/// <summary>Hızlı Teknoloji REST (e-Fatura / Gelen kutusu).</summary>
public sealed class HizliEfaturaClient : IHizliEfaturaClient
{
    private const string BaseTest = "https://econnecttest.hizliteknoloji.com.tr";
    private const string BaseProd = "https://econnect.hizliteknoloji.com.tr";

    private readonly IAppSettingsService _settings;
    private readonly ILogger<HizliEfaturaClient> _logger;
    /// <summary>
    /// One client per instance with a 60-second timeout; all requests build absolute URLs from
    /// _baseUrl, so no BaseAddress is set.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Credential fields stay null until LoadConfigAsync runs, so IsConfigured reports false before
    /// the first login attempt.
    /// </summary>
    private string? _secretKey;
    private string? _apiKey;
    private string? _wsUser;
    private string? _wsPass;
    private string? _baseUrl;
    /// <summary>
    /// The token is valid until _tokenExpUtc; EnsureTokenAsync treats it as expired 5 minutes
    /// early.
    /// </summary>
    private string? _token;
    private DateTime _tokenExpUtc;

    /// <summary>Son işlem hata özeti.</summary>
    public string? LastError { get; private set; }

    public HizliEfaturaClient(IAppSettingsService settings, ILogger<HizliEfaturaClient> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Reads only the fields filled by the last LoadConfigAsync call, not the settings store
    /// directly.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_secretKey) && !string.IsNullOrWhiteSpace(_apiKey)
                                && !string.IsNullOrWhiteSpace(_wsUser) && !string.IsNullOrWhiteSpace(_wsPass);

    /// <summary>DB ayarlarını client alanlarına yükler.</summary>
    private async Task LoadConfigAsync()
    {
        // Settings are read again on every login, so changed credentials take effect at the next
        // login without recreating the client.
        _secretKey = await _settings.GetAsync("Efatura.Hizli.SecretKey").ConfigureAwait(false);
        _apiKey    = await _settings.GetAsync("Efatura.Hizli.ApiKey").ConfigureAwait(false);
        _wsUser    = await _settings.GetAsync("Efatura.Hizli.WsUser").ConfigureAwait(false);
        _wsPass    = await _settings.GetAsync("Efatura.Hizli.WsPass").ConfigureAwait(false);
        var custom = await _settings.GetAsync("Efatura.Hizli.BaseUrl").ConfigureAwait(false);
        var test   = await _settings.GetBoolAsync("Efatura.Hizli.Test", fallback: true).ConfigureAwait(false);
        // A custom base URL wins and loses its trailing slash so that appending "/HizliApi/..."
        // yields a single slash. Otherwise the Test flag picks the endpoint, and it defaults to
        // the test endpoint when unset.
        _baseUrl = !string.IsNullOrWhiteSpace(custom) ? custom!.TrimEnd('/') :
                  (test ? BaseTest : BaseProd);
    }

    public async Task<(bool ok, string? error)> TestConnectionAsync(CancellationToken ct = default)
    {
        // Clearing the token first means a failed test leaves no earlier token behind for later
        // GetAsync calls, since LoginCoreAsync does not clear it on failure.
        _token = null; _tokenExpUtc = DateTime.MinValue;
        return await LoginAsync(ct).ConfigureAwait(false);
    }

    public async Task<(bool ok, string? error)> LoginAsync(CancellationToken ct = default)
    {
        var result = await LoginCoreAsync(ct).ConfigureAwait(false);
        // On success LastError is reset, so an older failure does not linger after a good login.
        LastError = result.ok ? null : result.error;
        if (!result.ok) _logger.LogWarning("Hızlı giriş başarısız ({Base}): {Err}", _baseUrl, result.error);
        return result;
    }

    private async Task<(bool ok, string? error)> LoginCoreAsync(CancellationToken ct)
    {
        await LoadConfigAsync().ConfigureAwait(false);
        if (!IsConfigured)
            return (false, "Hızlı e-Fatura ayarları eksik (partner anahtarları + WS kullanıcı/şifre).");
        // Caught before any network call; identical user and password get a specific hint instead
        // of the provider's generic rejection.
        if (!string.IsNullOrEmpty(_wsUser) && _wsUser == _wsPass)
            return (false, "WS kullanıcı adı ile WS şifresi aynı girilmiş — şifre alanına Hızlı web servis ŞİFRESİ yazılmalı (VKN değil).");
        try
        {
            using var encResp = await _http.PostAsJsonAsync(_baseUrl + "/HizliApi/RestApi/UtilEncrypt",
                new { SecretKey = _secretKey, Username = _wsUser, Password = _wsPass }, ct).ConfigureAwait(false);
            var enc = await encResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!encResp.IsSuccessStatusCode) return (false, $"UtilEncrypt HTTP {(int)encResp.StatusCode}: {Trim(enc)}");

            string? encUser = null, encPass = null, msg = null;
            // If the body is not JSON, parsing throws and is swallowed, so encUser stays null and
            // the raw text is reported through the rejection below.
            try
            {
                using var doc = JsonDocument.Parse(enc);
                encUser = Str(doc.RootElement, "username");
                encPass = Str(doc.RootElement, "password");
                msg = Str(doc.RootElement, "Message");
            }
            catch { /* düz metin dönebilir */ }
            // A Message mentioning "secretKey" points the user to an environment mismatch; any
            // other missing result is blamed on the WS credentials.
            if (string.IsNullOrEmpty(encUser) || string.IsNullOrEmpty(encPass))
                return (false, "Hızlı girişi reddetti: " + (msg ?? Trim(enc)) +
                    (msg?.Contains("secretKey", StringComparison.OrdinalIgnoreCase) == true
                        ? " (partner Secret Key bu ortama ait değil — Test kutusunu kontrol edin)"
                        : " (WS kullanıcı/şifre)"));

            using var loginResp = await _http.PostAsJsonAsync(_baseUrl + "/HizliApi/RestApi/Login",
                new { ApiKey = _apiKey, Username = encUser, Password = encPass }, ct).ConfigureAwait(false);
            var loginText = await loginResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!loginResp.IsSuccessStatusCode) return (false, $"Login HTTP {(int)loginResp.StatusCode}: {Trim(loginText)}");
            using var jdoc = JsonDocument.Parse(loginText);
            // The login response may be an array; only its first element is read, and an empty
            // array falls back to the root.
            var root = jdoc.RootElement.ValueKind == JsonValueKind.Array && jdoc.RootElement.GetArrayLength() > 0
                ? jdoc.RootElement[0] : jdoc.RootElement;
            var token = Str(root, "Token");
            if (string.IsNullOrEmpty(token)) return (false, "Hızlı token vermedi: " + (Str(root, "Message") ?? "partner API Key hatalı olabilir"));
            _token = token;
            // Example: a login at 10:00 UTC expires at 09:00 UTC the next day, and
            // EnsureTokenAsync re-logs in from 08:55 onward.
            _tokenExpUtc = DateTime.UtcNow.AddHours(23);
            return (true, null);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Hızlı auth hata"); return (false, ex.Message); }
    }

    private async Task<bool> EnsureTokenAsync(CancellationToken ct)
    {
        // A token counts as usable only if it is non-blank and has more than 5 minutes left;
        // otherwise a full login with config reload runs.
        if (!string.IsNullOrWhiteSpace(_token) && _tokenExpUtc > DateTime.UtcNow.AddMinutes(5)) return true;
        var r = await LoginAsync(ct).ConfigureAwait(false);
        return r.ok;
    }

    /// <summary>Token'lı GET; 401/Token hatasında bir kez yenile + yeniden dene.</summary>
    private async Task<string?> GetAsync(string pathAndQuery, CancellationToken ct)
    {
        if (!await EnsureTokenAsync(ct).ConfigureAwait(false)) return null;
        // At most two attempts. A retry happens only after a non-success first response that is a
        // 401 or has "Token" in its body.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + pathAndQuery);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) { LastError = null; return txt; } // not: 200 dönüp body'sinde "Token" geçen normal veri (ör. fatura içeriği) 401 sanılmasın
            if ((resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                 txt.Contains("Token", StringComparison.OrdinalIgnoreCase)) && attempt == 1)
            {
                // Nulling the token forces the following EnsureTokenAsync to log in again even if
                // the expiry time has not passed.
                _token = null; // bir kez yenile + dene
                if (!await EnsureTokenAsync(ct).ConfigureAwait(false)) return null;
                continue;
            }
            _logger.LogWarning("Hızlı GET {Path} → HTTP {Code}: {Body}",
                pathAndQuery.Split('?')[0], (int)resp.StatusCode, Trim(txt));
            // Only the last path segment is kept. For example,
            // "/HizliApi/RestApi/GetDocumentList?AppType=1…" becomes "GetDocumentList".
            LastError = $"Hızlı {pathAndQuery.Split('?')[0].Split('/').Last()} HTTP {(int)resp.StatusCode}: {Trim(txt)}";
            return null;
        }
        return null;
    }

    // ---------- Gelen Kutusu: Listele ----------
    public async Task<IReadOnlyList<EfaturaInboxItem>> GetIncomingAsync(DateTime start, DateTime end,
                                                                       bool onlyNew, CancellationToken ct = default)
    {
        // AppType: 1 = e-Fatura.
        var path = $"/HizliApi/RestApi/GetDocumentList?AppType=1&DateType=CreateDate&StartDate={start:yyyy-MM-dd}" +
                   $"&EndDate={end:yyyy-MM-dd}&IsNew={(onlyNew ? "true" : "false")}&IsExport=false&IsDraft=false&TakenFromEntegrator=false";
        // Start and end are formatted as yyyy-MM-dd, so their time of day is dropped.
        var json = await GetAsync(path, ct).ConfigureAwait(false);
        if (json == null) return Array.Empty<EfaturaInboxItem>();
        var list = JsonSerializer.Deserialize<DocumentList>(json, Json);
        // GetAsync already cleared LastError on the 200 response; this sets it again only when the
        // body reports failure without a document list.
        if (list is { IsSucceeded: false, documents: null }) LastError = "Hızlı GetDocumentList: " + (list.Message ?? Trim(json));
        if (list?.documents == null) return Array.Empty<EfaturaInboxItem>();
        // Missing values are filled in: AppType 0 becomes 1, and an absent currency becomes "TRY".
        // An absent IssueDate stays DateTime.MinValue and absent amounts stay 0.
        return list.documents.Select(d => new EfaturaInboxItem
        {
            Uuid = d.UUID ?? string.Empty,
            AppType = d.AppType == 0 ? 1 : d.AppType, // 1 = e-Fatura
            InvoiceNo = d.DocumentId ?? string.Empty,
            SupplierName = d.TargetTitle ?? string.Empty,
            SupplierTaxNo = d.TargetIdentifier ?? string.Empty,
            IssueDate = d.IssueDate,
            PayableAmount = d.PayableAmount,
            TaxTotal = d.TaxTotal,
            Currency = d.DocumentCurrencyCode ?? "TRY",
            IsRead = d.IsRead,
            IsArchived = d.IsArchive
        }).ToList();
    }

    // ---------- Tek faturanın içeriği ----------
    public async Task<ParsedInvoice?> GetInvoiceAsync(string uuid, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        // The UUID is URL-escaped so that characters such as '&' cannot alter the query string.
        var json = await GetAsync($"/HizliApi/RestApi/GetDocumentFileJson?AppType=1&Uuid={Uri.EscapeDataString(uuid)}", ct).ConfigureAwait(false);
        if (json == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Hızlı top-level gövde: { "IsSucceeded": false, "Message": "Hatalı API Key!" } — bu içerik değil,
            // hatadır; IsSucceeded false ise null dön ki caller "içerik alınamadı" desin (fatura sessizce Gönder'e düşmesin).
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("IsSucceeded", out var suc) && suc.ValueKind == JsonValueKind.False)
            {
                _logger.LogWarning("GetDocumentFileJson başarısız {Uuid}: {Msg}", uuid, Str(doc.RootElement, "Message"));
                return null;
            }
            var root = doc.RootElement;
            // dokümanı top-level "JsonFile" içinde de dönebilir → iç içeriği aç
            JsonDocument? inner = null;
            // If the root is not an object (for example, an array), TryGetProperty throws. The
            // catch below then logs it and returns null.
            if (root.TryGetProperty("JsonFile", out var jf))
                root = jf.ValueKind == JsonValueKind.String ? (inner = JsonDocument.Parse(jf.GetString() ?? "{}")).RootElement : jf;
            // The mapping runs inside both using scopes, because JsonElement values become invalid
            // once their document is disposed.
            using (inner) return EfaturaInvoiceMapper.Map(root, uuid);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Fatura JSON parse hata {Uuid}", uuid); return null; }
    }

    // ---------- Okundu + Muhasebeleştirildi işaretleme ----------
    public async Task<bool> MarkAccountedAsync(string uuid, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return false;
        // Both flag requests are always sent, even when the first fails.
        var markedRead = await GetAsync($"/HizliApi/RestApi/SetDocumentFlag?AppType=1&Uuid={Uri.EscapeDataString(uuid)}&Flag_Name=OKUNDU&Flag_Value=1", ct).ConfigureAwait(false);
        var markedAccounted = await GetAsync($"/HizliApi/RestApi/SetDocumentFlag?AppType=1&Uuid={Uri.EscapeDataString(uuid)}&Flag_Name=MUHASEBELESTIRILDI&Flag_Value=1", ct).ConfigureAwait(false);
        // Succeeds only when both responses came back successful; a failure leaves LastError set
        // by GetAsync.
        return markedRead != null && markedAccounted != null;
    }

    /// <summary>
    /// Caps error text at 300 characters; for example, a 450-character body is cut to its first
    /// 300.
    /// </summary>
    private static string Trim(string s) => s.Length > 300 ? s[..300] : s;
    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-string value, so a
    /// numeric "Token" reads as absent.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Case-insensitive matching lets the lower-case "documents" property and the PascalCase fields
    /// bind however the JSON capitalizes them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    // Hızlı DocumentList cevabı: { documents: [ { UUID, AppType, DocumentId,
    // DocumentCurrencyCode, TargetTitle, TargetIdentifier, TaxTotal, IssueDate, PayableAmount, IsArchive, IsRead } ] }
    private sealed class DocumentList
    {
        public List<Document>? documents { get; set; }
        /// <summary>
        /// Defaults to false when the response omits the field, which together with a null list
        /// triggers the error text in GetIncomingAsync.
        /// </summary>
        public bool IsSucceeded { get; set; }
        public string? Message { get; set; }
    }
    private sealed class Document
    {
        public string? UUID { get; set; }
        /// <summary>
        /// Left at 0 when the response omits it; GetIncomingAsync maps that to 1.
        /// </summary>
        public int AppType { get; set; }
        public bool IsArchive { get; set; }
        public bool IsRead { get; set; }
        public string? DocumentId { get; set; }
        public string? DocumentCurrencyCode { get; set; }
        public string? TargetTitle { get; set; }
        public string? TargetIdentifier { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal PayableAmount { get; set; }
        public DateTime IssueDate { get; set; }
    }
}
