/*
 * Loads incoming invoices for a date window from the e-invoice service, marks each one by whether
 * the supplier ledger already records its UUID, and keeps the full result in a private snapshot.
 * Filtering copies rows from that snapshot into the bound collection. Date edits, range presets
 * and the only-new toggle start a new load, while status and search changes only refilter the
 * snapshot. The view, import and return commands first fetch the full invoice and reload after a
 * successful dialog or return. A shared suppress flag stops the range and date handlers from
 * triggering each other into extra loads.
 */
using System.Collections.ObjectModel;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>
/// Gelen E-Fatura kutusu. Liste <see cref="InboxStatus"/> seçimine
/// göre istemci tarafında filtrelenir.
/// </summary>
public partial class EfaturaInboxViewModel : ViewModelBase, INavigatedTo
{
    private readonly IEfaturaService _efatura;
    private readonly IHizliEfaturaClient _efaturaClient;
    private readonly IAppSettingsService _settings;
    private readonly IInvoiceFlow _invoiceFlow;
    private readonly INavigationService _nav;
    private readonly ISupplierService _suppliers;
    private readonly ICatalogService _catalog;
    private readonly ILogger<EfaturaInboxViewModel> _logger;

    public ObservableCollection<EfaturaInboxItem> Items { get; } = new();
    /// <summary>
    /// Unfiltered rows from the last load. The summary counts of not-imported and not-in-ledger
    /// invoices read this list, so they cover the whole load, not just the visible rows.
    /// </summary>
    private IReadOnlyList<EfaturaInboxItem> _all = Array.Empty<EfaturaInboxItem>();

    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private bool _onlyNew;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private bool _isConfigured;
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// Each preset computes its dates when it is resolved, not here, so the dates follow the
    /// current day. For "Bu Hafta", ((int)DayOfWeek + 6) % 7 counts the days since Monday: on a
    /// Sunday (0) it gives 6, and on a Wednesday (3) it gives 2. For "Geçen Ay" in March, b is 1
    /// February and the end is 1 March minus one day.
    /// </summary>
    public ObservableCollection<InboxRange> Ranges { get; } = new()
    {
        new("Bugün",      () => (DateTime.Today, DateTime.Today)),
        new("Bu Hafta",   () => { var t = DateTime.Today; var off = ((int)t.DayOfWeek + 6) % 7; return (t.AddDays(-off), t); }),
        new("Bu Ay",      () => (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today)),
        new("Geçen Ay",   () => { var b = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1); return (b, b.AddMonths(1).AddDays(-1)); }),
        new("Son 30 Gün", () => (DateTime.Today.AddDays(-29), DateTime.Today)),
        new("Son 90 Gün", () => (DateTime.Today.AddDays(-89), DateTime.Today)),
        new("Bu Yıl",     () => (new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today)),
    };

    public ObservableCollection<InboxStatusFilter> StatusFilters { get; } = new()
    {
        new("Tümü", InboxStatus.All),
        new("⏳ Aktarılmamış", InboxStatus.NotImported),
        new("✓ Stoğa aktarıldı", InboxStatus.Imported),
        new("📒 Caride", InboxStatus.InLedger),
        new("📒 Caride değil", InboxStatus.NotInLedger),
    };

    [ObservableProperty] private InboxRange? _selectedRange;
    [ObservableProperty] private InboxStatusFilter _selectedStatus;

    [ObservableProperty] private string _searchTerm = string.Empty;

    [ObservableProperty] private string _summaryText = string.Empty;
    [ObservableProperty] private string _rangeLabel = string.Empty;

    /// <summary>Cari işleme yetkisi — faturayı cariye İŞLE adımının görünürlüğü.</summary>
    public bool CanLedger => Services.CurrentSession.HasPermission(PermissionCodes.ManageSuppliers);

    [RelayCommand] private void ToggleOnlyNew() => OnlyNew = !OnlyNew;
    [RelayCommand] private void ClearSearch() => SearchTerm = string.Empty;

    /// <summary>
    /// Applies the search first, then the status filter, then sorts newest first by IssueDate.
    /// Supplier name matches case-insensitively under the current culture, invoice number matches
    /// case-insensitively by ordinal, and tax number must match its exact characters.
    /// </summary>
    private void ApplyFilter()
    {
        var term = (SearchTerm ?? "").Trim();
        IEnumerable<EfaturaInboxItem> q = _all;
        if (term.Length > 0)
            q = q.Where(r => (r.SupplierName ?? "").Contains(term, StringComparison.CurrentCultureIgnoreCase)
                          || (r.InvoiceNo ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)
                          || (r.SupplierTaxNo ?? "").Contains(term, StringComparison.Ordinal));

        // A null selection counts as All, so every row passes the status filter.
        q = (SelectedStatus?.Value ?? InboxStatus.All) switch
        {
            InboxStatus.NotImported  => q.Where(r => !r.Imported),
            InboxStatus.Imported     => q.Where(r => r.Imported),
            InboxStatus.InLedger     => q.Where(r => r.InLedger),
            InboxStatus.NotInLedger  => q.Where(r => !r.InLedger),
            _ => q,
        };

        var rows = q.OrderByDescending(r => r.IssueDate).ToList();
        Items.Clear(); foreach (var r in rows) Items.Add(r);
        IsEmpty = Items.Count == 0;

        var total = rows.Sum(r => r.PayableAmount);
        // With 12 of 40 rows visible the text starts "12 / 40 fatura", and with all 40 visible it
        // starts "40 fatura". The total adds up only the visible rows. The text stays empty when
        // nothing was loaded.
        SummaryText = _all.Count == 0
            ? string.Empty
            : $"{(rows.Count != _all.Count ? $"{rows.Count} / {_all.Count} fatura" : $"{rows.Count} fatura")}"
              + $" · toplam {total:#,##0.00} ₺ · aktarılmamış {_all.Count(r => !r.Imported)} · caride değil {_all.Count(r => !r.InLedger)}";
        RangeLabel = $"{StartDate:dd.MM.yyyy} – {EndDate:dd.MM.yyyy}";
    }

    public bool CanReturn => _invoiceFlow.CanIssue;

    public EfaturaInboxViewModel(IEfaturaService efatura, IHizliEfaturaClient efaturaClient, IAppSettingsService settings,
        INavigationService nav, ISupplierService suppliers, ICatalogService catalog, IInvoiceFlow invoiceFlow, ILogger<EfaturaInboxViewModel> logger)
    {
        _efatura = efatura;
        _efaturaClient = efaturaClient;
        _settings = settings;
        _invoiceFlow = invoiceFlow;
        _nav = nav;
        _suppliers = suppliers;
        _catalog = catalog;
        _logger = logger;
        // Assigning the backing field skips OnSelectedStatusChanged, so ApplyFilter does not run
        // while the object is still being built.
        _selectedStatus = StatusFilters[0];
        // While this flag is set, the range and date handlers do not start a load. The first load
        // waits for OnNavigatedTo.
        _suppressLoad = true;
        SelectedRange = Ranges[4];                 // Son 30 Gün varsayılan
        var rng = Ranges[4].Resolve();
        StartDate = rng.From; EndDate = rng.To;
        _suppressLoad = false;
    }

    public void OnNavigatedTo() => _ = LoadAsync();

    private bool _suppressLoad;
    private bool _reloadPending;

    private async Task<bool> ComputeConfiguredAsync()
    {
        // The connection counts as configured only when all four stored values are non-blank.
        var secret = await _settings.GetAsync("Efatura.Hizli.SecretKey");
        var api    = await _settings.GetAsync("Efatura.Hizli.ApiKey");
        var wsUser = await _settings.GetAsync("Efatura.Hizli.WsUser");
        var wsPass = await _settings.GetAsync("Efatura.Hizli.WsPass");
        return !string.IsNullOrWhiteSpace(secret) && !string.IsNullOrWhiteSpace(api)
            && !string.IsNullOrWhiteSpace(wsUser) && !string.IsNullOrWhiteSpace(wsPass);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // This check runs before the IsBusy guard. A call made during a running load still reads
        // the settings, and clears the list if they are missing, before it returns at the guard.
        IsConfigured = await ComputeConfiguredAsync();
        if (!IsConfigured)
        {
            _all = Array.Empty<EfaturaInboxItem>(); Items.Clear(); IsEmpty = true;
            SummaryText = string.Empty;
            StatusMessage = "Hızlı e-Fatura bağlantısı ayarlı değil — ⚙ Ayarlar'dan partner anahtarları + WS kullanıcı/şifre girin.";
            return;
        }
        if (IsBusy) { _reloadPending = true; return; }   // the running load reloads once it ends
        IsBusy = true; StatusMessage = "Gelen faturalar alınıyor…";
        try
        {
            var rows = await _efatura.ListInboxAsync(StartDate.Date, EndDate.Date, OnlyNew);
            // If the ledger lookup fails, the error is only logged, and the rows are still shown
            // with the InLedger values they arrived with.
            try
            {
                var recorded = await _suppliers.GetRecordedDocUuidsAsync(rows.Select(r => r.Uuid));
                foreach (var r in rows) r.InLedger = recorded.Contains(r.Uuid);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Cari durumu okunamadı"); }
            _all = rows; ApplyFilter();
            // An empty result shows the service's LastError when one is set, so a connection
            // problem is not reported as a simply empty range.
            StatusMessage = rows.Count == 0
                ? (string.IsNullOrWhiteSpace(_efatura.LastError)
                      ? "Bu tarih aralığında gelen fatura bulunamadı."
                      : "⚠ " + _efatura.LastError + "  (⚙ Ayarlar → Bağlantıyı test et)")
                : string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gelen e-fatura kutusu yüklenemedi");
            StatusMessage = "Faturalar alınamadı: " + ex.Message;
        }
        finally { IsBusy = false; }
        if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
    }

    [RelayCommand]
    private void OpenSettings()
    {
        var dlg = new EfaturaSettingsDialog(_settings, _efaturaClient);
        if (dlg.ShowDialog() == true) _ = LoadAsync();
    }

    /// <summary>
    /// Returns null, after showing an error dialog, both when opening throws and when the invoice
    /// has no lines. IsBusy is cleared before that dialog appears.
    /// </summary>
    private async Task<ParsedInvoice?> FetchAsync(EfaturaInboxItem item)
    {
        IsBusy = true; StatusMessage = "Fatura açılıyor…";
        ParsedInvoice? inv = null;
        try { inv = await _efatura.OpenAsync(item.Uuid); }
        catch (Exception ex) { _logger.LogError(ex, "Fatura açılamadı {Uuid}", item.Uuid); }
        finally { IsBusy = false; }
        if (inv is null || inv.Lines.Count == 0)
        {
            MessageDialog.Error("Fatura açılamadı", "Fatura içeriği alınamadı veya satır yok. Bağlantıyı/ETTN'yi kontrol edin.");
            StatusMessage = "Fatura açılamadı.";
            return null;
        }
        StatusMessage = string.Empty;
        return inv;
    }

    [RelayCommand]
    private async Task ReturnToSupplierAsync(EfaturaInboxItem? item)
    {
        if (item is null || !CanReturn) return;
        var inv = await FetchAsync(item); if (inv is null) return;

        // Stays null when the supplier lookup throws or finds nothing, and the return flow is
        // still called with it.
        int? supplierId = null;
        try { supplierId = (await _suppliers.FindOrCreateAsync(inv.SupplierTaxNo, inv.SupplierName))?.Id; }
        catch (Exception ex) { _logger.LogWarning(ex, "Tedarikçi bulunamadı"); }

        if (await _invoiceFlow.ReturnToSupplierAsync(inv, supplierId))
        {
            StatusMessage = "✓ İade faturası kesildi → " + inv.SupplierName;
            // The reload brings in fresh rows and ledger state for the range. Its empty-result
            // message can replace the success text.
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task ViewAsync(EfaturaInboxItem? item)
    {
        if (item is null) return;
        var inv = await FetchAsync(item); if (inv is null) return;

        // Cancelling the preview ends the command without changing StatusMessage.
        var preview = new EfaturaPreviewDialog(inv, item.Imported, _suppliers, item.InLedger);
        if (preview.ShowDialog() != true) return;
        // Reopening an already imported invoice needs confirmation. Declining stops before the
        // import dialog.
        if (item.Imported && !MessageDialog.Confirm("Tekrar aç", "Bu fatura daha önce içe aktarılmış. Yine de açmak istiyor musunuz? (Stok tekrar GİRİLMEZ, cari tekrar YAZILMAZ.)", "Evet"))
            return;

        // The supplier choice made in the preview is passed on to the import dialog.
        var dlg = new EfaturaImportDialog(_efatura, inv, _catalog, _suppliers,
                                          preview.SupplierDecided, preview.ChosenSupplier);
        if (dlg.ShowDialog() == true)
        {
            StatusMessage = dlg.LedgerSummary ?? "✓ İçe aktarıldı.";
            await LoadAsync();
        }
        else StatusMessage = "İçe aktarım iptal edildi.";
    }

    /// <summary>
    /// A manual date edit clears the selected preset. The flag is set around that change so
    /// OnSelectedRangeChanged does not resolve a range in response. Then a single load runs.
    /// </summary>
    partial void OnStartDateChanged(DateTime value) { if (_suppressLoad) return; _suppressLoad = true; SelectedRange = null; _suppressLoad = false; _ = LoadAsync(); }
    partial void OnEndDateChanged(DateTime value)   { if (_suppressLoad) return; _suppressLoad = true; SelectedRange = null; _suppressLoad = false; _ = LoadAsync(); }
    /// <summary>
    /// OnlyNew is sent to the service as a query parameter, so changing it needs a new load rather
    /// than a refilter.
    /// </summary>
    partial void OnOnlyNewChanged(bool value) => _ = LoadAsync();
    partial void OnSelectedRangeChanged(InboxRange? value)
    {
        if (value is null || _suppressLoad) return;
        var rng = value.Resolve();
        // Both dates are set while the flag is up, so neither date handler clears the preset or
        // starts its own load. The one load below uses both new dates.
        _suppressLoad = true; StartDate = rng.From; EndDate = rng.To; _suppressLoad = false;
        _ = LoadAsync();
    }
    /// <summary>
    /// Status and search changes only refilter the snapshot in _all, without calling the service.
    /// </summary>
    partial void OnSelectedStatusChanged(InboxStatusFilter value) => ApplyFilter();
    partial void OnSearchTermChanged(string value) => ApplyFilter();
}
