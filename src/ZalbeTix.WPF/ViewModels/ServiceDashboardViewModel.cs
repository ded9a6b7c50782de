/*
 * The dashboard loads service tickets, either by search text or by the selected status tab, and
 * wraps each one in a ServiceTicketCard for display. It also builds a summary line with the ticket
 * count, the total and the amount still owed. A load starts on navigation, on a change of filter
 * or search term, on the refresh command, and after an invoice is issued. Each load takes a
 * version number, and only the newest load writes its results or clears the busy flag. After the
 * list arrives, per-status counts are fetched and written into each DashboardFilter's Count.
 * ServiceTicketCard treats any amount at or below 0.005 as zero.
 */
using System.Collections.ObjectModel;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>Bir daraltma sekmesi (Aktif İşler / İşlemde / Bekliyor ...).</summary>
public partial class DashboardFilter : ObservableObject
{
    /// <summary>
    /// LoadAsync sets this after each load. The tab with a null Status gets the sum of every status
    /// except Delivered and Cancelled.
    /// </summary>
    [ObservableProperty] private int _count;

    public string Label { get; }
    public ServiceStatus? Status { get; }
    /// <summary>
    /// Passed to ListAsync together with Status. In the dashboard's Filters list it is true only
    /// for the Delivered and Cancelled tabs.
    /// </summary>
    public bool IncludeClosed { get; }

    public DashboardFilter(string label, ServiceStatus? status, bool includeClosed)
    {
        Label = label;
        Status = status;
        IncludeClosed = includeClosed;
    }
}

/// <summary>Servis panosu — servis iş emirlerinin listesi, arama + daraltma.</summary>
public partial class ServiceDashboardViewModel : ViewModelBase, INavigatedTo
{
    private readonly IServiceTicketService _tickets;
    private readonly INavigationService _nav;
    /// <summary>
    /// OpenNew calls this with (null, null), and OpenTicket calls it with the card's Id and null.
    /// </summary>
    private readonly Func<int?, int?, ServiceTicketEditorViewModel> _editorFactory;
    private readonly IInvoiceFlow _invoiceFlow;
    private readonly ILogger<ServiceDashboardViewModel> _logger;

    /// <summary>
    /// Read from the invoice flow each time it is evaluated. This property raises no change
    /// notification of its own.
    /// </summary>
    public bool CanIssueInvoice => _invoiceFlow.CanIssue;

    public ObservableCollection<ServiceTicketCard> Cards { get; } = new();

    public ObservableCollection<DashboardFilter> Filters { get; } = new()
    {
        new DashboardFilter("Aktif İşler", null, includeClosed: false),
        new DashboardFilter("🆕 Açık", ServiceStatus.Open, false),
        new DashboardFilter("🔧 İşlemde", ServiceStatus.InProgress, false),
        new DashboardFilter("⏸ Bekliyor", ServiceStatus.Waiting, false),
        new DashboardFilter("✅ Tamamlandı", ServiceStatus.Completed, false),
        new DashboardFilter("📦 Teslim", ServiceStatus.Delivered, true),
        new DashboardFilter("❌ İptal", ServiceStatus.Cancelled, true),
    };

    [ObservableProperty] private DashboardFilter _selectedFilter;
    [ObservableProperty] private string _searchTerm = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _summaryText = string.Empty;

    /// <summary>
    /// Every LoadAsync call increments this. A load whose number is no longer current leaves Cards
    /// and IsBusy alone.
    /// </summary>
    private int _loadVersion;

    public ServiceDashboardViewModel(
        IServiceTicketService tickets,
        INavigationService nav,
        Func<int?, int?, ServiceTicketEditorViewModel> editorFactory,
        IInvoiceFlow invoiceFlow,
        ILogger<ServiceDashboardViewModel> logger)
    {
        _tickets = tickets;
        _nav = nav;
        _editorFactory = editorFactory;
        _invoiceFlow = invoiceFlow;
        _logger = logger;
        // Assigning the backing field directly does not trigger OnSelectedFilterChanged, so
        // construction starts no load.
        _selectedFilter = Filters[0];
    }

