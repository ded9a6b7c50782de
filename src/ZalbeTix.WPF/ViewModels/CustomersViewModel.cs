/*
 * Shows the customer list with debt totals, and starts each customer action from it: add, edit,
 * deactivate, collect a payment, open details, open a new ticket or plan a follow-up. Navigation,
 * a search change or a debtor-filter change triggers LoadAsync without awaiting it. Most actions
 * then await LoadAsync again after they succeed. A shared sequence counter lets only the newest of
 * several overlapping loads fill the collection and clear the busy flag. Permission checks read
 * CurrentSession on each call, so they follow the live session.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Views.Dialogs;
using Microsoft.Extensions.Logging;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>
/// Müşteri havuzu ekranı — müşterilerin borçlarının takibi, yönetimi ve tahsilatı.
/// </summary>
public partial class CustomersViewModel : ViewModelBase, INavigatedTo
{
    private readonly ICustomerService _customers;
    private readonly IServiceTicketService _tickets;
    private readonly IAppSettingsService _settings;
    private readonly INavigationService _nav;
    private readonly Func<int?, int?, ServiceTicketEditorViewModel> _editorFactory;
    private readonly IInvoiceFlow _invoiceFlow;
    private readonly IFollowUpService _followUps;
    private readonly ISmsService _sms;
    private readonly ILogger<CustomersViewModel> _logger;
    /// <summary>
    /// Counts load requests, so a load can tell whether a newer one started while it was awaiting
    /// the service.
    /// </summary>
    private int _loadSeq;

    public bool CanManage => CurrentSession.HasPermission(PermissionCodes.ManageCustomers);
    public bool CanTakePayment => CurrentSession.HasPermission(PermissionCodes.TakePayment);

    public ObservableCollection<Customer> Customers { get; } = new();

    [ObservableProperty] private string _searchTerm = string.Empty;
    [ObservableProperty] private bool _onlyDebtors;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _debtorCount;
    [ObservableProperty] private decimal _totalReceivable;

    public CustomersViewModel(
        ICustomerService customers,
        IServiceTicketService tickets,
        IAppSettingsService settings,
        INavigationService nav,
        Func<int?, int?, ServiceTicketEditorViewModel> editorFactory,
        IInvoiceFlow invoiceFlow,
        IFollowUpService followUps,
        ISmsService sms,
        ILogger<CustomersViewModel> logger)
    {
        _customers = customers;
        _tickets = tickets;
        _settings = settings;
        _nav = nav;
        _editorFactory = editorFactory;
        _invoiceFlow = invoiceFlow;
        _followUps = followUps;
        _sms = sms;
        _logger = logger;
    }

    /// <summary>
    /// The task is discarded, but LoadAsync catches its own exceptions, so a failure ends up in
    /// StatusMessage instead of being lost.
    /// </summary>
    public void OnNavigatedTo() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        // If the user types "a" then "ab", the loads get 1 and 2. When load 1 returns after load 2
        // started, 1 != 2, so its results are dropped.
        var seq = ++_loadSeq;
        IsBusy = true;
        try
        {
            // At most 1000 rows are loaded, so TotalCount is the number of shown rows, not a total
            // across the whole table.
            var list = await _customers.ListAsync(SearchTerm, 1000, OnlyDebtors);
            // Checked before touching Customers, so a slow, stale response cannot overwrite a
            // newer list.
            if (seq != _loadSeq) return;
            Customers.Clear();
            foreach (var c in list) Customers.Add(c);
            IsEmpty = Customers.Count == 0;

            TotalCount = Customers.Count;
            // The loaded list already holds exactly the debtors only when the filter is on and
            // there is no search. In every other case a separate debtor query with no search term,
            // capped at 5000, supplies the summary figures.
            var debtorList = OnlyDebtors && string.IsNullOrWhiteSpace(SearchTerm)
                ? list
                : await _customers.ListAsync(null, 5000, true);
            DebtorCount = debtorList.Count;
            TotalReceivable = debtorList.Sum(d => d.Balance);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteriler yüklenemedi");
            StatusMessage = "Yükleme hatası: " + ex.Message;
        }
        finally
        {
            // A stale load leaves IsBusy alone, because the newer load still running owns the
            // flag.
            if (seq == _loadSeq) IsBusy = false;
        }
    }

    [RelayCommand]
    private void ToggleDebtors() => OnlyDebtors = !OnlyDebtors;

    /// <summary>
    /// Every change to the search text starts a new load. The sequence guard keeps the final text's
    /// results when responses arrive out of order.
    /// </summary>
    partial void OnSearchTermChanged(string value) => _ = LoadAsync();
    /// <summary>
    /// ToggleDebtors only flips the property, and this handler does the reload.
    /// </summary>
    partial void OnOnlyDebtorsChanged(bool value) => _ = LoadAsync();

    [RelayCommand]
    private async Task AddAsync()
    {
        if (!CanManage) return;
        // A null customer makes this an add dialog, and the current search text is handed to it.
        // The list reloads only when the dialog returns true.
        var dlg = new CustomerEditDialog(_customers, null, SearchTerm);
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    [RelayCommand]
    private async Task EditAsync(Customer? c)
    {
        if (c is null || !CanManage) return;
        var dlg = new CustomerEditDialog(_customers, c, null);
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    [RelayCommand]
    private async Task DeactivateAsync(Customer? c)
    {
        if (c is null || !CanManage) return;
        // A customer with debt gets an extra warning first. Declining either confirmation aborts
        // before the service is called.
        if (c.HasDebt &&
            !MessageDialog.Confirm("Borçlu müşteri",
                $"{c.Name} müşterisinin {c.Balance:#,##0.##} ₺ açık borcu var. Yine de pasife alınsın mı?", okText: "Pasife Al", danger: true))
            return;
        if (!MessageDialog.Confirm("Müşteriyi Pasife Al", c.Name + " listeden kaldırılsın mı? (fişleri korunur)", okText: "Pasife Al", danger: true)) return;
        try
        {
            await _customers.DeactivateAsync(c.Id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Hata: " + ex.Message;
        }
    }

    /// <summary>
    /// Cari tahsilat — müşterinin açık borcuna ödeme alınır ve tutar fişlere dağıtılır.
    /// </summary>
    [RelayCommand]
    private async Task CollectAsync(Customer? c)
    {
        if (c is null) return;
        // The permission check comes before the debt check, so a user without the permission never
        // learns the balance state.
        if (!CanTakePayment) { StatusMessage = "Ödeme alma yetkiniz yok."; return; }
        if (!c.HasDebt) { StatusMessage = $"{c.Name}: açık borç yok."; return; }

        var dlg = new PaymentDialog(c.Balance) { Title = "Cari Tahsilat" };
        // The dialog is seeded with the current balance. A cancelled dialog or a zero or negative
        // amount ends the command without any service call.
        if (dlg.ShowDialog() != true || dlg.Amount <= 0) return;

        try
        {
            var results = await _tickets.AddCustomerPaymentAsync(c.Id, dlg.Amount, dlg.Method, dlg.Note,
                CurrentSession.UserIdOrNull);
            // Each result is one ticket's share of the payment, for example "#12 150 ₺, #15 50 ₺".
            var appliedText = string.Join(", ", results.Select(p => $"#{p.ServiceNo} {p.Amount:#,##0.##} ₺"));
            StatusMessage = $"✓ {c.Name}: {dlg.Amount:#,##0.##} ₺ tahsil edildi → {appliedText}";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cari tahsilat hatası");
            StatusMessage = "Tahsilat hatası: " + ex.Message;
        }
    }

    /// <summary>Müşteri detayı açılır; değişiklik olduysa liste yenilenir.</summary>
    [RelayCommand]
    private async Task DetailAsync(Customer? c)
    {
        if (c is null) return;
        try
        {
            // An existing ticket opens through the editor factory with its id first and no
            // customer. OpenNew passes no ticket and this customer's id, as NewTicket does.
            var dlg = new CustomerDetailDialog(c, _customers, _tickets, _settings, _invoiceFlow,
                openTicket: id => _nav.NavigateTo(_editorFactory(id, null)))
            {
                OpenNew = () => _nav.NavigateTo(_editorFactory(null, c.Id))
            };
            dlg.ShowDialog();
            if (dlg.Changed) await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteri detayı");
            StatusMessage = "Detay hatası: " + ex.Message;
        }
    }

    [RelayCommand]
    private void NewTicket(Customer? c)
    {
        if (c is null) return;
        // O müşteri önceden seçili yeni fiş
        _nav.NavigateTo(_editorFactory(null, c.Id));
    }

    [RelayCommand]
    private void FollowUp(Customer? c)
    {
        if (c is null) return;
        if (!CurrentSession.HasPermission(PermissionCodes.ManageFollowUps))
        {
            StatusMessage = "Yetkiniz yok (Müşteri takip).";
            return;
        }
        // Bu müşteri için plansız takip — önerilen: yarın 10:00, SMS varsayılan KAPALI
        var f = new CustomerFollowUp
        {
            CustomerId = c.Id, CustomerName = c.Name, CustomerPhone = c.DisplayPhone, Plate = c.LastPlate,
            Kind = FollowUpKind.Call,
            DueAt = DateTime.Today.AddDays(1).AddHours(10).ToUniversalTime(),
            SendSms = false
        };
        // The planned due time is local midnight plus one day and ten hours, stored as UTC. In a
        // UTC+3 zone this is 07:00 UTC.
        var dlg = new FollowUpEditDialog(_followUps, _customers, _sms, _settings, f,
            subtitle: c.Name + (string.IsNullOrWhiteSpace(c.DisplayPhone) ? "" : " · " + c.DisplayPhone));
        // Only a confirmed dialog reports success. The list is not reloaded, because planning a
        // follow-up does not change customer rows.
        if (dlg.ShowDialog() == true)
            StatusMessage = "✓ Takip planlandı (📞 Müşteri Takip)";
    }

    /// <summary>
    /// Refresh runs the same load, under the same sequence guard, as the search and filter changes.
    /// </summary>
    [RelayCommand]
    private Task Refresh() => LoadAsync();
}
