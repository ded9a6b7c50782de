/*
 * Runs as a hosted background loop that waits 20 seconds, then waits until App.StartupCompleted is
 * set. After that, every ten minutes it verifies the license key integrity, pulls a fresh license
 * from the server at most once every six hours, and runs _license.Check() to either lock the shell
 * or refresh the license badge on MainWindowViewModel. All UI work goes through OnUi so it runs on
 * the WPF dispatcher. TryRefreshAsync is public as well as used by the loop; it installs server
 * license text and records the refresh time only when the install is allowed. The loop ends on
 * cancellation, when App.LicenseSkipped is set, or after an integrity failure.
 */
using System.Windows;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Security;
using ZalbeTix.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.Services;

public sealed class LicenseWatchdog : BackgroundService
{
    /// <summary>
    /// Interval between loop passes; the six-hour refresh test only runs on these passes, so a
    /// refresh can start up to ten minutes after it becomes due.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(6);
    private readonly IServiceProvider _sp;
    private readonly ILicenseService _license;
    private readonly IOnlineLicenseClient _online;
    private readonly ILogger<LicenseWatchdog> _log;

    public LicenseWatchdog(IServiceProvider sp, ILicenseService license, IOnlineLicenseClient online,
        ILogger<LicenseWatchdog> log)
    {
        _sp = sp; _license = license; _online = online; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(20), ct); } catch { return; }
        // MinValue makes the first pass after startup always refresh, since UtcNow minus MinValue
        // is far above six hours.
        DateTime lastRefresh = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            // Checked on every pass and ends the hosted service for good rather than skipping one
            // pass.
            if (App.LicenseSkipped)
                return;

            // Splash + açılış işi bitene kadar bekle: erken kilit açılışı bozuyordu.
            if (!App.StartupCompleted)
            {
                // Polls every 5 seconds instead of waiting the full CheckEvery; cancellation
                // during this wait leaves the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch { break; }
                continue;
            }
            try
            {
                // BÜTÜNLÜK: lisans doğrulama anahtarı değişmişse uygulamayı kapat.
                if (!LicenseVerifier.IsKeyIntact())
                {
                    _log.LogCritical("Lisans anahtarı bütünlüğü bozuk — uygulama kapatılıyor.");
                    await OnUi(() =>
                    {
                        MessageBox.Show("Uygulama dosyaları değiştirilmiş. Lütfen yeniden kurun.",
                            "GalvaVel", MessageBoxButton.OK, MessageBoxImage.Error);
                        Application.Current.Shutdown(5);
                    });
                    // No further passes run after shutdown is requested with exit code 5.
                    break;
                }

                // Sunucudan yenileme (paket yayımlandı, lisans verildi, cihaz tarafları değişti).
                if (DateTime.UtcNow - lastRefresh >= RefreshEvery)
                {
                    // Set before the call, so a refresh that fails or throws still waits six hours
                    // before the next attempt.
                    lastRefresh = DateTime.UtcNow;
                    await TryRefreshAsync(ct);
                }

                // Runs after any refresh, so a license installed on this pass is already seen
                // here.
                LicenseCheckResult res = _license.Check();
                if (!res.IsAllowed)
                {
                    _log.LogWarning("Bekçi: lisans izin vermiyor ({Status}) — kabuk kilitleniyor", res.Status);
                    // While the license is not allowed, the lock is requested again on every pass.
                    await OnUi(() => _sp.GetRequiredService<MainWindowViewModel>().LockForLicense());
                }
                else
                {
                    await OnUi(() => _sp.GetRequiredService<MainWindowViewModel>().RefreshLicenseBadge());
                }
            }
            catch (Exception ex)
            {
                // A failure in any step of this pass is only logged; the loop still waits and
                // tries again.
                _log.LogWarning(ex, "Lisans bekçisi hata");
            }

            try { await Task.Delay(CheckEvery, ct); } catch { break; }
        }
    }

    public async Task<bool> TryRefreshAsync(CancellationToken ct = default)
    {
        var dev = DeviceStore.Read();
        // Without a stored device token or a server URL, nothing is sent and false is returned.
        if (string.IsNullOrWhiteSpace(dev.DeviceToken) || !_online.IsConfigured)
            return false;
        var hw = _license.GetHardwareId();
        var back = await _online.RefreshAsync(hw, dev.DeviceToken, ct);
        if (!back.Ok || string.IsNullOrWhiteSpace(back.LicenseText))
        {
            _log.LogInformation("Lisans yenileme olmadı: {Msg}", back.Message);
            return false;
        }
        var res = _license.TryInstall(back.LicenseText);
        if (res.IsAllowed)
        {
            // The round-trip "O" format stores the UTC time as ISO 8601 text.
            dev.LastRefreshUtc = DateTime.UtcNow.ToString("O");
            DeviceStore.Save(dev);
            _log.LogInformation("Lisans sunucudan yenilendi → {Until}", res.Info?.EffectiveUntilDate);
        }
        // Also false when text arrived but TryInstall rejected it; DeviceStore is then left
        // unchanged.
        return res.IsAllowed;
    }

    private static Task OnUi(Action a)
    {
        var app = Application.Current;
        // With no Application the action is dropped and a completed task is returned; otherwise
        // the task completes once the dispatcher has run the action.
        return app is null ? Task.CompletedTask : app.Dispatcher.InvokeAsync(a).Task;
    }
}