    /// <summary>
    /// The task is discarded. LoadAsync catches its own exceptions and reports them through
    /// StatusMessage.
    /// </summary>
    public void OnNavigatedTo() => _ = LoadAsync();

    partial void OnSelectedFilterChanged(DashboardFilter value) => _ = LoadAsync();
    /// <summary>
    /// Each change starts a fresh load. Any load still in flight is dropped by the version check.
    /// </summary>
    partial void OnSearchTermChanged(string value) => _ = LoadAsync();

    private async Task LoadAsync()
    {
        // Example: load A takes version 1, then the user types and load B takes version 2. When
        // A's fetch returns, 1 != 2, so A exits, and its finally block leaves IsBusy true for B.
        var ver = ++_loadVersion;
        IsBusy = true;
        try
        {
            IReadOnlyList<ServiceTicket> list;
            // Search runs only when the trimmed term has at least two characters, and it is capped
            // at 80 results. A one-character term falls back to the tab listing, capped at 200. A
            // null filter lists with status null and closed tickets excluded.
            if (!string.IsNullOrWhiteSpace(SearchTerm) && SearchTerm.Trim().Length >= 2)
                list = await _tickets.SearchAsync(SearchTerm.Trim(), 80);
            else
                list = await _tickets.ListAsync(SelectedFilter?.Status, SelectedFilter?.IncludeClosed ?? false,
                    200);

            if (ver != _loadVersion) return;

            Cards.Clear();
            foreach (var t in list) Cards.Add(new ServiceTicketCard(t));
            IsEmpty = Cards.Count == 0;

            // The owed part appears only above 0.005. The format uses the current culture's
            // separators with at most two decimals. For example, owed 250.50 prints as 250.5 and
            // 0.004 prints nothing.
            var total = list.Sum(t => t.Total);
            var owed = list.Sum(t => t.RemainingAmount);
            SummaryText = list.Count == 0
                ? string.Empty
                : $"{list.Count} iş · Toplam {total:#,##0.##} ₺"
                  + (owed > 0.005m ? $" · Tahsil edilecek {owed:#,##0.##} ₺" : "");

            // Sekme sayıları — aktif (kapatılmış hariç); toplam, hepsi.
            var allCounts = await _tickets.GetStatusCountsAsync();
            foreach (var f in Filters)
            {
                // The counts come from GetStatusCountsAsync and ignore the search term. A status
                // missing from the dictionary shows 0.
                f.Count = f.Status is null
                    ? allCounts.Where(kv => kv.Key != ServiceStatus.Delivered && kv.Key != ServiceStatus.Cancelled).Sum(kv => kv.Value)
                    : (allCounts.TryGetValue(f.Status.Value, out var c) ? c : 0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Servis panosu yüklenemedi");
            // The error message stays in StatusMessage. Nothing in this class resets it after a
            // later successful load.
            StatusMessage = "Yükleme hatası: " + ex.Message;
        }
        finally
        {
            // Only the newest load clears the busy flag, so an older load that finishes late
            // cannot hide the spinner of a newer one.
            if (ver == _loadVersion) IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenNew() => _nav.NavigateTo(_editorFactory(null, null));

    [RelayCommand]
    private void OpenTicket(ServiceTicketCard? card)
    {
        // A null card, such as an empty command parameter, is ignored.
        if (card is not null) _nav.NavigateTo(_editorFactory(card.Id, null));
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    /// <summary>Karttan faturalandır; fatura kesilirse liste yenilenir.</summary>
    [RelayCommand]
    private async Task IssueInvoiceAsync(ServiceTicketCard? card)
    {
        if (card is null) return;
        // The list reloads only when the invoice flow reports true. Otherwise the cards stay as
        // they are.
        if (await _invoiceFlow.IssueForTicketAsync(card.Id))
            await LoadAsync();
    }
}

/// <summary>Panodaki bir iş emri kartı — gösterim için türetilmiş alanlar.</summary>
public sealed class ServiceTicketCard
{
    /// <summary>
    /// Every property is computed from the wrapped ticket on each read, and no change notification
    /// is raised. The dashboard rebuilds all cards on every load.
    /// </summary>
    private readonly ServiceTicket _t;
    public ServiceTicketCard(ServiceTicket t) => _t = t;

    public int Id => _t.Id;
    public string ServiceNo => "#" + _t.ServiceNo;
    public string Plate => string.IsNullOrWhiteSpace(_t.Plate) ? "—" : _t.Plate!;
    public decimal Total => _t.Total;            // gösterge için (ham)
    public string TotalText => _t.Total > 0 ? $"{_t.Total:#,##0.##} ₺" : "—";

    /// <summary>Müşteriden tahsil edilecek kalan tutar (teslimde ödenmemiş ise &gt; 0). İptal edilmişse gösterilmez.</summary>
    public bool HasRemaining => _t.Total > 0.005m && _t.RemainingAmount > 0.005m && _t.Status != ServiceStatus.Cancelled;
    /// <summary>
    /// HasRemaining is checked first, then IsPaid. Total 100 with remaining 0 gives "Ödendi ✓". A
    /// cancelled ticket with 40 remaining, or any ticket with a total of 0, gives an empty string.
    /// </summary>
    public string RemainingText => HasRemaining
        ? $"Kalan {_t.RemainingAmount:#,##0.##} ₺"
        : IsPaid ? "Ödendi ✓" : "";

    /// <summary>İş emrinin önünde "ödendi" göstergesi — tutar &gt; 0 ve kalan ≈ 0.</summary>
    public bool IsPaid => _t.Total > 0.005m && _t.RemainingAmount <= 0.005m;

    public string Complaint => _t.Complaint;
    public bool HasComplaint => !string.IsNullOrWhiteSpace(Complaint);

    /// <summary>Araç özeti: marka, model · model yılı — yoksa boş.</summary>
    public string Vehicle
    {
        get
        {
            // Blank brand or model parts are skipped. Brand "Ford" with a blank model and year
            // 2015 gives "Ford · 2015", and a year alone gives "2015".
            var v = string.Join(" ", new[] { _t.Brand, _t.Model }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (_t.ModelYear is not null) v = string.IsNullOrWhiteSpace(v) ? $"{_t.ModelYear}" : $"{v} · {_t.ModelYear}";
            return v;
        }
    }
    public bool HasVehicle => !string.IsNullOrWhiteSpace(Vehicle);
    public string KmText => _t.Km is null ? string.Empty : $"{_t.Km:#,##0} km";
    public bool HasKm => _t.Km is not null;

    /// <summary>Müşteri adı; yoksa "— müşteri yok —" yer tutucu.</summary>
    public string CustomerName => string.IsNullOrWhiteSpace(_t.CustomerName) ? "— müşteri yok —" : _t.CustomerName!;
    public string CustomerPhone => _t.CustomerPhone ?? string.Empty;

    /// <summary>Atanmış teknisyen adı.</summary>
    public string AssignedUserName => string.IsNullOrWhiteSpace(_t.AssignedUserName) ? "" : "👨‍🔧 " + _t.AssignedUserName;
    public bool HasAssigned => !string.IsNullOrWhiteSpace(_t.AssignedUserName);

    /// <summary>Aracın geliş ve vaat edilen teslim tarihleri.</summary>
    public string CreatedLabel => _t.CreatedAt == default ? string.Empty : "Giriş: " + _t.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// The promised date is formatted as stored. Unlike CreatedAt and FollowUpAt, it is not passed
    /// through ToLocalTime.
    /// </summary>
    public string PromisedLabel => _t.PromisedAt is null ? string.Empty : "Tah. teslim: " + _t.PromisedAt.Value.ToString("dd.MM.yyyy");
    public bool HasPromised => _t.PromisedAt is not null;
    public bool HasFollowUp => _t.FollowUpAt is not null;
    public string FollowUpLabel => _t.FollowUpAt is null ? string.Empty : "📞 Takip: " + _t.FollowUpAt.Value.ToLocalTime().ToString("dd.MM.yyyy");

    /// <summary>Vade geçmiş mi (aktif iş emirlerinde)?</summary>
    public bool IsOverdue =>
        _t.PromisedAt is not null
        && _t.PromisedAt.Value.Date < DateTime.Today
        && _t.Status != ServiceStatus.Delivered
        && _t.Status != ServiceStatus.Cancelled;

    /// <summary>Aracın serviste geçirdiği gün (henüz teslim edilmeden).</summary>
    public string AgeLabel
    {
        get
        {
            if (_t.CreatedAt == default || _t.Status == ServiceStatus.Delivered || _t.Status == ServiceStatus.Cancelled)
                return string.Empty;
            // CreatedAt is compared with UtcNow, and the day count is truncated. After 36 hours
            // this gives 1, so "1 gündür serviste". Anything under 24 hours gives "bugün".
            var days = (int)(DateTime.UtcNow - _t.CreatedAt).TotalDays;
            return days > 0 ? $"{days} gündür serviste" : "bugün";
        }
    }
    public bool HasAge => !string.IsNullOrWhiteSpace(AgeLabel);

    /// <summary>İşçilik + parça özeti.</summary>
    public string ItemsSummary => _t.ItemsSummary ?? string.Empty;
    public bool HasItems => !string.IsNullOrWhiteSpace(_t.ItemsSummary);

    /// <summary>Faturalanmış mı.</summary>
    public bool HasInvoice => _t.HasInvoice;
    /// <summary>Kart üzerindeki rozet: "🧾 " + fatura türü + numara; numara yoksa " ✓".</summary>
    public string InvoiceBadge
    {
        get
        {
            // An uninvoiced ticket shows "Fatura yok" only when it has a nonzero total and is not
            // cancelled. Otherwise the badge is empty.
            if (!_t.HasInvoice)
                return _t.Total > 0.005m && _t.Status != ServiceStatus.Cancelled
                    ? "Fatura yok"
                    : "";
            // With an invoice number the badge reads type label, space, number. Without one it
            // reads type label plus " ✓".
            return "🧾 " + _t.InvoiceTypeLabel + (string.IsNullOrWhiteSpace(_t.InvoiceNo) ? " ✓" : " " + _t.InvoiceNo);
        }
    }

    /// <summary>Faturalama tooltip'i: "&lt;tür&gt; kesildi · &lt;no&gt; · &lt;tarih&gt;".</summary>
    public string InvoiceTip
    {
        get
        {
            if (!_t.HasInvoice) return "Bu iş emrine henüz fatura kesilmedi";
            var hint = _t.InvoiceTypeLabel + " kesildi";
            var no = string.IsNullOrWhiteSpace(_t.InvoiceNo) ? "" : " · " + _t.InvoiceNo;
            // The invoice time is converted with ToLocalTime. When InvoicedAt is null the date
            // segment is left out.
            var at = _t.InvoicedAt.HasValue ? $" · {_t.InvoicedAt.Value.ToLocalTime():dd.MM.yyyy HH:mm}" : "";
            return hint + no + at;
        }
    }

    /// <summary>Faturalanabilir mi — kalemi olan, henüz fatura'lanmamış, iptal edilmemiş iş emri.</summary>
    public bool CanIssueInvoice =>
        !_t.HasInvoice && _t.Total > 0.005m && _t.ItemCount > 0 && _t.Status != ServiceStatus.Cancelled;

    /// <summary>Kartta gösterilen durum etiketi + rengi.</summary>
    public string StatusLabel => ServiceStatusOption.LabelOf(_t.Status);
    public string StatusColor => ServiceStatusOption.ColorOf(_t.Status);
}
