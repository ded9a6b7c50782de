/*
 * Main window shell model: it keeps the side menu, top bar, license row, clock and window state
 * for the views to bind to. Session changes rebuild the menu from the visible tiles, and
 * navigation events from the navigation service decide whether the shell is shown. Navigation also
 * picks the highlighted tile and starts or stops the counter timers. While the shell is visible,
 * timers and navigation refresh the badge and info text on menu entries in place. The license row
 * is rebuilt at construction, on day change, on return from the license screen and whenever the
 * license gate fails.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Security;
using ZalbeTix.WPF.Services;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>Yan menü + üst bar kabuğu — ürünün ana iskeleti.
/// Menü yalnız oturum kurulunca doldurulur; menü satırlarında sayaç rozetleri gösterilir.</summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilt only in OnSessionChanged; the counter refreshes then change the existing entries'
    /// Badge, Info and BadgeColor rather than replacing them.
    /// </summary>
    public ObservableCollection<MenuEntry> MenuItems { get; } = new();

    public string AppVersion { get; } = MakeVersion();

    private readonly INavigationService _nav;
    private readonly Func<int?, int?, ServiceTicketEditorViewModel> _editorFactory;
    private readonly IShellStatsService _stats;
    private readonly IEfaturaService _efatura;
    private readonly ILicenseService _license;
    private readonly IFollowUpService _followUps;
    private readonly IQuoteService _quotes;
    private readonly ILogger<MainWindowViewModel> _logger;

    /// <summary>Lisans satırının hesaplandığı gün; saat tiklerken gün değiştiyse satır yenilenir.</summary>
    private System.DateTime _licenseDay = System.DateTime.MinValue;

    /// <summary>
    /// Three timers: the clock runs for the window's lifetime, while the stats and e-Fatura timers
    /// run only while a shell screen is shown.
    /// </summary>
    private readonly DispatcherTimer _clock;
    private readonly DispatcherTimer _statsTimer;
    private readonly DispatcherTimer _efaturaTimer;
    /// <summary>
    /// Reentrancy guards: timer ticks, navigation and session changes can all start a refresh, and
    /// a run that is still awaiting causes later starts to return at once.
    /// </summary>
    private bool _statsBusy;
    private bool _efaturaBusy;

    [ObservableProperty] private object? _currentViewModel;
    /// <summary>Giriş/kurulum ekranlarında yan menü ve üst bar gizli — kabuk yalnız shell
    /// ekranlarında görünür.</summary>
    [ObservableProperty] private bool _isShellVisible;
    [ObservableProperty] private bool _hasLicenseInfo;

    public MainWindowViewModel(
        INavigationService nav,
        Func<int?, int?, ServiceTicketEditorViewModel> editorFactory,
        IShellStatsService stats,
        IEfaturaService efatura,
        ILicenseService license,
        IFollowUpService followUps,
        IQuoteService quotes,
        ILogger<MainWindowViewModel> logger)
    {
        _nav = nav;
        _editorFactory = editorFactory;
        _stats = stats;
        _efatura = efatura;
        _license = license;
        _followUps = followUps;
        _quotes = quotes;
        _logger = logger;
        // Fills the license row before any screen is shown and sets _licenseDay, which the clock
        // tick compares against.
        RefreshLicense();
        _nav.CurrentViewModelChanged += OnNavigated;
        CurrentSession.Changed += OnSessionChanged;
        ThemeService.ThemeChanged += _ => UpdateThemeIcon();
        UpdateThemeIcon();

        CurrentTime = System.DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        // At a 20-second interval the displayed minute can lag the real one by up to 20 seconds.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _clock.Tick += (_, _) =>
        {
            var now = System.DateTime.Now;
            CurrentTime = now.ToString("dd.MM.yyyy HH:mm");
            // Gün değiştiyse lisans satırını yenile (uzun açık kalan pencerede kalan gün sayısı eskimesin).
            if (now.Date != _licenseDay) RefreshLicense();
        };
        _clock.Start();

        // Created but not started here; OnNavigated starts them once a shell screen is reached.
        _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        _statsTimer.Tick += async (_, _) => await RefreshStatsAsync();

        // e-Fatura satırı ayrı bir zamanlayıcıyla 5 dakikada bir güncellenir.
        _efaturaTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _efaturaTimer.Tick += async (_, _) => await RefreshEfaturaAsync();
    }

    /// <summary>Oturum değişince yan menü oturuma göre yeniden kurulur (giriş → yetkili karolar;
    /// çıkış → boş).</summary>
    private void OnSessionChanged()
    {
        CurrentUserName = CurrentSession.IsLoggedIn
            ? CurrentSession.UserName + " · " + CurrentSession.RoleName
            : string.Empty;
        SessionUser = CurrentSession.UserName;
        SessionRole = CurrentSession.RoleName;

        // Cleared on both login and logout, so after logout the list is empty and
        // RefreshStatsAsync returns early on its Count check.
        MenuItems.Clear();
        if (CurrentSession.IsLoggedIn)
            foreach (var tile in NavMenu.Visible())
                MenuItems.Add(new MenuEntry(tile));
        // Recomputed here as well as in OnNavigated, because a session change can happen without a
        // navigation event.
        IsShellVisible = NavMenu.IsShellScreen(CurrentViewModel);
        if (CurrentSession.IsLoggedIn) { _ = RefreshStatsAsync(); _ = RefreshEfaturaAsync(); }
    }

    /// <summary>Lisans satırını yeniler ve lisans ekranına geçip kabuğu gizler.</summary>
    public void LockForLicense()
    {
        // Refreshed even when already on the license screen, so the row shows the latest check
        // result.
        RefreshLicense();
        // Zaten lisans ekranındaysa yeniden yönlendirme yapılmaz.
        if (_nav.CurrentViewModel is LicenseViewModel) return;
        _nav.NavigateTo<LicenseViewModel>();
        IsShellVisible = false;  // Lisans ekranı kabuksuz.
    }

    /// <summary>Lisans satırını/rozetini dışarıdan yeniler.</summary>
    public void RefreshLicenseBadge() => RefreshLicense();

    private void RefreshLicense()
    {
        // Set first, so the clock's day-change check is satisfied for today even if the rest of
        // this method throws.
        _licenseDay = System.DateTime.Today;
        try
        {
            // The skip mode returns before the license service is queried.
            if (App.LicenseSkipped)
            {
                LicenseText = "🔑 Geliştirme (lisans atlandı)";
                LicenseColor = "#FF6D4C41";
                LicenseTooltip = "appsettings Dev:SkipLicense=true — yalnız geliştirme makinesi";
                HasLicenseInfo = true;
                return;
            }
            // Uses the cached result if there is one and only runs a fresh Check otherwise.
            var result = _license.Current ?? _license.Check();
            var info = result.Info;
            // Whole days left, rounded up: an end date 2.5 days from today's midnight gives
            // Ceiling(2.5) = 3. With no end date the value is 0.
            int daysLeft = info?.ValidUntilDate is { } u
                ? (int)System.Math.Ceiling((u - System.DateTime.Today).TotalDays) : 0;
            // Non-trial editions get their first letter upper-cased, e.g. "pro" becomes "Pro";
            // trials always show "Deneme". With no info the edition is empty.
            string edition = info is null ? ""
                : !info.IsTrial ? char.ToUpper(info.Edition[0]) + info.Edition[1..] : "Deneme";
            // The customer prefix carries its own separator, so the formats below simply omit it
            // when there is no customer.
            string cust = string.IsNullOrWhiteSpace(info?.Customer) ? "" : info.Customer + " · ";

            // Active licenses with 30 or fewer days left show a countdown and later ones show the
            // end date. The grace count comes from result.DaysLeft clamped at 0, not from the
            // computed daysLeft. Unlisted statuses fall to "Lisans yok".
            LicenseText = result.Status switch
            {
                LicenseStatus.Active => daysLeft <= 30
                    ? $"🔑 {cust}{edition} · {daysLeft} gün kaldı"
                    : $"🔑 {cust}{edition} · {info?.ValidUntilDate:dd.MM.yyyy}",
                LicenseStatus.InGrace => $"⚠ {cust}süre doldu · ek süre {System.Math.Max(result.DaysLeft, 0)} gün",
                LicenseStatus.ClockAnomaly => $"⚠ {cust}sistem saati uyarısı",
                LicenseStatus.Expired => "⛔ Lisans süresi doldu",
                LicenseStatus.HardwareMismatch => "⛔ Lisans bu makineye ait değil",
                LicenseStatus.Invalid => "⛔ Lisans geçersiz",
                _ => "⛔ Lisans yok",
            };
            // An Active license with 30 or fewer days left shares the grace/clock-anomaly color.
            // Every status not matched falls to the last color.
            LicenseColor = result.Status switch
            {
                LicenseStatus.InGrace or LicenseStatus.ClockAnomaly => "#FFD97706",
                LicenseStatus.Active when daysLeft <= 30 => "#FFD97706",
                LicenseStatus.Active => "#FF2E7D32",
                _ => "#FFC62828",
            };
            // Without license info the tooltip is just the service message. Otherwise it joins
            // customer, edition, optional end date with day count, optional feature list and
            // optional message. The click hint is always appended.
            LicenseTooltip = (info is null ? result.Message
                : info.Customer + "\n" + edition
                  + (info.ValidUntilDate is not null ? $" · {info.ValidUntilDate:dd.MM.yyyy} tarihine kadar ({daysLeft} gün)" : "")
                  + (info.Features.Count > 0 ? "\nÖzellikler: " + string.Join(", ", info.Features) : "")
                  + (string.IsNullOrWhiteSpace(result.Message) ? "" : "\n" + result.Message))
                  + "\n\nTıkla → lisans ekranı (yenileme / makine kimliği)";
            HasLicenseInfo = true;
        }
        catch (System.Exception ex)
        {
            // Any failure in this method still leaves a visible placeholder row, with the
            // exception message as tooltip.
            _logger.LogDebug(ex, "Lisans rozeti okunamadı");
            LicenseText = "🔑 Lisans ?";
            LicenseColor = "#FF7B8190";
            LicenseTooltip = ex.Message;
            HasLicenseInfo = true;
        }
    }

    /// <summary>Üst bardaki lisans satırına tıklamak lisans ekranını açar.</summary>
    [RelayCommand]
    private void OpenLicense() => _nav.NavigateTo<LicenseViewModel>();

    /// <summary>Lisans izin vermiyorsa lisans ekranına kilitler.</summary>
    private bool LicenseAllows()
    {
        // Menu navigation passes only if the skip flag is set, or the license result allows use
        // and LicenseVerifier.IsKeyIntact also returns true; otherwise the shell locks to the
        // license screen.
        if (App.LicenseSkipped) return true;
        if ((_license.Current ?? _license.Check()).IsAllowed && LicenseVerifier.IsKeyIntact()) return true;
        LockForLicense();
        return false;
    }

    /// <summary>Yan menü karosuna tıklanınca ilgili ekrana geçer.</summary>
    [RelayCommand]
    private void OpenMenu(MenuEntry? entry)
    {
        // A null entry and a failed license gate both leave the current screen and highlight
        // untouched.
        if (entry is null) return;
        // Lisans izin vermiyorsa ekran geçilmez.
        if (!LicenseAllows()) return;
        switch (entry.Tile.Code)
        {
            case NavMenu.Dashboard: _nav.NavigateTo<ServiceDashboardViewModel>(); break;
            // A fresh editor is built through the factory with both arguments null on every click,
            // unlike the other screens, which are requested by type.
            case NavMenu.NewTicket: _nav.NavigateTo(_editorFactory(null, null)); break;
            case NavMenu.Customers: _nav.NavigateTo<CustomersViewModel>(); break;
            case NavMenu.Quotes: _nav.NavigateTo<QuotesViewModel>(); break;
            case NavMenu.FollowUps: _nav.NavigateTo<FollowUpsViewModel>(); break;
            case NavMenu.Catalog: _nav.NavigateTo<CatalogViewModel>(); break;
            case NavMenu.Reports: _nav.NavigateTo<ReportsViewModel>(); break;
            case NavMenu.Efatura: _nav.NavigateTo<EfaturaInboxViewModel>(); break;
            case NavMenu.Invoices: _nav.NavigateTo<IssuedInvoicesViewModel>(); break;
            case NavMenu.Suppliers: _nav.NavigateTo<SuppliersViewModel>(); break;
            case NavMenu.Users: _nav.NavigateTo<UsersViewModel>(); break;
            case NavMenu.Settings: _nav.NavigateTo<SettingsViewModel>(); break;
            // Unknown tile codes return before Highlight, so the selection does not move.
            default: return;
        }
        Highlight(entry.Tile.Code);
    }

    [RelayCommand]
    private void Logout()
    {
        // The session is cleared before the login screen is requested.
        CurrentSession.Clear();
        _nav.NavigateTo<LoginViewModel>();
    }

    /// <summary>Ekran değişince seçili menü satırını, kabuk görünürlüğünü ve sayaç
    /// zamanlayıcılarını senkronlar.</summary>
    private void OnNavigated()
    {
        // Keeps the outgoing screen so the checks below can react to where the user came from.
        object? discarded = CurrentViewModel;
        CurrentViewModel = _nav.CurrentViewModel;
        // Lisans ekranından dönünce satırı tazele: yeni lisansın bilgisi hemen görünür.
        if (discarded is LicenseViewModel) RefreshLicense();
        IsShellVisible = NavMenu.IsShellScreen(CurrentViewModel);
        // Screens without a menu code leave the previous highlight as it was.
        if (NavMenu.CodeFor(CurrentViewModel) is { } code) Highlight(code);
        if (IsShellVisible)
        {
            _ = RefreshStatsAsync();
            // The e-Fatura count is refreshed only when leaving the e-Fatura inbox or entering the
            // shell from a non-shell screen such as login. Moves between other shell screens rely
            // on the 5-minute timer.
            if (discarded is EfaturaInboxViewModel || !NavMenu.IsShellScreen(discarded))
                _ = RefreshEfaturaAsync();
            // Both timers are started together, keyed on the stats timer alone; leaving the shell
            // stops both.
            if (!_statsTimer.IsEnabled) { _statsTimer.Start(); _efaturaTimer.Start(); }
        }
        else
        {
            _statsTimer.Stop();
            _efaturaTimer.Stop();
        }
    }

    /// <summary>
    /// Returns null when the tile is not in the menu for this session, so counters for hidden tiles
    /// are skipped.
    /// </summary>
    private MenuEntry? Entry(string code) => MenuItems.FirstOrDefault(m => m.Tile.Code == code);

    private async Task RefreshStatsAsync()
    {
        // Nothing is read while the shell is hidden or the menu is empty, for example before login
        // or after logout.
        if (_statsBusy || !IsShellVisible || MenuItems.Count == 0) return;
        _statsBusy = true;
        try
        {
            // The 8-second limit applies only to the stats query; the follow-up and quote count
            // calls below get no token.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var s = await _stats.GetAsync(cts.Token);
            if (Entry(NavMenu.Dashboard) is { } d)
            {
                // A zero count clears the badge instead of showing "0"; the Info line still shows
                // all three counts.
                d.Badge = s.OpenTickets > 0 ? s.OpenTickets.ToString() : string.Empty;
                d.Info = $"{s.OpenTickets} açık · {s.InProgress} işlemde · {s.AwaitingDelivery} teslim bekliyor";
            }
            if (Entry(NavMenu.NewTicket) is { } n)
                n.Info = $"Bugün {s.TodayAccepted} kabul · {s.TodayDelivered} teslim";
            if (Entry(NavMenu.Customers) is { } cu)
            {
                cu.Badge = s.CustomerCount > 0 ? s.CustomerCount.ToString() : string.Empty;
                cu.Info = s.CustomerCount == 0 ? "Henüz müşteri yok" : "Cari kartlar, geçmiş";
            }
            if (Entry(NavMenu.Catalog) is { } c)
            {
                c.Info = s.OutOfStockParts > 0
                    ? $"{s.PartCount} parça · {s.OutOfStockParts} stokta yok"
                    : $"{s.PartCount} parça · işçilik";
                c.Badge = s.OutOfStockParts > 0 ? s.OutOfStockParts.ToString() : string.Empty;
                c.BadgeColor = "#FFC62828";
            }
            if (Entry(NavMenu.Reports) is { } r)
                r.Info = $"Bugün tahsilat {s.TodayCollected:N0} ₺";
            if (Entry(NavMenu.Users) is { } u)
                u.Info = $"{s.UserCount} aktif kullanıcı";
            // Takip ve teklif sayaçları ayrı korunur; okunamazlarsa panel sayaçları etkilenmez.
            try
            {
                if (Entry(NavMenu.FollowUps) is { } f)
                {
                    var (today, overdue) = await _followUps.GetCountsAsync();
                    // The badge is overdue plus today, e.g. 2 overdue and 3 today show "5". The
                    // color depends only on whether anything is overdue.
                    f.Badge = overdue + today > 0 ? (overdue + today).ToString() : string.Empty;
                    f.BadgeColor = overdue > 0 ? "#FFC62828" : "#FF3B82F6";
                    f.Info = overdue > 0
                        ? $"{overdue} geciken · {today} bugün"
                        : today > 0 ? $"Bugün {today} takip" : "Hatırlatma, SMS, arama planı";
                }
                if (Entry(NavMenu.Quotes) is { } q)
                {
                    var (open, orders) = await _quotes.GetCountsAsync();
                    // The badge sums open quotes and open orders, e.g. 4 and 1 show "5".
                    q.Badge = open + orders > 0 ? (open + orders).ToString() : string.Empty;
                    q.Info = open + orders > 0
                        ? $"{open} açık teklif · {orders} açık sipariş"
                        : "Teklif ver, siparişi iş emrine çevir";
                }
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Takip/teklif sayaçları okunamadı"); }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Panel sayaçları okunamadı"); }
        finally { _statsBusy = false; }
    }

    /// <summary>e-Fatura satırını son 30 günlük gelen kutusu özetiyle besler: içe alınmamış
    /// fatura sayısı rozet olur, satır etiketi 30 günlük toplamı da söyler.</summary>
    private async Task RefreshEfaturaAsync()
    {
        if (_efaturaBusy || !IsShellVisible) return;
        // The entry is resolved before the busy flag is set, so a session without the tile does no
        // inbox read at all.
        var entry = Entry(NavMenu.Efatura);
        if (entry is null) return;   // Admin/Yönetici yetkiisiz oturumda menüde yok — yokken hiç okuma yapılmasın.
        _efaturaBusy = true;
        try
        {
            var today = System.DateTime.Today;
            // From 30 days before today up to tomorrow's midnight, so all of today lies inside the
            // range.
            var list = await _efatura.ListInboxAsync(today.AddDays(-30), today.AddDays(1), false);
            int newCount = 0;
            // Only items not yet imported count as new, e.g. 12 listed with 4 not imported give
            // badge "4" and "4 yeni fatura · son 30 günde 12".
            foreach (var item in list) if (!item.Imported) newCount++;
            entry.Badge = newCount > 0 ? newCount.ToString() : string.Empty;
            entry.Info = newCount > 0
                ? $"{newCount} yeni fatura · son 30 günde {list.Count}"
                : $"Yeni fatura yok · son 30 günde {list.Count}";
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "e-Fatura rozeti okunamadı");
            entry.Badge = string.Empty;
            // On failure the badge is cleared and the Info text depends on IsConfigured.
            entry.Info = _efatura.IsConfigured ? "Bağlantı kurulamadı" : "Hızlı ayarları girilmedi";
        }
        finally { _efaturaBusy = false; }
    }

    private void Highlight(string code)
    {
        // Exactly one entry ends up selected when the code matches a tile; an unmatched code
        // deselects every entry.
        foreach (var m in MenuItems) m.IsSelected = m.Tile.Code == code;
    }

    [ObservableProperty] private string _currentTime = string.Empty;
    [ObservableProperty] private string _currentUserName = string.Empty;
    /// <summary>Oturumdaki kullanıcı adı.</summary>
    [ObservableProperty] private string _sessionUser = string.Empty;
    /// <summary>Oturum rolü (yönetici/teknisyen).</summary>
    [ObservableProperty] private string _sessionRole = string.Empty;

    /// <summary>Pencere durumu — küçült/büyüt komutları buna bağlı.</summary>
    [ObservableProperty] private WindowState _windowState = WindowState.Maximized;

    /// <summary>Gece/Gündüz tema simgesi. Aktif temanın tersi gösterilir; tıklayınca geçiş yapılır.</summary>
    [ObservableProperty] private string _themeIcon = "☀";
    [ObservableProperty] private string _themeTooltip = "Aydınlık temaya geç";

    [ObservableProperty] private string _licenseText = string.Empty;
    [ObservableProperty] private string _licenseTooltip = string.Empty;
    [ObservableProperty] private string _licenseColor = "#FF2E7D32";

    private void UpdateThemeIcon()
    {
        // Runs once at construction and again on each ThemeService.ThemeChanged event, so the icon
        // follows theme changes made elsewhere too.
        var isDark = ThemeService.Current == AppTheme.Dark;
        ThemeIcon = isDark ? "☀" : "🌙";   // Güneş ikonu = şu an karanlık tema → tıklayınca aydınlık.
        ThemeTooltip = isDark ? "Aydınlık temaya geç" : "Karanlık temaya geç";
    }

    [RelayCommand]
    private void ToggleTheme() => ThemeService.Toggle(true);

    [RelayCommand]
    private void Minimize() => WindowState = WindowState.Minimized;

    [RelayCommand]
    private void ToggleMaximize() => WindowState = WindowState == WindowState.Maximized
        ? WindowState.Normal
        : WindowState.Maximized;

    [RelayCommand]
    private void Close() => System.Windows.Application.Current.Shutdown();

    private static string MakeVersion()
    {
        var v = typeof(MainWindowViewModel).Assembly.GetName().Version;
        return v != null ? $"v{v.Major}.{v.Minor}.{v.Build}" : "v1.0.0";
    }
}
