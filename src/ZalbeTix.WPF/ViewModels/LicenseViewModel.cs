/*
 * Drives the licence screen: it reads the hardware id and the last saved e-mail, shows the current
 * licence check, and offers several ways to get a licence. A licence can be installed from pasted
 * text, obtained by activation or registration on the licence server, bought through a payment
 * page, or refreshed through LicenseWatchdog. Activation and registration share RunAsync, which
 * installs the returned licence text and saves the e-mail and device token only when that licence
 * allows use. Each of the four async commands returns at once while IsBusy is set, so only one of
 * them runs at a time. Continue checks the licence and key again before moving to login.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Security;
using ZalbeTix.WPF.Services;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>
/// Lisans ekranı — makine kimliği, lisans durumu; lisans metni kurma, hesapla etkinleştirme,
/// kayıt (deneme), satın alma ve sunucudan yenileme. Girişe yalnız lisans izin verirken geçilir.
/// </summary>
public partial class LicenseViewModel : ViewModelBase, INavigatedTo
{
    private readonly ILicenseService _license;
    private readonly IOnlineLicenseClient _online;
    /// <summary>
    /// The same singleton instance the host runs as a background service.
    /// </summary>
    private readonly LicenseWatchdog _watchdog;
    private readonly INavigationService _nav;
    private readonly ILogger<LicenseViewModel> _logger;

    /// <summary>Bu makinenin donanım kimliği (lisans buna bağlanır).</summary>
    public string HardwareId { get; }

    [ObservableProperty] private string _licenseStatusText = string.Empty;
    [ObservableProperty] private string _licenseSummary = string.Empty;
    [ObservableProperty] private string _licenseMessage = string.Empty;
    /// <summary>
    /// Changes re-evaluate ContinueCommand, whose CanExecute is this value.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private bool _isAllowed;

    /// <summary>Yapıştırılan lisans metni.</summary>
    [ObservableProperty] private string _licenseInput = string.Empty;

    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _companyName = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _trialText = string.Empty;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public LicenseViewModel(
        ILicenseService license,
        IOnlineLicenseClient online,
        LicenseWatchdog watchdog,
        INavigationService nav,
        ILogger<LicenseViewModel> logger)
    {
        _license = license;
        _online = online;
        _watchdog = watchdog;
        _nav = nav;
        _logger = logger;
        // Read once, at construction. Email is prefilled from the saved device data and is empty
        // when nothing was saved.
        HardwareId = _license.GetHardwareId();
        Email = DeviceStore.Read().Email ?? string.Empty;
    }

    public void OnNavigatedTo()
    {
        Show(_license.Check());
        // Started without waiting, so the status shows at once and the trial text fills in later.
        _ = LoadInfoAsync();
    }

    private async Task LoadInfoAsync()
    {
        var info = await _online.GetInfoAsync();
        // Three outcomes: no info from a configured server means unreachable; no info without
        // configuration means not set; 14 trial days gives "Kayıtla 14 günlük deneme", and 0 days
        // gives an empty text.
        TrialText = info is null
            ? (_online.IsConfigured ? "Lisans sunucusuna ulaşılamadı." : "Lisans sunucusu ayarlanmamış.")
            : info.TrialDays > 0 ? $"Kayıtla {info.TrialDays} günlük deneme" : string.Empty;
    }

    private void Show(LicenseCheckResult r)
    {
        IsAllowed = r.IsAllowed;
        // Any status not listed, including an unset one, shows as no licence.
        LicenseStatusText = r.Status switch
        {
            LicenseStatus.Active => "✅ Etkin",
            LicenseStatus.ExpiringSoon => "⚠ Süresi yaklaşıyor",
            LicenseStatus.Trial => "🧪 Deneme",
            LicenseStatus.InGrace => "⚠ Süre doldu · ek süre",
            LicenseStatus.ClockAnomaly => "⛔ Sistem saati geri alınmış",
            LicenseStatus.Expired => "⛔ Süresi doldu",
            LicenseStatus.HardwareMismatch => "⛔ Bu makineye ait değil",
            LicenseStatus.Invalid => "⛔ Geçersiz",
            _ => "⛔ Lisans yok",
        };
        // The summary is shown only when the check carries licence info.
        LicenseSummary = r.Info is null ? string.Empty : r.Summary;
        LicenseMessage = r.Message;
    }

    /// <summary>Yapıştırılan lisans metnini doğrular ve kurar.</summary>
    [RelayCommand]
    private void Install()
    {
        if (string.IsNullOrWhiteSpace(LicenseInput)) { StatusMessage = "Lisans metnini yapıştırın."; return; }
        var r = _license.TryInstall(LicenseInput.Trim());
        // On failure the screen shows a fresh check of the licence still in place, not the
        // rejected one. The pasted text is kept so it can be corrected.
        Show(r.IsAllowed ? r : _license.Check());
        StatusMessage = r.IsAllowed ? "✓ Lisans kuruldu." : "Lisans kurulamadı: " + r.Message;
        if (r.IsAllowed) LicenseInput = string.Empty;
    }

    /// <summary>Hesapla (e-posta + şifre) bu makineyi etkinleştirir.</summary>
    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (IsBusy) return;
        if (!HasCredentials()) return;
        // The machine name is sent as the device name.
        await RunAsync(() => _online.ActivateAsync(Email.Trim(), Password, HardwareId, Environment.MachineName),
            "✓ Lisans etkinleştirildi.");
    }

    /// <summary>Yeni hesap açar (deneme lisansı) ve bu makineyi etkinleştirir.</summary>
    [RelayCommand]
    private async Task RegisterAsync()
    {
        if (IsBusy) return;
        if (!HasCredentials()) return;
        // The company name is required only for registration, and a blank phone is sent as null.
        if (string.IsNullOrWhiteSpace(CompanyName)) { StatusMessage = "Firma adını yazın."; return; }
        await RunAsync(() => _online.RegisterAsync(Email.Trim(), Password, CompanyName.Trim(),
                string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim(), HardwareId, Environment.MachineName),
            "✓ Kayıt tamamlandı, lisans kuruldu.");
    }

    private bool HasCredentials()
    {
        // A blank e-mail counts as missing, but the password fails only when empty, so a password
        // of spaces passes.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            StatusMessage = "E-posta ve şifre girin.";
            return false;
        }
        return true;
    }

    /// <summary>Sunucudan gelen lisansı kurar; kurulursa e-posta ve cihaz belirteci saklanır.</summary>
    private async Task RunAsync(Func<Task<ActivateResult>> call, string okText)
    {
        IsBusy = true; StatusMessage = string.Empty;
        try
        {
            var back = await call();
            // Success needs both the Ok flag and a non-blank licence text; a server message is
            // shown when one came back.
            if (!back.Ok || string.IsNullOrWhiteSpace(back.LicenseText))
            {
                StatusMessage = string.IsNullOrWhiteSpace(back.Message) ? "Sunucu lisans vermedi." : back.Message;
                return;
            }
            var r = _license.TryInstall(back.LicenseText);
            if (r.IsAllowed)
                DeviceStore.Save(new DeviceStore.Data { Email = Email.Trim(), DeviceToken = back.DeviceToken });
            Show(r.IsAllowed ? r : _license.Check());
            StatusMessage = r.IsAllowed ? okText : "Lisans kurulamadı: " + r.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lisans etkinleştirme");
            StatusMessage = "Hata: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Ödeme sayfasını tarayıcıda açar.</summary>
    [RelayCommand]
    private async Task BuyAsync()
    {
        if (IsBusy) return;
        if (!HasCredentials()) return;
        IsBusy = true; StatusMessage = string.Empty;
        try
        {
            var p = await _online.StartPaymentAsync(Email.Trim(), Password);
            if (!p.Ok || string.IsNullOrWhiteSpace(p.Url))
            {
                StatusMessage = string.IsNullOrWhiteSpace(p.Message) ? "Ödeme başlatılamadı." : p.Message;
                return;
            }
            // Shell execute opens the URL with the system's default handler.
            Process.Start(new ProcessStartInfo(p.Url) { UseShellExecute = true });
            StatusMessage = "Ödeme sayfası tarayıcıda açıldı. Ödemeden sonra \"Yenile\" deyin.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ödeme başlatma");
            StatusMessage = "Hata: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Lisansı sunucudan yeniler (kayıtlı cihaz belirteciyle).</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (IsBusy) return;
        IsBusy = true; StatusMessage = string.Empty;
        try
        {
            // The check runs again whatever the result, so the screen shows any licence the
            // refresh installed.
            var ok = await _watchdog.TryRefreshAsync();
            Show(_license.Check());
            StatusMessage = ok ? "✓ Lisans sunucudan yenilendi." : "Yenileme olmadı (cihaz kaydı yok ya da sunucu yanıt vermedi).";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lisans yenileme");
            StatusMessage = "Hata: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Lisans izin veriyorsa girişe geçer.</summary>
    [RelayCommand(CanExecute = nameof(IsAllowed))]
    private void Continue()
    {
        var r = _license.Check();
        Show(r);
        // The licence is checked again here, along with the key integrity that App checks at
        // startup, because it may have changed since the button was enabled.
        if (!r.IsAllowed || !LicenseVerifier.IsKeyIntact())
        {
            StatusMessage = "Lisans izin vermiyor.";
            return;
        }
        _nav.NavigateTo<LoginViewModel>();
    }

    /// <summary>
    /// Shutting down leads to App.OnExit, which stops and disposes the host.
    /// </summary>
    [RelayCommand]
    private void Exit() => System.Windows.Application.Current.Shutdown();
}
