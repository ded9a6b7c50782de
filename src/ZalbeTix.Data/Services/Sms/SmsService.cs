/*
 * Sends SMS through a provider chosen in settings and writes each attempt that reaches a provider
 * to the SmsMessages table. GetConfigAsync rebuilds the configuration from app settings on every
 * call. SendAsync checks that configuration, normalizes the number, picks the sender and, after
 * the provider answers, logs a row on its own connection. NormalizePhone, Render and
 * IsInSendWindow are helpers; SendAsync does not check the send window itself, so that check is
 * left to callers. ListAsync reads the log back, newest first, with the customer's name.
 */
using System.Data;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Dapper;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.Data.Services.Sms;

/// <summary>Merkezi SMS servisi. Sağlayıcı, ayarlardaki "Sms.Provider" değerine göre
/// <see cref="Senders"/> haritasından seçilir.</summary>
public sealed class SmsService : ISmsService
{
    /// <summary>
    /// This map is static and shared by all instances, and its keys match ignoring case. A provider
    /// setting that is not in the map makes SendAsync return an unknown-provider failure.
    /// </summary>
    private static readonly Dictionary<string, ISmsSender> Senders =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["netgsm"] = new NetgsmSmsSender(),
            ["test"] = new TestSmsSender()        // varsayılan: gerçek gönderim yok
        };

    private readonly IDbConnectionFactory _factory;
    private readonly IAppSettingsService _settings;
    private readonly ILogger<SmsService> _logger;

    public SmsService(IDbConnectionFactory factory, IAppSettingsService settings,
        ILogger<SmsService> logger)
    {
        _factory = factory; _settings = settings; _logger = logger;
    }

    public async Task<SmsConfig> GetConfigAsync()
    {
        var all = await _settings.GetAllAsync().ConfigureAwait(false);
        string? G(string k) => all.TryGetValue(k, out var v) ? v : null;
        bool B(string k, bool fb) => bool.TryParse(G(k), out var b) ? b : fb;
        // An hour that is not a number or lies outside 0–24 falls back to the default, 9 for the
        // start and 20 for the end.
        int N(string k, int fb) => int.TryParse(G(k), out var i) && i >= 0 && i <= 24 ? i : fb;
        return new SmsConfig
        {
            Enabled = B("Sms.Enabled", false),
            Provider = string.IsNullOrWhiteSpace(G("Sms.Provider")) ? "test" : G("Sms.Provider")!.Trim().ToLowerInvariant(),
            Username = G("Sms.Username"),
            Password = G("Sms.Password"),
            Header = G("Sms.Header"),
            BusinessName = G("Business.Name"),
            SendHourFrom = N("Sms.SendHourFrom", 9),
            SendHourTo = N("Sms.SendHourTo", 20)
        };
    }

    public bool IsInSendWindow(SmsConfig cfg, DateTime? nowLocal = null)
    {
        var hour = (nowLocal ?? DateTime.Now).Hour;
        // The start hour is included and the end hour is not, so 9→20 allows 9:00 through 19:59.
        // When the start is greater than the end, the window wraps past midnight, so 22→6 allows
        // 22, 23 and 0 through 5.
        if (cfg.SendHourFrom == cfg.SendHourTo) return true; // 24 saat
        if (cfg.SendHourFrom < cfg.SendHourTo) return hour >= cfg.SendHourFrom && hour < cfg.SendHourTo;
        return hour >= cfg.SendHourFrom || hour < cfg.SendHourTo; // örn. 22→06
    }

    /// <summary>+90 / rakam-dışı karakterleri sök; Türkiye cep formatına getir
    /// (905XXXXXXXXX, 12 hane). Geçersizse null.</summary>
    public string? NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // "0090" is stripped at any length, but "90" only when there are 12 digits and "0" only
        // when there are 11. For example, "+90 5XX XXX XX XX" gives 12 digits starting with 90,
        // which become 10 digits and then "905XXXXXXXXX".
        if (digits.StartsWith("0090")) digits = digits[4..];
        else if (digits.StartsWith("90") && digits.Length == 12) digits = digits[2..];
        else if (digits.StartsWith("0") && digits.Length == 11) digits = digits[1..];
        // Only a 10-digit number that starts with 5 is accepted, so every result has 12 digits.
        if (digits.Length != 10 || digits[0] != '5') return null;
        return "90" + digits;
    }

    /// <summary>Şablon değişkenlerini doldur. Bilinmeyen {xyz} olduğu gibi kalır
    /// (hatalı yazım SMS'te görünür, sessizce yutulmaz).</summary>
    public string Render(string template, SmsTemplateData d)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        // Placeholders match ignoring case. {arac} falls back to the plate, {servisno} gets a "#"
        // prefix, and {tutar} uses Turkish grouping, so 1234.5 becomes "1.234,50". A missing value
        // leaves a double space, which the last step collapses once.
        var s = template
            .Replace("{musteri}", d.CustomerName ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{plaka}", d.Plate ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{arac}", d.Vehicle ?? d.Plate ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{isletme}", d.BusinessName ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{tarih}", d.Date?.ToString("dd.MM.yyyy", tr) ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{servisno}", d.ServiceNo is int n ? "#" + n : "", StringComparison.OrdinalIgnoreCase)
            .Replace("{teklifno}", d.QuoteNo ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{tutar}", d.Amount is decimal a ? a.ToString("#,##0.00", tr) : "", StringComparison.OrdinalIgnoreCase);
        // boş değişkenler bıraktığı fazla boşlukları topla
        return s.Replace("  ", " ").Trim();
    }

    public async Task<SmsSendResult> SendAsync(string phone, string text,
        SmsRef? reference = null, int? userId = null, CancellationToken ct = default)
    {
        var cfg = await GetConfigAsync().ConfigureAwait(false);
        // The checks run in order: enabled, configured, phone, text, then provider. Each early
        // return happens before any provider call and before logging, so these rejections write no
        // row.
        if (!cfg.Enabled)
            return new SmsSendResult(false, "SMS kapalı (Ayarlar → SMS → 'SMS gönderimi açık').", null);
        if (!cfg.IsConfigured)
            return new SmsSendResult(false, "SMS sağlayıcı bilgileri eksik (Ayarlar → SMS).", null);

        var norm = NormalizePhone(phone);
        if (norm == null)
            return new SmsSendResult(false, "Geçerli bir cep numarası yok: " + (phone ?? "(boş)"), null);
        text = (text ?? "").Trim();
        if (text.Length == 0)
            return new SmsSendResult(false, "Mesaj metni boş.", null);

        if (!Senders.TryGetValue(cfg.Provider, out var sender))
            return new SmsSendResult(false, "Bilinmeyen sağlayıcı: " + cfg.Provider, null);

        var (ok, pref, err) = await sender.SendAsync(norm, text, cfg, ct).ConfigureAwait(false);
        // The test status depends on the sender's Name being "test", not on the map key that
        // selected it.
        var status = !ok ? SmsStatus.Failed
            : sender.Name == "test" ? SmsStatus.TestLogged : SmsStatus.Sent;

        // Günlük kaydı: gönderim sonucundan bağımsız, ayrı bir bağlantıyla.
        int id = 0;
        // If the log insert fails, only a warning is written. The send result is still returned,
        // with a null id. Error text is cut to 400 characters to fit the row.
        try
        {
            using var conn = _factory.Create();
            id = await conn.ExecuteScalarAsync<int>(@"
INSERT INTO dbo.SmsMessages (CustomerId, FollowUpId, ServiceTicketId, QuoteId, Phone, [Text], Provider, Status, ProviderRef, Error, CreatedByUserId, CreatedAt)
OUTPUT INSERTED.Id
VALUES (@CustomerId, @FollowUpId, @ServiceTicketId, @QuoteId, @Phone, @Text, @Provider, @Status, @ProviderRef, @Error, @UserId, SYSUTCDATETIME());",
                new
                {
                    reference?.CustomerId,
                    reference?.FollowUpId,
                    reference?.ServiceTicketId,
                    reference?.QuoteId,
                    Phone = norm,
                    Text = text,
                    Provider = sender.Name,
                    Status = (byte)status,
                    ProviderRef = pref,
                    Error = err is null ? null : (err.Length > 400 ? err[..400] : err),
                    UserId = userId
                }).ConfigureAwait(false);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "SMS günlüğü yazılamadı"); }

        if (!ok) _logger.LogWarning("SMS gönderilemedi ({Provider}) → {Phone}: {Err}", sender.Name, norm, err);
        else _logger.LogInformation("SMS {Status} ({Provider}) → {Phone} ref={Ref}", status, sender.Name, norm, pref);

        // A successful send still adds any error text the provider returned, so provider warnings
        // reach the user.
        var msg = !ok ? (err ?? "Gönderim başarısız.")
            : ((status == SmsStatus.TestLogged
                ? "Test modu: SMS günlüğe yazıldı, gerçek gönderim yapılmadı." : "SMS gönderildi.")
               + (err != null ? " " + err : ""));
        // An id of 0, from a failed insert, is reported as null.
        return new SmsSendResult(ok, msg, id > 0 ? id : null);
    }

    public async Task<IReadOnlyList<SmsMessage>> ListAsync(int top = 200, int? customerId = null)
    {
        // A null customerId returns rows for every customer. Top limits the count, and the highest
        // Ids come first.
        using var conn = _factory.Create();
        var list = await conn.QueryAsync<SmsMessage>(@"
SELECT TOP (@Top) m.*, c.Name AS CustomerName
FROM dbo.SmsMessages m LEFT JOIN dbo.Customers c ON c.Id = m.CustomerId
WHERE (@Cid IS NULL OR m.CustomerId = @Cid)
ORDER BY m.Id DESC;", new { Top = top, Cid = customerId }).ConfigureAwait(false);
        return list.ToList();
    }
}
