/*
 * Runs a PIN keypad login. The digit commands build a four-character PIN, and the fourth digit
 * starts LoginAsync. LoginAsync sends the PIN to the auth service, fills CurrentSession and opens
 * the dashboard, or shows a message instead. Two dispatcher timers started in the constructor
 * refresh database reachability every ten seconds and the clock every second, until Dispose stops
 * them. IsBusy is shared by Digit and LoginAsync, so no digit is taken and no second login starts
 * while one is running.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.ViewModels;

public partial class LoginViewModel : ViewModelBase, IDisposable
{
    private readonly IAuthService _auth;
    private readonly INavigationService _nav;
    private readonly IConnectionHealthService _health;
    private readonly ILogger<LoginViewModel> _logger;
    private readonly System.Windows.Threading.DispatcherTimer _healthTimer = new()
        { Interval = TimeSpan.FromSeconds(10) };
    private readonly System.Windows.Threading.DispatcherTimer _clockTimer = new()
        { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Turkish culture makes the day and month names in ClockDate Turkish.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        new System.Globalization.CultureInfo("tr-TR");

    public LoginViewModel(
        IAuthService auth, INavigationService nav,
        IConnectionHealthService health, ILicenseService license,
        ILogger<LoginViewModel> logger)
    {
        _auth = auth;
        _nav = nav;
        _health = health;
        _logger = logger;
        LicenseText = Compute(license);

        // The first check is started without awaiting, so the indicator updates before the first
        // ten-second tick; until then _isDbConnected starts as true.
        _ = CheckHealthAsync();
        _healthTimer.Tick += async (_, _) => await CheckHealthAsync();
        _healthTimer.Start();

        UpdateClock();
        _clockTimer.Tick += (_, _) => UpdateClock();
        _clockTimer.Start();
    }

    /// <summary>Lisans özeti girişte gösterilir.</summary>
    public string LicenseText { get; }

    private static string Compute(ILicenseService license)
    {
        // Uses the stored licence result and only calls Check when none exists yet.
        var c = license.Current ?? license.Check();
        if (c.Info == null) return c.Message;
        // 30 günden FAZLA kaldıysa sayma satırını gösterme; son 30 günde göster
        var countdown = c.Status == LicenseStatus.Active && c.DaysLeft > 30
            ? ""
            : "  ·  " + c.Message;
        // Example: Active with 45 days left gives just the summary; Active with 12 days left, or
        // any other status, appends "  ·  " and the message.
        return "Lisans: " + c.Summary + countdown;
    }

    public string AppVersion { get; } = GetAppVersion();

    private static string GetAppVersion()
    {
        var v = typeof(LoginViewModel).Assembly.GetName().Version; // her zaman .NET assembly sürümü
        return v is not null ? $"v{v.Major}.{v.Minor}.{v.Build}" : "v1.0.0";
    }
    [ObservableProperty] private bool _isBusy;
    public const int PinLength = 4;

    [ObservableProperty]
    private string _pin = string.Empty;

    [ObservableProperty] private string _statusMessage = string.Empty;

    // Bağlantı sağlığı göstergesi
    [ObservableProperty] private bool _isDbConnected = true;
    [ObservableProperty] private string _dbStatusTooltip = "Veritabanı: kontrol ediliyor...";

    // Canlı saat & tarih
    [ObservableProperty] private string _clockTime = string.Empty;
    [ObservableProperty] private string _clockDate = string.Empty;

    [RelayCommand] private void Digit(string digit)
    {
        // Drops input during a login and once four digits are entered, so a fifth press does
        // nothing.
        if (IsBusy || Pin.Length >= PinLength) return;
        Pin += digit; StatusMessage = string.Empty;
        // The task is not awaited; LoginAsync catches its own failures and its IsBusy check blocks
        // a repeat.
        if (Pin.Length == PinLength) LoginAsync();
    }

    [RelayCommand] private void Backspace()
    { if (Pin.Length > 0) Pin = Pin[..^1]; }

    [RelayCommand] private void Clear()
    { Pin = string.Empty; StatusMessage = string.Empty; }

    [RelayCommand] private void Exit() => System.Windows.Application.Current.Shutdown();

    [RelayCommand] private void OpenConnectionSettings()
        => _nav.NavigateTo<ConnectionSettingsViewModel>();

    /// <summary>
    /// Kaydedilmiş PIN ile otomatik giriş. Geçersizse status mesajı gösterir, alanı bırakır.
    /// </summary>
    public Task TryAutoLoginAsync(string pin)
    {
        // A saved PIN shorter than PinLength only produces the length message and no auth call.
        Pin = pin;
        return LoginAsync();
    }

    private async Task CheckHealthAsync()
    {
        try
        {
            // Any exception from the check, including one raised on cancellation after three
            // seconds, goes to the catch branch and marks the database unreachable.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var ok = await _health.IsDbReachableAsync(cts.Token);
            IsDbConnected = ok;
            DbStatusTooltip = ok
                ? "Veritabanı: bağlı"
                : "Veritabanı: erişim yok — ⚙ ile bağlantıyı ayarlayın";
        }
        catch (Exception ex)
        {
            IsDbConnected = false;
            DbStatusTooltip = "Veritabanı: hata — " + ex.Message;
        }
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        ClockTime = now.ToString("HH:mm:ss", Tr);
        ClockDate = now.ToString("dddd, d MMMM yyyy", Tr);
    }

    public async Task LoginAsync()
    {
        if (IsBusy) return;
        if (Pin.Length < PinLength) { StatusMessage = $"PIN {PinLength} hane."; return; }
        IsBusy = true; StatusMessage = string.Empty;
        try
        {
            var (user, perms) = await _auth.LoginAsync(Pin);
            // A wrong PIN is cleared so the next entry starts from the first digit.
            if (user is null) { StatusMessage = "Hatalı PIN."; Pin = string.Empty; return; }
            // The session is filled before navigation, so the dashboard can read it.
            CurrentSession.Set(user.Id, user.Name, user.RoleName, user.IsAdmin, perms);
            _logger.LogInformation("Hoş geldin {Name}", user.Name);
            Pin = string.Empty;
            _nav.NavigateTo<ServiceDashboardViewModel>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Giriş hatası");
            StatusMessage = "Bağlantı hatası: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    public void Dispose()
    {
        // Each Stop has its own try, so a failure on one timer still lets the other stop.
        try { _healthTimer.Stop(); } catch { }
        try { _clockTimer.Stop(); } catch { }
    }
}
