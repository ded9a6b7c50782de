/*
 * Shows the supplier list and keeps it in sync with the search box and the "only with debt"
 * filter. Each refresh asks ISupplierService for up to 1000 matching suppliers, then for a debt
 * summary. Add, Edit, Deactivate and Pay open dialogs or confirmations, call the service, and
 * reload the list when something changed. A sequence counter ensures that overlapping loads
 * started by fast typing cannot overwrite newer results.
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
/// Tedarikçi listesi — cariler ekranının tedarikçi karşılığı.
/// "Borçluyuz" = tedarikçiden alıp henüz ödenmemiş tutar.
/// Düzenle/Pasife Al/Ödeme Al Yönetici (ManageSuppliers) yetkisi ister.
/// </summary>
public partial class SuppliersViewModel : ViewModelBase, INavigatedTo
{
    private readonly ISupplierService _suppliers;
    private readonly IAppSettingsService _settings;
    private readonly ILogger<SuppliersViewModel> _logger;
    /// <summary>
    /// Counter bumped by every LoadAsync call, so a load can tell whether a newer one has started
    /// since.
    /// </summary>
    private int _loadSeq;

    /// <summary>
    /// Read from the session on each access rather than cached, so it follows the current user.
    /// </summary>
    public bool CanManage => CurrentSession.HasPermission(PermissionCodes.ManageSuppliers);

    public ObservableCollection<Supplier> Suppliers { get; } = new();

    [ObservableProperty] private string _searchTerm = string.Empty;
    [ObservableProperty] private bool _onlyWithDebt;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isEmpty;

    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _debtorCount;
    [ObservableProperty] private decimal _totalDebt;

    public SuppliersViewModel(ISupplierService suppliers, IAppSettingsService settings,
        ILogger<SuppliersViewModel> logger)
    {
        _suppliers = suppliers;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Fire-and-forget: LoadAsync catches its own errors and shows them in StatusMessage.
    /// </summary>
    public void OnNavigatedTo() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        // Example: typing "a" then "ab" starts loads 1 and 2; if load 1 returns last, its seq 1
        // differs from _loadSeq 2.
        var seq = ++_loadSeq;
        IsBusy = true;
        try
        {
            var list = await _suppliers.ListAsync(SearchTerm, 1000, OnlyWithDebt);
            // A superseded load stops here, so the list always reflects the latest filter.
            if (seq != _loadSeq) return;
            Suppliers.Clear();
            foreach (var s in list) Suppliers.Add(s);
            IsEmpty = Suppliers.Count == 0;
            TotalCount = Suppliers.Count;

            // The service gets no filter here, so DebtorCount and TotalDebt can differ from the
            // rows shown by the search.
            var (debtors, totalDebt) = await _suppliers.GetDebtSummaryAsync();
            DebtorCount = debtors;
            TotalDebt = totalDebt;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tedarikçiler yüklenemedi");
            StatusMessage = "Yükleme hatası: " + ex.Message;
        }
        finally
        {
            // Only the newest load clears IsBusy, so an older load cannot hide the busy state of a
            // newer one still running.
            if (seq == _loadSeq) IsBusy = false;
        }
    }

    /// <summary>
    /// Each change of the search text starts a load; older ones are discarded by the sequence
    /// check.
    /// </summary>
    partial void OnSearchTermChanged(string value) => _ = LoadAsync();
    partial void OnOnlyWithDebtChanged(bool value) => _ = LoadAsync();

    [RelayCommand]
    private void ToggleDebt() => OnlyWithDebt = !OnlyWithDebt;

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task AddAsync()
    {
        if (!CanManage) return;
        // The current search text is passed as a prefill, so a supplier the search did not find
        // can be added straight away.
        var dlg = new SupplierEditDialog(_suppliers, null, prefill: SearchTerm);
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    [RelayCommand]
    private async Task EditAsync(Supplier? s)
    {
        if (s is null || !CanManage) return;
        var dlg = new SupplierEditDialog(_suppliers, s);
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    [RelayCommand]
    private async Task DeactivateAsync(Supplier? s)
    {
        if (s is null || !CanManage) return;
        // A supplier with debt needs two confirmations: one about the debt, then the general one.
        if (s.HasDebt &&
            !MessageDialog.Confirm("Borçlu olduğumuz tedarikçi",
                $"{s.Name} tedarikçisine {s.Balance:#,##0.##} ₺ borcumuz görünüyor. " +
                "Yine de pasife alınsın mı?",
                "Pasife Al", danger: true))
        {
            return;
        }
        if (!MessageDialog.Confirm("Tedarikçiyi Pasife Al",
                s.Name + " listeden kaldırılsın mı? (hareketleri korunur)",
                "Pasife Al", danger: true))
        {
            return;
        }
        try
        {
            await _suppliers.DeactivateAsync(s.Id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Hata: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task PayAsync(Supplier? s)
    {
        if (s is null || !CanManage) return;
        // The dialog opens with the balance as its default amount; a zero or negative balance
        // becomes 0. For example, -50 opens as 0.
        var dlg = new PaymentDialog(Math.Max(s.Balance, 0)) { Title = "Tedarikçiye Ödeme" };
        // A cancelled dialog or an amount of zero or less returns without calling the service.
        if (dlg.ShowDialog() != true || dlg.Amount <= 0) return;

        try
        {
            await _suppliers.AddPaymentAsync(s.Id, dlg.Amount, dlg.Method, dlg.Note,
                CurrentSession.UserIdOrNull);
            StatusMessage = $"✓ {s.Name}: {dlg.Amount:#,##0.##} ₺ ödendi";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tedarikçi ödeme hatası");
            StatusMessage = "Ödeme hatası: " + ex.Message;
        }
    }

    /// <summary>
    /// Tedarikçi detayı — cari detayının bire bir hali: bilgiler, özet kartları,
    /// hareket ekstresi, Düzenle / Ödeme Al / Kapat. Kapatıldığında bakiye
    /// değişmiş olabileceğinden listeyi yeniler.
    /// </summary>
    [RelayCommand]
    private async Task DetailAsync(Supplier? s)
    {
        if (s is null) return;
        try
        {
            var dlg = new SupplierDetailDialog(s, _suppliers, _settings);
            dlg.ShowDialog();
            // The dialog stays modal; the list is reloaded only when the dialog reports a change,
            // such as a payment.
            if (dlg.Changed) await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tedarikçi detayı");
            StatusMessage = "Hata: " + ex.Message;
        }
    }
}
