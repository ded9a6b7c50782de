using ZalbeTix.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.Services;

/// <summary>
/// Periyodik bakım takibi zamanlayıcısı — uygulama hayattayken her 5 dk'da bir
/// vadesi gelmiş, henüz SMS gitmemiş takipleri bulup gönderir. Sadece oturum
/// açıkken çalışır. SMS ayardan kapalıysa no-op — sessizce boşa düşer.
/// </summary>
public sealed class FollowUpScheduler : BackgroundService
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<FollowUpScheduler> _logger;
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    public FollowUpScheduler(IServiceProvider sp, ILogger<FollowUpScheduler> logger)
    {
        _sp = sp;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // İlk turu hemen değil, biraz gecikmeli yap.
        try { await Task.Delay(TimeSpan.FromSeconds(90), ct); }
        catch { return; }

        while (!ct.IsCancellationRequested)
        {
            try { await RunOnceAsync(ct); }
            catch (Exception ex) { _logger.LogDebug(ex, "Takip zamanlayıcı turu hata (yoksayıldı)"); }

            try { await Task.Delay(Interval, ct); }
            catch { break; }
        }
    }

    /// <summary>Tek tur: vadesi gelmiş takipleri bul ve SMS at. Gönderilen sayısını döndürür.</summary>
    public async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        if (!CurrentSession.IsLoggedIn) return 0; // oturum kapalıyken otomatik iş yok

        using var scope = _sp.CreateScope();
        var sms = scope.ServiceProvider.GetRequiredService<ISmsService>();
        var followUps = scope.ServiceProvider.GetRequiredService<IFollowUpService>();
        var settings = scope.ServiceProvider.GetRequiredService<IAppSettingsService>();

        var cfg = await sms.GetConfigAsync();
        if (!cfg.Enabled || !cfg.IsConfigured) return 0;
        if (!sms.IsInSendWindow(cfg)) return 0; // gönderim penceresi dışında — bir sonraki turda

        var due = await followUps.ListDueForSmsAsync(DateTime.UtcNow, 50);
        if (due.Count == 0) return 0;

        var business = await settings.GetAsync("Business.Name");
        var reminderTpl = await settings.GetAsync("Sms.ReminderTemplate")
            ?? "Sayın {musteri}, {plaka} plakalı aracınızın periyodik bakım zamanı yaklaştı. Randevu için bizi arayabilirsiniz. {isletme}";

        int sent = 0;
        foreach (var f in due)
        {
            if (ct.IsCancellationRequested) break;
            var body = string.IsNullOrWhiteSpace(f.SmsText) ? reminderTpl : f.SmsText;
            // Şablonu takibin DueAt tarihiyle render et.
            body = sms.Render(body, new SmsTemplateData
            {
                CustomerName = f.CustomerName,
                Plate = f.Plate,
                Vehicle = f.Plate,
                BusinessName = business,
                Date = f.DueAt.ToLocalTime(),
                ServiceNo = f.ServiceNo,
                QuoteNo = f.QuoteNo
            });
            var r = await sms.SendAsync(f.CustomerPhone, body, new SmsRef(f.CustomerId, f.Id, f.ServiceTicketId, f.QuoteId), ct: ct);
            await followUps.MarkSmsAsync(f.Id, r.Ok, r.Message);
            if (r.Ok) sent++;
            else _logger.LogWarning("Takip #{Id} SMS gönderilemedi: {Msg}", f.Id, r.Message);
        }
        if (sent > 0) _logger.LogInformation("Takip zamanlayıcı: {N} SMS gönderildi.", sent);
        return sent;
    }
}
