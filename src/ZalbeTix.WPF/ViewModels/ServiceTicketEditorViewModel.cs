/*
 * Backs the work-order editor screen: it loads a ticket, or starts a blank one, into bindable
 * fields and keeps totals, payments, invoice state and customer follow-ups in step with the
 * services it calls. Every field edit goes through a change hook that restarts a per-field
 * debounce timer, and the timer ends in PersistAsync, which creates the ticket on its first save
 * and updates it after that. The _suppressAutoSave flag stops those hooks while the screen loads
 * or fills fields in bulk, and _saving keeps two saves from running at once. Status changes skip
 * the debounce and save at once, then may offer an SMS or a follow-up. Payment, invoice and print
 * commands first flush any pending save, because they need a stored ticket id.
 */
using System.Collections.ObjectModel;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Services.Printing;
using ZalbeTix.WPF.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>
/// İş emri düzenleme: plaka + marka/model araç bilgisi, müşteri, satırlar, toplam, ödeme ve fatura.
/// Toplam = Σ satır tutarı − iskonto (KDV dahilse içinden gösterilir).
/// Plaka girildikten sonra değişiklikler debounce ile otomatik kaydedilir.
/// </summary>
public partial class ServiceTicketEditorViewModel : ViewModelBase, INavigatedTo
{
    /// <summary>
    /// Services injected through the constructor; every database, SMS, invoice and navigation call
    /// in this class goes through one of them.
    /// </summary>
    private readonly IServiceTicketService _tickets;
    private readonly ICustomerService _customers;
    private readonly ICatalogService _catalog;
    private readonly IUserService _users;
    private readonly IAppSettingsService _settings;
    private readonly INavigationService _nav;
    private readonly IVehicleCatalogService _vehicles;
    private readonly IInvoiceFlow _invoiceFlow;
    private readonly IFollowUpService _followUps;
    private readonly ISmsService _sms;

    /// <summary>Son kaydedilen durum; kayıtlıyken değişirse (otomatik/elle) anında DB'ye yazılır.</summary>
    private ServiceStatus? _lastPersistedStatus;
    private readonly ILogger<ServiceTicketEditorViewModel> _logger;

    /// <summary>
    /// Zero or less means the ticket has not been stored yet; PersistAsync sets it from CreateAsync
    /// on the first successful save, and IsNew and most commands test it.
    /// </summary>
    private int _ticketId;
    /// <summary>
    /// Used only when a blank ticket is opened, to preload that customer; an existing ticket takes
    /// its customer from the stored record.
    /// </summary>
    private readonly int? _initialCustomerId;
    private DateTime _createdAt;
    private DateTime? _deliveredAt;
    /// <summary>
    /// Kept so BuildTicket can send the stored public id back on every update; it stays empty until
    /// the first create, which reads it back.
    /// </summary>
    private Guid _publicId;
    /// <summary>Serbest satırlar için geçmiş öneri havuzu.</summary>
    private List<ServiceLineSuggestion>? _lineSuggestions;

    /// <summary>
    /// Makes OnNavigatedTo load only once, even if the view is navigated to again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Holds only the newest debounce; each new trigger cancels the one before, so a burst of edits
    /// leads to a single save.
    /// </summary>
    private CancellationTokenSource? _autoSaveCts;
    /// <summary>
    /// True from construction until loading ends, and also while ApplyTicket, PrefillFromHistory or
    /// a delete is running. While it is set, field hooks do not schedule saves or plate lookups,
    /// and status changes are not persisted.
    /// </summary>
    private bool _suppressAutoSave;
    /// <summary>
    /// Guard against saves running at the same time; PersistAsync sets it, and the flush and save
    /// paths poll it before they start their own save.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Debounce for the plate-history lookup, kept apart from the save debounce so cancelling one
    /// does not cancel the other.
    /// </summary>
    private CancellationTokenSource? _plateCts;

    // ─── Durum & meta ───
    [ObservableProperty] private string _serviceNoText = "YENİ";
    [ObservableProperty] private string _createdAtText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;

    // ─── Araç (plaka ana anahtar) ───
    [ObservableProperty] private string _plate = string.Empty;
    [ObservableProperty] private string _brand = string.Empty;
    [ObservableProperty] private string _model = string.Empty;
    [ObservableProperty] private string _modelYearText = string.Empty;
    [ObservableProperty] private string _kmText = string.Empty;
    [ObservableProperty] private string _vin = string.Empty;
    [ObservableProperty] private string _engineNo = string.Empty;
    [ObservableProperty] private string _selectedFuel = string.Empty;
    /// <summary>
    /// The empty first entry means no fuel is chosen; NullIfEmpty turns it into a null FuelType
    /// when the ticket is built.
    /// </summary>
    public IReadOnlyList<string> FuelOptions { get; } = new[] { "", "Benzin", "Dizel", "LPG", "Elektrik", "Hibrit" };
    [ObservableProperty] private string _color = string.Empty;
    [ObservableProperty] private string _complaint = string.Empty;
    [ObservableProperty] private string _diagnosis = string.Empty;
    [ObservableProperty] private string _note = string.Empty;

    // ─── Marka/Model listesinden seçim (listede yoksa otomatik eklenir) ───
    public ObservableCollection<string> BrandOptions { get; } = new();
    public ObservableCollection<string> ModelOptions { get; } = new();
    /// <summary>
    /// Brand whose models are in ModelOptions. It starts as a NUL character instead of an empty
    /// string, so the first call with an empty brand does not match and still clears the list.
    /// </summary>
    private string _modelsLoadedFor = "\0";

    // ─── Durum & sorumlu ───
    public IReadOnlyList<ServiceStatusOption> StatusOptions { get; } = ServiceStatusOption.All;
    [ObservableProperty] private DateTime? _promisedAt;
    [ObservableProperty] private ServiceStatusOption _selectedStatus;
    /// <summary>
    /// Shown text for the open follow-up; RefreshFollowUpAsync rebuilds it from the follow-up
    /// service.
    /// </summary>
    [ObservableProperty] private string _followUpText = "Takip planlı değil";
    [ObservableProperty] private bool _hasFollowUp;
    /// <summary>
    /// Cached open follow-up for this ticket; PlanFollowUpAsync edits it instead of creating a new
    /// one when it is set.
    /// </summary>
    private CustomerFollowUp? _openFollowUp;
    /// <summary>
    /// After loading, the first entry is always UserOption.None, so a ticket with no assigned user
    /// still has an item to select.
    /// </summary>
    public ObservableCollection<UserOption> UserOptions { get; } = new();
    [ObservableProperty] private UserOption? _selectedUser;

    // ─── Müşteri (opsiyonel) ───
    private int? _customerId;
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _customerPhone = string.Empty;
    [ObservableProperty] private string _customerTaxNo = string.Empty;
    [ObservableProperty] private string _customerAddress = string.Empty;
    /// <summary>Açık müşteri kartı.</summary>
    private Customer? _customerCard;

    /// <summary>
    /// Computed from the private id, so each place that changes _customerId raises a change
    /// notification for it by hand.
    /// </summary>
    public bool HasCustomer => _customerId.HasValue;

    [ObservableProperty] private string _customerSearchTerm = string.Empty;
    public ObservableCollection<Customer> CustomerResults { get; } = new();
    [ObservableProperty] private bool _showCustomerResults;
    /// <summary>
    /// True only after a finished search returned no rows, so the view can tell "no match" apart
    /// from "nothing searched".
    /// </summary>
    [ObservableProperty] private bool _customerSearchEmpty;
    [ObservableProperty] private bool _showCustomerBalance;
    [ObservableProperty] private string _customerBalanceLabel = string.Empty;

    // ─── Satırlar & toplam ───
    public ObservableCollection<ServiceLine> Lines { get; } = new();
    /// <summary>
    /// Subtotal, VatAmount, Total and CostTotal are written only by Recalc; the change hooks below
    /// pass them on to the computed properties.
    /// </summary>
    [ObservableProperty] private decimal _subtotal;
    [ObservableProperty] private string _discountText = string.Empty;
    [ObservableProperty] private bool _vatIncluded;
    /// <summary>
    /// Fallback rate for a new ticket if the settings read fails; an existing ticket overwrites it
    /// with its stored rate.
    /// </summary>
    [ObservableProperty] private decimal _vatRate = 20m;
    [ObservableProperty] private decimal _vatAmount;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private decimal _costTotal;

    // ─── Ödeme ───
    [ObservableProperty] private decimal _paidAmount;
    public ObservableCollection<ServiceTicketPayment> Payments { get; } = new();

    // ─── Fatura (e-Fatura / e-Arşiv) ───
    [ObservableProperty] private bool _hasInvoice;
    [ObservableProperty] private string _invoiceLabel = string.Empty;
    [ObservableProperty] private bool _hasReturnInvoice;
    [ObservableProperty] private string _returnInvoiceLabel = string.Empty;
    private string? _invoiceUuid;
    private string? _invoiceNo;
    private byte? _invoiceType;

    [ObservableProperty] private bool _showCostInfo;

    /// <summary>
    /// The 0.005 thresholds here and below treat anything under half a kuruş as zero, so rounding
    /// leftovers do not show a discount, a payment or a cost.
    /// </summary>
    public bool HasDiscount => DiscountAmount > 0.005m;
    /// <summary>
    /// Discount typed as text; negative input is clamped to zero, and 0 is passed as the fallback
    /// value. Recalc also caps it at the subtotal.
    /// </summary>
    public decimal DiscountAmount => Math.Max(0, DecimalInput.Parse(DiscountText, 0m));
    /// <summary>
    /// Never negative, so overpayment shows as zero remaining. Example: Total 1000, paid 1200 gives
    /// 0.
    /// </summary>
    public decimal RemainingAmount => Math.Max(0m, Total - PaidAmount);
    /// <summary>
    /// Profit net of VAT. When VAT is included, cost is also taken net of VAT. Example: Total 1200,
    /// rate 20, so VatAmount 200; cost 600 becomes 600/1.2 = 500, giving profit 1200 − 200 − 500 =
    /// 500. Without VAT, cost is subtracted as entered.
    /// </summary>
    public decimal NetProfit => Total
        - VatAmount
        - (VatIncluded && VatRate > 0 ? Math.Round(CostTotal / (1 + VatRate / 100m), 2) : CostTotal);
    public bool HasPayments => PaidAmount > 0.005m;
    public bool HasCosts => CostTotal > 0.005m;
    public bool HasLines => Lines.Count > 0;
    /// <summary>
    /// Format "0.##" drops trailing zeros, so a rate of 20 shows as "%20" and 18.5 as "%18.5".
    /// </summary>
    public string VatLabel => $"KDV %{VatRate:0.##} dahil";

    [ObservableProperty] private bool _showPlateHistory;

    // ─── Plaka geçmişi ───
    public ObservableCollection<ServiceTicket> PlateHistory { get; } = new();
    /// <summary>
    /// Last normalized plate that was looked up, so typing the same plate again does not query or
    /// prefill a second time.
    /// </summary>
    private string _lastLookedUpPlate = string.Empty;

    public bool CanIssueInvoice => _invoiceFlow.CanIssue;
    /// <summary>
    /// Recalc and OnHasInvoiceChanged raise the change for this, because its inputs (line count,
    /// invoice flag, status) have no notification of their own.
    /// </summary>
    public bool CanIssueInvoiceNow => CanIssueInvoice && !HasInvoice && Lines.Count > 0

        && SelectedStatus?.Value != ServiceStatus.Cancelled;

    // ─── Yetkiler ───
    public bool CanViewCost => CurrentSession.CanViewCost;
    public bool CanTakePayment => CurrentSession.HasPermission(PermissionCodes.TakePayment);
    public bool CanDelete => CurrentSession.HasPermission(PermissionCodes.DeleteTicket);
    public bool CanManageCustomers => CurrentSession.HasPermission(PermissionCodes.ManageCustomers);

    /// <summary>
    /// Does nothing for a user without cost permission, so cost figures can only be revealed when
    /// the session allows it.
    /// </summary>
    [RelayCommand] private void ToggleCostInfo() { if (CanViewCost) ShowCostInfo = !ShowCostInfo; }

    public bool IsNew => _ticketId <= 0;

    /// <summary>
    /// A null ticketId opens a blank ticket; customerId is only used to preload a customer on such
    /// a ticket.
    /// </summary>
    public ServiceTicketEditorViewModel(int? ticketId, int? customerId,
        IServiceTicketService tickets, ICustomerService customers, ICatalogService catalog, IUserService users,
        IAppSettingsService settings, INavigationService nav, IVehicleCatalogService vehicles,
        IInvoiceFlow invoiceFlow, IFollowUpService followUps, ISmsService sms,
        ILogger<ServiceTicketEditorViewModel> logger)
    {
        _ticketId = ticketId ?? 0;
        _initialCustomerId = customerId;
        _tickets = tickets;
        _customers = customers;
        _catalog = catalog;
        _users = users;
        _settings = settings;
        _nav = nav;
        _vehicles = vehicles;
        _invoiceFlow = invoiceFlow;
        _followUps = followUps;
        _sms = sms;
        _logger = logger;
        // Set on the backing field so the status hook does not fire; suppression stays on until
        // LoadAsync ends, so nothing is saved before the data is in place.
        _selectedStatus = StatusOptions[0];
        _suppressAutoSave = true;
    }

    public void OnNavigatedTo()
    {
        // One-shot: a second navigation to the same instance does not reload the data and wipe
        // unsaved fields.
        if (_loaded) return;
        _loaded = true;
        _ = LoadAsync();
    }

    /// <summary>
    /// Load order matters. Users and brands are filled first so ApplyTicket can select the assigned
    /// user and the brand list is ready. Then either the stored ticket is applied, or a new ticket
    /// gets the VAT defaults and the optional customer. A failure in one list is only logged, so
    /// the rest still loads.
    /// </summary>
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            try
            {
                var users = await _users.ListAsync(false);
                UserOptions.Clear();
                UserOptions.Add(UserOption.None);
                foreach (var u in users) UserOptions.Add(new UserOption(u.Id, u.Name));
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Usta listesi yüklenemedi"); }

            await LoadBrandsAsync();

            if (_ticketId > 0)
            {
                var t = await _tickets.GetByIdAsync(_ticketId);
                if (t != null) ApplyTicket(t);
                else StatusMessage = "İş emri bulunamadı.";
            }
            else
            {
                try
                {
                    // If either setting read fails, the catch below leaves the field values (rate
                    // 20, VAT not included) in place.
                    VatRate = await _settings.GetDecimalAsync("Service.DefaultVatRate", 20m);
                    VatIncluded = await _settings.GetBoolAsync("Service.VatIncludedByDefault", true);
                }
                catch { }
                // Selects the None entry for a new ticket, or nothing if the user list failed to
                // load.
                SelectedUser = UserOptions.FirstOrDefault();
                if (_initialCustomerId.HasValue) await LoadCustomerAsync(_initialCustomerId.Value);
                CreatedAtText = "Yeni kayıt — plaka girilince otomatik kaydedilir";
            }
            Recalc();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş emri yüklenemedi");
            StatusMessage = "Yükleme hatası: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Cleared in finally, so autosave works again even after a load error.
            _suppressAutoSave = false;
        }
    }

    /// <summary>
    /// Copies a stored ticket into every bound field with suppression on, so none of the change
    /// hooks schedule a save or a plate lookup. The brand hook still runs and loads that brand's
    /// models. Follow-up and full customer card loads start here without being awaited.
    /// </summary>
    private void ApplyTicket(ServiceTicket t)
    {
        _suppressAutoSave = true;
        _ticketId = t.Id;
        _publicId = t.PublicId;
        _createdAt = t.CreatedAt;
        _deliveredAt = t.DeliveredAt;
        ServiceNoText = "#" + t.ServiceNo;
        CreatedAtText = $"Giriş: {t.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}"
            + (t.DeliveredAt.HasValue ? $"  ·  Teslim: {t.DeliveredAt.Value.ToLocalTime():dd.MM.yyyy HH:mm}" : "");
        Plate = t.Plate ?? string.Empty;
        Brand = t.Brand ?? string.Empty;
        Model = t.Model ?? string.Empty;
        ModelYearText = t.ModelYear?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        // Km is shown with Turkish thousands dots, e.g. 123456 becomes "123.456"; BuildTicket
        // keeps only the digits, which turns it back into 123456.
        KmText = t.Km?.ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) ?? string.Empty;
        Vin = t.Vin ?? string.Empty;
        EngineNo = t.EngineNo ?? string.Empty;
        SelectedFuel = t.FuelType ?? string.Empty;
        Color = t.Color ?? string.Empty;
        Complaint = t.Complaint ?? string.Empty;
        Diagnosis = t.Diagnosis ?? string.Empty;
        Note = t.Note ?? string.Empty;
        PromisedAt = t.PromisedAt;
        SelectedStatus = StatusOptions.FirstOrDefault(s => s.Value == t.Status) ?? StatusOptions[0];
        // Set together with SelectedStatus so a later status pick is compared against what is
        // actually stored.
        _lastPersistedStatus = t.Status;
        SelectedUser = UserOptions.FirstOrDefault(u => u.Id == t.AssignedUserId) ?? UserOptions.FirstOrDefault();
        HasFollowUp = t.FollowUpAt.HasValue;
        FollowUpText = t.FollowUpAt.HasValue ? t.FollowUpAt.Value.ToLocalTime().ToString("dd.MM.yyyy") : "Takip planlı değil";
        _ = RefreshFollowUpAsync();
        _customerId = t.CustomerId;
        CustomerName = t.CustomerName ?? string.Empty;
        CustomerPhone = t.CustomerPhone ?? string.Empty;
        CustomerTaxNo = t.CustomerTaxNo ?? string.Empty;
        // Raised by hand because HasCustomer reads a private field that the line above set without
        // notification.
        OnPropertyChanged(nameof(HasCustomer));
        if (t.CustomerId.HasValue) _ = LoadCustomerAsync(t.CustomerId.Value);
        VatIncluded = t.VatIncluded;
        VatRate = t.VatRate;
        DiscountText = t.DiscountAmount > 0 ? DecimalInput.Format(t.DiscountAmount) : string.Empty;
        Lines.Clear();
        foreach (var item in t.Items) Lines.Add(new ServiceLine(item));
        Payments.Clear();
        foreach (var p in t.Payments) Payments.Add(p);
        // Voided payments are left out of the paid amount but stay in the Payments list for
        // display.
        PaidAmount = t.Payments.Where(p => !p.IsVoid).Sum(p => p.Amount);
        ApplyInvoiceInfo(t.InvoiceUuid, t.InvoiceNo, t.InvoiceType, t.InvoicedAt);
        HasReturnInvoice = t.HasReturnInvoice;
        ReturnInvoiceLabel = t.ReturnLabel;
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(HasLines));
        // Turned off here as well as in LoadAsync, because this method is used only during the
        // load.
        _suppressAutoSave = false;
    }

    // ───────── İş: Marka/Model listesi (DB'den; seçim ya da serbest giriş + otomatik ekleme) ─────────

    private async Task LoadBrandsAsync()
    {
        try
        {
            var brands = await _vehicles.GetBrandsAsync();
            BrandOptions.Clear();
            foreach (var b in brands) BrandOptions.Add(b.Name);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Marka listesi yüklenemedi"); }
    }

    /// <summary>Markaya göre model listesini doldurur (aynı marka için yeniden sorgulamaz).</summary>
    private async Task LoadModelsForBrandAsync(string? brand)
    {
        // Trimmed key compared without case, so "Ford", " ford" and "FORD" all count as already
        // loaded.
        var key = (brand ?? string.Empty).Trim();
        if (string.Equals(key, _modelsLoadedFor, StringComparison.OrdinalIgnoreCase)) return;
        // Recorded before the query, so a second call for the same brand while the first is still
        // running returns at once.
        _modelsLoadedFor = key;
        try
        {
            // An empty brand clears the model list without a service call.
            var models = key.Length == 0 ? (IReadOnlyList<string>)Array.Empty<string>()
                                         : await _vehicles.GetModelNamesAsync(key);
            // Discards the result if Brand was changed while the query ran, so the models of an
            // old brand never replace the current list.
            if (!string.Equals(key, (Brand ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                return; // bu arada marka değişti
            // Clearing the list a combo box is bound to can reset its text, so the typed model is
            // saved here and put back afterward.
            var current = Model;
            ModelOptions.Clear();
            foreach (var m in models) ModelOptions.Add(m);
            if (!string.IsNullOrWhiteSpace(current) && Model != current) Model = current;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Model listesi yüklenemedi"); }
    }

    /// <summary>Yazılan marka/model listede yoksa sessizce kalıcılaştırılır ve listeye eklenir.</summary>
    private async Task RememberVehicleAsync()
    {
        var b = (Brand ?? string.Empty).Trim();
        var m = (Model ?? string.Empty).Trim();
        if (b.Length < 2) return;
        try
        {
            if (!BrandOptions.Any(x => string.Equals(x, b, StringComparison.OrdinalIgnoreCase)))
            { await _vehicles.EnsureBrandAsync(b); BrandOptions.Add(b); }
            if (m.Length >= 1 && !ModelOptions.Any(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase)))
            { await _vehicles.EnsureModelAsync(b, m); ModelOptions.Add(m); }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Marka/model listeye eklenemedi"); }
    }

    /// <summary>Servis durum kutusundan seçim: önce kaydet, sonra duruma göre SMS/takip adımı.</summary>
    private async Task PersistStatusAsync(ServiceStatusOption value)
    {
        // Captured before saving, because the saved status is overwritten below and the comparison
        // needs the old value.
        var prev = _lastPersistedStatus;
        // A new ticket without a plate cannot be saved, so the pick is only remembered in memory;
        // the id check further down then skips the SMS and follow-up step.
        if (_ticketId > 0 || !string.IsNullOrWhiteSpace(Plate))
        {
            // On a failed save it leaves at once, so the stored status stays the old one and
            // picking the same status again will retry.
            if (!await PersistAsync()) return;
            StatusMessage = $"✓ {value.Label} kaydedildi";
        }
        _lastPersistedStatus = value.Value;
        if (prev == value.Value || _ticketId <= 0) return;
        try
        {
            if (value.Value == ServiceStatus.Completed)
            { await OfferCompletedSmsAsync(); await RefreshFollowUpAsync(); }
            else if (value.Value == ServiceStatus.Delivered)
                await OfferFollowUpAsync();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Durum sonrası SMS/takip adımı hata"); }
    }

    private async Task RefreshFollowUpAsync()
    {
        // An unsaved ticket cannot have a follow-up, so the state is reset without a query.
        if (_ticketId <= 0) { _openFollowUp = null; HasFollowUp = false; FollowUpText = "Takip planlı değil"; return; }
        try
        {
            _openFollowUp = await _followUps.GetOpenForTicketAsync(_ticketId);
            HasFollowUp = _openFollowUp != null;
            // With no open follow-up the text asks for a customer when none is set, because
            // PlanFollowUpAsync needs one.
            if (_openFollowUp == null) { FollowUpText = _customerId.HasValue ? "Takip planlı değil" : "Takip için müşteri seçin"; return; }
            var f = _openFollowUp;
            var d = f.DueAt.ToLocalTime();
            // Example text: "14.03.2025 · Bakım · SMS gidecek  📅 bugün". The SMS part shows sent,
            // will send, or call; an overdue or due-today marker is added at the end.
            FollowUpText = $"{d:dd.MM.yyyy} · {f.KindLabel}" + (f.Status == FollowUpStatus.SmsSent ? " · SMS gönderildi ✓"
                : f.SendSms ? " · SMS gidecek" : " · arama")
                + (f.IsOverdue ? "  ⚠ gecikti" : f.IsToday ? "  📅 bugün" : "");
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Takip okunamadı"); }
    }

    /// <summary>Bu fiş için takip planla/düzenle (tarih-saat, arama/SMS, not).</summary>
    [RelayCommand]
    private async Task PlanFollowUpAsync()
    {
        // Checks permission, stores a new ticket so it has an id, and requires a customer. It then
        // edits the open follow-up, or builds a new reminder, in the dialog and refreshes the
        // shown text whatever the dialog result.
        if (!CurrentSession.HasPermission(PermissionCodes.ManageFollowUps))
        { StatusMessage = "Yetkiniz yok (Müşteri takip)."; return; }
        // Short-circuits: a stored ticket skips the save; a new one must save (so it needs a
        // plate) before a follow-up can point at it.
        if (_ticketId <= 0 && !await PersistAsync()) return;
        if (!_customerId.HasValue) { StatusMessage = "Önce müşteri seçin."; return; }
        CustomerFollowUp f;
        if (_openFollowUp != null)
            f = await _followUps.GetByIdAsync(_openFollowUp.Id) ?? _openFollowUp;
        else
        {
            var months = await _followUps.GetFollowUpMonthsAsync();
            // "#154" gives 154; for "YENİ" the parse fails, sno is 0, and ServiceNo is left null
            // with no number in the title.
            int.TryParse(ServiceNoText.TrimStart('#'), out var sno);
            f = new CustomerFollowUp
            {
                CustomerId = _customerId.Value, CustomerName = CustomerName, CustomerPhone = CustomerPhone,
                ServiceTicketId = _ticketId, ServiceNo = sno <= 0 ? null : sno, Plate = Plate,
                Kind = FollowUpKind.ServiceReminder, Title = "Bakım hatırlatma " + Plate + (sno > 0 ? $" (#{sno})" : ""),
                DueAt = DateTime.Today.AddMonths(months).AddHours(10).ToUniversalTime(), SendSms = true
            };
        }
        var dlg = new Views.Dialogs.FollowUpEditDialog(_followUps, _customers, _sms, _settings, f,
            $"İş emri {ServiceNoText} · {CustomerName} · {Plate}");
        if (dlg.ShowDialog() == true)
        {
            StatusMessage = $"✓ Takip: {dlg.Saved.DueAt.ToLocalTime():dd.MM.yyyy}";
        }
        // Runs even when the dialog was cancelled, since the dialog may have saved or changed the
        // follow-up itself.
        await RefreshFollowUpAsync();
    }

    [RelayCommand]
    private void OpenFollowUps() => _nav.NavigateTo<FollowUpsViewModel>();

    /// <summary>Tamamlandı → müşteriye "aracınız hazır" SMS'i önerir (ayardaki şablon, kart telefonu geçerliyse;
    /// metin onay penceresinde gösterilir).</summary>
    private async Task OfferCompletedSmsAsync()
    {
        // Each guard returns quietly: no customer, the setting turned off, SMS disabled or not
        // configured, or a phone number that NormalizePhone rejects.
        if (!_customerId.HasValue) return;
        if (!await _settings.GetBoolAsync("Sms.AskOnCompleted", true)) return;
        var cfg = await _sms.GetConfigAsync();
        if (!cfg.Enabled || !cfg.IsConfigured) return;
        if (_sms.NormalizePhone(CustomerPhone) == null) return;
        // A stored template takes priority; the built-in text is used only when the setting is
        // missing.
        var template = await _settings.GetAsync("Sms.CompletedTemplate")
                       ?? "Sayın {musteri}, {plaka} plakalı aracınızın servis işlemi tamamlandı, teslim alabilirsiniz. {isletme}";
        var text = _sms.Render(template, new SmsTemplateData
        {
            CustomerName = CustomerName, Plate = Plate, Vehicle = string.Join(" ", new[] { Plate, Brand, Model }
                .Where(s => !string.IsNullOrWhiteSpace(s))),
            BusinessName = cfg.BusinessName, Date = DateTime.Today,
            ServiceNo = int.TryParse(ServiceNoText.TrimStart('#'), out var sno) ? sno : null
        });
        if (!MessageDialog.Confirm("Müşteriye SMS", $"{CustomerName} · {CustomerPhone}\n\n{text}\n\n\"Aracınız hazır\" SMS'i gönderilsin mi?", "📨 Gönder")) return;
        var res = await _sms.SendAsync(CustomerPhone, text,
            new SmsRef(_customerId, null, _ticketId, null), CurrentSession.UserIdOrNull);
        StatusMessage = (res.Ok ? "✓ " : "⚠ ") + res.Message;
        // A failure is shown in the status line and also in an error dialog, because the send was
        // started by the user.
        if (!res.Ok) MessageDialog.Error("SMS gönderilemedi", res.Message);
    }

    /// <summary>Teslim edildi → ayara göre otomatik takip (ay sonra + bakım niyeti + önceden SMS) veya sorarak planla.</summary>
    private async Task OfferFollowUpAsync()
    {
        // Refreshed first so HasFollowUp reflects the current state after the delivered save,
        // before any mode decision.
        await RefreshFollowUpAsync();
        if (!_customerId.HasValue) return;
        // Mode defaults to "auto" and is compared after trimming and lower-casing. "auto" only
        // reports an open follow-up if one exists; "ask" opens the planning dialog when there is
        // none; any other value does nothing.
        var mode = (await _settings.GetAsync("Sms.DeliveredFollowUpMode") ?? "auto").Trim().ToLowerInvariant();
        if (mode == "auto")
        { if (HasFollowUp) StatusMessage = "✓ Teslim edildi · müşteri takibi: " + FollowUpText; return; }
        if (mode != "ask" || HasFollowUp) return;
        var months = await _followUps.GetFollowUpMonthsAsync();
        int.TryParse(ServiceNoText.TrimStart('#'), out var sno);
        // Same defaults as a new follow-up in PlanFollowUpAsync: a service reminder with SMS, due
        // at 10:00 the configured number of months from today.
        var planned = new CustomerFollowUp
        {
            CustomerId = _customerId.Value, CustomerName = CustomerName, CustomerPhone = CustomerPhone,
            ServiceTicketId = _ticketId, ServiceNo = sno <= 0 ? null : sno, Plate = Plate,
            Kind = FollowUpKind.ServiceReminder, Title = "Bakım hatırlatma " + Plate + (sno > 0 ? $" (#{sno})" : ""),
            DueAt = DateTime.Today.AddMonths(months).AddHours(10).ToUniversalTime(), SendSms = true
        };
        var dlg = new Views.Dialogs.FollowUpEditDialog(_followUps, _customers, _sms, _settings, planned,
            $"İş emri {ServiceNoText} teslim edildi · {CustomerName} · {Plate}. Müşteriye ne zaman hatırlatma gitsin?");
        if (dlg.ShowDialog() == true)
                StatusMessage = $"✓ Takip planlandı: {dlg.Saved.DueAt.ToLocalTime():dd.MM.yyyy} (📞 Müşteri Takip)";
        await RefreshFollowUpAsync();
    }

    // ───────── Müşteri ─────────

    private async Task LoadCustomerAsync(int customerId)
    {
        try
        {
            var c = await _customers.GetByIdAsync(customerId);
            if (c == null) return;
            ApplyCustomer(c);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Müşteri yüklenemedi"); }
    }

    /// <summary>
    /// Copies the customer card into the ticket fields. It does not schedule a save; callers that
    /// change the customer trigger one.
    /// </summary>
    private void ApplyCustomer(Customer c)
    {
        _customerId = c.Id;
        CustomerName = c.Name;
        CustomerPhone = c.DisplayPhone;
        CustomerTaxNo = c.TaxNo ?? string.Empty;
        CustomerAddress = c.Address ?? string.Empty;
        _customerCard = c;
        OnPropertyChanged(nameof(HasCustomer));
        var balance = c.Balance;
        // The balance line is shown only for a debt over half a kuruş; zero or credit hides it.
        ShowCustomerBalance = balance > 0.005m;
        CustomerBalanceLabel = ShowCustomerBalance
            ? $"💰 Açık bakiye: {balance:#,##0.##} ₺"
            : string.Empty;
    }

    /// <summary>
    /// Debounced save. Nothing is scheduled while suppressed or while the plate is blank, so a new
    /// ticket is first stored only after a plate is typed. Each call cancels the previous timer, so
    /// only the last edit in a burst leads to a save.
    /// </summary>
    private void TriggerAutoSave(int delayMs = 700)
    {
        if (_suppressAutoSave) return;
        if (string.IsNullOrWhiteSpace(Plate)) return;
        _autoSaveCts?.Cancel();
        var cts = new CancellationTokenSource();
        _autoSaveCts = cts;
        _ = AutoSaveAfterAsync(delayMs, cts.Token);
    }

    private async Task AutoSaveAfterAsync(int delayMs, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delayMs, ct);
            // A save that is already running makes this one return without saving, instead of
            // queueing behind it.
            if (ct.IsCancellationRequested || _saving) return;
            if (await PersistAsync()) StatusMessage = "✓ Otomatik kaydedildi";
        }
        catch (TaskCanceledException) { }
        catch (Exception ex) { _logger.LogDebug(ex, "Otomatik kayıt hata"); }
    }

    /// <summary>Geri/çık: bekleyen debounce iptal; kayıt sürüyorsa kısa süre bekle (fatura/ödeme için id şart).</summary>
    private async Task<bool> FlushAutoSaveAsync()
    {
        _autoSaveCts?.Cancel();
        for (var i = 0; i < 60 && _saving; i++)
            await Task.Delay(50);
        if (_suppressAutoSave) return true;
        if (_ticketId <= 0 && string.IsNullOrWhiteSpace(Plate)) return true;
        return await PersistAsync();
    }

    // ───────── Plaka: geçmiş servis kayıtları ─────────

    private void TriggerPlateLookup()
    {
        if (_suppressAutoSave || _ticketId > 0) return;
        _plateCts?.Cancel();
        var cts = new CancellationTokenSource();
        _plateCts = cts;
        _ = PlateLookupAfterAsync(cts.Token);
    }

    private async Task PlateLookupAfterAsync(CancellationToken ct)
    {
        try
        {
            // Waits 900 ms after the last keystroke; a newer keystroke cancels this wait through
            // the token.
            await Task.Delay(900, ct);
            var key = ZalbeTix.Core.Services.PlateNormalizer.Normalize(Plate);
            // Plates shorter than five characters after normalizing are treated as incomplete and
            // not looked up.
            if (key.Length < 5 || key == _lastLookedUpPlate) return;
            _lastLookedUpPlate = key;
            var last = await _tickets.GetLastByPlateAsync(Plate);
            // A lookup cancelled while the query was running does not prefill.
            if (last == null || ct.IsCancellationRequested) return;
            PrefillFromHistory(last);
            StatusMessage = $"🕘 {last.Plate} daha önce geldi — araç bilgisi dolduruldu";
        }
        catch (TaskCanceledException) { }
        catch (Exception ex) { _logger.LogDebug(ex, "Plaka arama hata"); }
    }

    [RelayCommand]
    private async Task PlateHistoryAsync()
    {
        if (string.IsNullOrWhiteSpace(Plate)) return;
        try
        {
            var history = await _tickets.GetByPlateAsync(Plate, 20);
            PlateHistory.Clear();
            foreach (var h in history.Where(h => h.Id != _ticketId)) PlateHistory.Add(h);
            ShowPlateHistory = PlateHistory.Count > 0;
            if (PlateHistory.Count == 0) { StatusMessage = "Bu plakaya ait geçmiş servis yok."; return; }
            PrefillFromHistory(PlateHistory[0]);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Plaka geçmişi hata"); }
    }

    [RelayCommand] private void HidePlateHistory() => ShowPlateHistory = false;

    /// <summary>Geçmiş satırından ilgili iş emri açılır.</summary>
    [RelayCommand]
    private void OpenHistoryTicket(ServiceTicket? t)
    {
        if (t == null) return;
        _ = FlushAutoSaveAsync();
        var open = App.AppHost!.Services.GetService(
            typeof(Func<int?, int?, ServiceTicketEditorViewModel>)) as Func<int?, int?, ServiceTicketEditorViewModel>;
        _nav.NavigateTo(open!(t.Id, null));
    }

    /// <summary>Marka/model/yıl/şasi no/motor no/yakıt/renk/KM boşsa geçmişten doldurur.</summary>
    private void PrefillFromHistory(ServiceTicket h)
    {
        var old = _suppressAutoSave;
        _suppressAutoSave = true;
        if (string.IsNullOrWhiteSpace(Brand)) Brand = h.Brand ?? string.Empty;
        if (string.IsNullOrWhiteSpace(Model)) Model = h.Model ?? string.Empty;
        if (string.IsNullOrWhiteSpace(ModelYearText)) ModelYearText = h.ModelYear?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(Vin)) Vin = h.Vin ?? string.Empty;
        if (string.IsNullOrWhiteSpace(EngineNo)) EngineNo = h.EngineNo ?? string.Empty;
        if (string.IsNullOrWhiteSpace(SelectedFuel)) SelectedFuel = h.FuelType ?? string.Empty;
        if (string.IsNullOrWhiteSpace(Color)) Color = h.Color ?? string.Empty;
        if (string.IsNullOrWhiteSpace(KmText) && h.Km.HasValue) KmText = h.Km.Value.ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        _suppressAutoSave = old;
        // The customer is copied from history only when none is chosen yet.
        if (!_customerId.HasValue && h.CustomerId.HasValue) _ = LoadCustomerAsync(h.CustomerId.Value);
        TriggerAutoSave(600);
    }

    private async Task SearchCustomersAsync(string? term)
    {
        // A blank term clears and hides the result list without a service call.
        if (string.IsNullOrWhiteSpace(term))
        {
            CustomerResults.Clear();
            ShowCustomerResults = false;
            CustomerSearchEmpty = false;
            return;
        }
        try
        {
            // At most 15 results, searched with the trimmed term.
            var found = await _customers.SearchAsync(term.Trim(), 15);
            // Yarışan aramalardan eski sonucu ez.
            if (!string.Equals(term, CustomerSearchTerm, StringComparison.Ordinal)) return;
            CustomerResults.Clear();
            foreach (var c in found) CustomerResults.Add(c);
            CustomerSearchEmpty = CustomerResults.Count == 0;
            ShowCustomerResults = true;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Müşteri arama hata"); }
    }

    [RelayCommand]
    private void SelectCustomer(Customer? c)
    {
        if (c == null) return;
        ApplyCustomer(c);
        // Clearing the search term runs the search hook with an empty term, which also clears the
        // results list.
        CustomerSearchTerm = string.Empty;
        CustomerResults.Clear();
        ShowCustomerResults = false;
        CustomerSearchEmpty = false;
        TriggerAutoSave(200);
    }

    [RelayCommand]
    private async Task NewCustomerAsync()
    {
        try
        {
            // The typed search text is passed to the new-customer dialog.
            var typed = (CustomerSearchTerm ?? string.Empty).Trim();
            var dlg = new CustomerEditDialog(_customers, null, typed);
            // A positive SavedId is needed; a cancelled dialog or one that saved nothing returns
            // without changing the ticket.
            if (dlg.ShowDialog() != true || dlg.SavedId <= 0) return;
            var saved = await _customers.GetByIdAsync(dlg.SavedId);
            if (saved != null)
            {
                SelectCustomer(saved);
                StatusMessage = "✓ Müşteri kaydedildi: " + saved.Name;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yeni müşteri hata");
            StatusMessage = "Müşteri kaydı hatası: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task EditCustomerAsync()
    {
        if (!_customerId.HasValue) return;
        try
        {
            var c = await _customers.GetByIdAsync(_customerId.Value);
            if (c == null) { StatusMessage = "Müşteri bulunamadı."; return; }
            var dlg = new CustomerEditDialog(_customers, c);
            if (dlg.ShowDialog() != true) return;
            // Fişteki müşteri bilgisi de güncellensin (kart = otoriter).
            var fresh = await _customers.GetByIdAsync(_customerId.Value);
            if (fresh != null)
            {
                ApplyCustomer(fresh);
                StatusMessage = "✓ Müşteri kartı güncellendi";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteri düzenleme hata");
            StatusMessage = "Müşteri düzenleme hatası: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ClearCustomer()
    {
        _customerId = null;
        _customerCard = null;
        // Chained assignment sets all four customer texts to empty.
        CustomerName = CustomerPhone = CustomerTaxNo = CustomerAddress = string.Empty;
        ShowCustomerBalance = false;
        OnPropertyChanged(nameof(HasCustomer));
        TriggerAutoSave(200);
    }

    // ───────── Toplamlar ─────────

    /// <summary>Satır öneri havuzu (ilk kullanımda yüklenir, sonra önbellekten verilir).</summary>
    private async Task<List<ServiceLineSuggestion>> GetSuggestionsAsync()
    {
        // Cached after the first load. On failure an empty list is cached, so suggestions stay
        // empty until a new line resets the cache.
        if (_lineSuggestions != null) return _lineSuggestions;
        try
        {
            var all = await _tickets.GetLineSuggestionsAsync(null, 80);
            _lineSuggestions = all.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Satır önerileri yüklenemedi");
            _lineSuggestions = new List<ServiceLineSuggestion>();
        }
        return _lineSuggestions;
    }

    /// <summary>Önek filtreli sorgu — listede olmayan ilk harfle (örn. "E") de DB'den aranabilsin diye.</summary>
    private Task<IReadOnlyList<ServiceLineSuggestion>> QuerySuggestionsAsync(string? term, int top)
        => _tickets.GetLineSuggestionsAsync(term, top);

    private void Recalc()
    {
        Subtotal = Math.Round(Lines.Sum(l => l.LineTotal), 2);
        // Caps the discount, so a discount of 1500 on a subtotal of 1000 gives a Total of 0 rather
        // than a negative one.
        var discount = Math.Min(DiscountAmount, Subtotal);
        var afterDiscount = Subtotal - discount;
        VatAmount = VatIncluded && VatRate > 0
            ? Math.Round(afterDiscount - afterDiscount / (1 + VatRate / 100m), 2)
            : 0m;
        // Total is the amount after discount in both VAT modes; VAT is never added on top here.
        Total = afterDiscount;
        CostTotal = Math.Round(Lines.Sum(l => l.CostTotal), 2);
        // These computed properties have no notifying setters, so their changes are raised here.
        OnPropertyChanged(nameof(HasDiscount));
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(DiscountAmount));
        OnPropertyChanged(nameof(CanIssueInvoiceNow));
    }

    // ───────── Komutlar ─────────

    [RelayCommand]
    private void ToggleVat()
    {
        // Flips the mode and recalculates at once so VAT and Total update before the save runs.
        VatIncluded = !VatIncluded;
        Recalc();
        StatusMessage = VatIncluded ? $"KDV %{VatRate:0.##} dahil (içinden gösteriliyor)" : "KDV yok (KDV'siz fiş)";
        TriggerAutoSave(200);
    }

    [RelayCommand]
    private async Task AddLineAsync()
    {
        var suggestions = await GetSuggestionsAsync();
        var addDlg = new Views.Dialogs.FreeLineDialog(null, suggestions, "➕ Hizmet Ekle", CanViewCost,
            QuerySuggestionsAsync);
        if (addDlg.ShowDialog() != true || addDlg.Result == null) return;
        var draft = addDlg.Result;
        var item = new ServiceTicketItem
        {
            Kind = draft.Kind, Description = draft.Description,
            Quantity = draft.Quantity, UnitPrice = draft.UnitPrice,
            LineTotal = Math.Round(draft.UnitPrice * draft.Quantity, 2),
            Cost = draft.Cost,
            CreatedByUserId = CurrentSession.UserIdOrNull
        };
        Lines.Add(new ServiceLine(item));
        // Reset because the saved line may become a new suggestion.
        _lineSuggestions = null; // sıradaki açılışta öneriler yeniden yüklensin
        Recalc();
        TriggerAutoSave(200);
    }

    /// <summary>Katalogdan seçilen kalem, seçilen adetle satır olarak eklenir.</summary>
    [RelayCommand]
    private void AddCatalogItem()
    {
        try
        {
            // The callback can run more than once while the picker stays open; each pick adds a
            // line, recalculates and schedules its own debounced save.
            var picker = new Views.Dialogs.CatalogPickerDialog(_catalog, (ci, qty) =>
            {
                var item = new ServiceTicketItem
                {
                    CatalogItemId = ci.Id, Kind = ci.Kind, Description = ci.Name,
                    Quantity = qty <= 0 ? 1 : qty, UnitPrice = ci.UnitPrice,
                    LineTotal = Math.Round(ci.UnitPrice * (qty <= 0 ? 1 : qty), 2),
                    Cost = ci.Cost,
                    CreatedByUserId = CurrentSession.UserIdOrNull
                };
                Lines.Add(new ServiceLine(item));
                Recalc();
                TriggerAutoSave(300);
            });
            picker.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Katalog seçici açılamadı");
            StatusMessage = "Katalog açılamadı: " + ex.Message;
        }
    }

    /// <summary>Satırı düzenle: açıklama/tür/birim fiyat/adet/maliyet sonradan değiştirilebilir.</summary>
    [RelayCommand]
    private async Task EditLineAsync(ServiceLine? line)
    {
        if (line == null) return;
        var suggestions = await GetSuggestionsAsync();
        var dlg = new Views.Dialogs.FreeLineDialog(new ServiceLineDraft
        {
            Description = line.Description, Kind = line.Kind, Quantity = line.Quantity,
            UnitPrice = line.UnitPrice, Cost = line.Cost
        }, suggestions, "✎ Hizmeti Düzenle", CanViewCost, QuerySuggestionsAsync);
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        var draft = dlg.Result;
        // Changes the existing line in place; Recalc then rebuilds the totals from each line's
        // LineTotal.
        line.Description = draft.Description;
        line.Kind = draft.Kind;
        line.UnitPrice = draft.UnitPrice;
        line.Quantity = draft.Quantity;
        line.Cost = draft.Cost;
        Recalc();
        TriggerAutoSave(200);
    }

    [RelayCommand]
    private void IncQty(ServiceLine? line)
    {
        if (line == null) return;
        line.Quantity += 1;
        Recalc();
        TriggerAutoSave(200);
    }

    [RelayCommand]
    private void DecQty(ServiceLine? line)
    {
        if (line == null) return;
        // Going below 1 removes the line instead of leaving a zero-quantity row.
        if (line.Quantity <= 1) { RemoveLine(line); return; }
        line.Quantity -= 1;
        Recalc();
        TriggerAutoSave(200);
    }

    [RelayCommand]
    private void RemoveLine(ServiceLine? line)
    {
        if (line == null) return;
        Lines.Remove(line);
        Recalc();
        TriggerAutoSave(200);
    }

    /// <summary>
    /// Turns the bound text fields into an entity. Blank text becomes null, the plate is trimmed
    /// and upper-cased, and the lines are sent as their item objects.
    /// </summary>
    private ServiceTicket BuildTicket()
    {
        // Fails to 0 on bad text; years of 1900 or lower are stored as null.
        int.TryParse(ModelYearText, out var modelYear);
        // Keeps only digits, so "123.456" parses to 123456. A value too long for int fails to
        // parse, gives 0 and is stored as null.
        int.TryParse(new string((KmText ?? "").Where(char.IsDigit).ToArray()), out var km);
        return new ServiceTicket
        {
            Id = _ticketId,
            PublicId = _publicId,
            CustomerId = _customerId,
            Plate = (Plate?.Trim().ToUpperInvariant()) ?? string.Empty,
            Brand = NullIfEmpty(Brand),
            Model = NullIfEmpty(Model),
            ModelYear = modelYear <= 1900 ? null : modelYear,
            Km = km <= 0 ? null : km,
            Vin = NullIfEmpty(Vin),
            EngineNo = NullIfEmpty(EngineNo),
            FuelType = NullIfEmpty(SelectedFuel),
            Color = NullIfEmpty(Color),
            Complaint = NullIfEmpty(Complaint),
            Diagnosis = NullIfEmpty(Diagnosis),
            Note = NullIfEmpty(Note),
            Status = SelectedStatus?.Value ?? ServiceStatus.Waiting,
            AssignedUserId = SelectedUser?.Id > 0 ? SelectedUser!.Id : null,
            PromisedAt = PromisedAt,
            DeliveredAt = _deliveredAt,
            DiscountAmount = DiscountAmount,
            VatIncluded = VatIncluded,
            VatRate = VatRate,
            CreatedByUserId = CurrentSession.UserIdOrNull,
            Items = Lines.Select(l => l.Item).ToList()
        };
    }

    /// <summary>
    /// Creates or updates the ticket and returns whether it worked. A blank plate or a running save
    /// returns false with a status message. After a create, the server-assigned public id, creation
    /// time and service number are read back. After the first Delivered save, the delivery time is
    /// read back. Line creation dates are synced, the vehicle lists are updated and totals are
    /// recalculated.
    /// </summary>
    private async Task<bool> PersistAsync()
    {
        if (string.IsNullOrWhiteSpace(Plate)) { StatusMessage = "Plaka zorunlu."; return false; }
        if (_saving) { StatusMessage = "Kayıt sürüyor…"; return false; }
        _saving = true;
        IsBusy = true;
        try
        {
            var ticket = BuildTicket();
            if (_ticketId <= 0)
            {
                _ticketId = await _tickets.CreateAsync(ticket);
                // Read back because the number, public id and creation time are set on the server
                // side, not in BuildTicket.
                var created = await _tickets.GetByIdAsync(_ticketId);
                if (created != null)
                {
                    _publicId = created.PublicId;
                    _createdAt = created.CreatedAt;
                    ServiceNoText = "#" + created.ServiceNo;
                    CreatedAtText = $"Giriş: {created.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}";
                }
                OnPropertyChanged(nameof(IsNew));
            }
            else
                await _tickets.SaveAsync(ticket);

            // Runs only the first time Delivered is saved, when the delivery time is not yet known
            // locally, so later saves do not query again.
            if (ticket.Status == ServiceStatus.Delivered && _deliveredAt == null)
            {
                var refreshed = await _tickets.GetByIdAsync(_ticketId);
                if (refreshed != null)
                {
                    _deliveredAt = refreshed.DeliveredAt;
                    if (refreshed.DeliveredAt.HasValue)
                        CreatedAtText = $"Giriş: {refreshed.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}  ·  Teslim: {refreshed.DeliveredAt.Value.ToLocalTime():dd.MM.yyyy HH:mm}";
                }
            }

            // Kaydedilmiş ama oluşturma tarihi henüz bilinmeyen satırlar için tarihi DB'den geri al.
            if (Lines.Any(l => l.Item.Id > 0 && l.Item.CreatedAt == default))
            {
                try
                {
                    var refreshed = await _tickets.GetByIdAsync(_ticketId);
                    if (refreshed != null)
                    {
                        foreach (var line in Lines)
                        {
                            var match = refreshed.Items.FirstOrDefault(i => i.Id == line.Item.Id);
                            // Fills in only lines still missing their date and tells each line it
                            // is now stored, so print and display can show the line date.
                            if (match != null && line.Item.CreatedAt == default) { line.Item.CreatedAt = match.CreatedAt; line.NotifySaved(); }
                        }
                    }
                }
                catch { /* tarih senkronu kaydı bozmaz */ }
            }
            _ = RememberVehicleAsync(); // marka/model listelerine de ekle (hata ana akışı bozmaz)

            // Recalculated after the save so notifications such as CanIssueInvoiceNow reflect the
            // ticket that now exists.
            Recalc();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş emri kaydedilemedi");
            StatusMessage = "Kayıt hatası: " + ex.Message;
            return false;
        }
        finally
        {
            _saving = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Explicit save: stops the debounce, waits up to 3 s for a running save, saves, and leaves the
    /// screen only when the save worked.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        _autoSaveCts?.Cancel();
        for (var i = 0; i < 60 && _saving; i++)
            await Task.Delay(50);
        if (!await PersistAsync()) return;
        StatusMessage = "✓ Kaydedildi";
        _nav.NavigateTo<ServiceDashboardViewModel>();
    }

    [RelayCommand]
    private async Task BackAsync()
    {
        // Navigates away even if the flush failed; the status line is left on the screen being
        // left.
        await FlushAutoSaveAsync();
        _nav.NavigateTo<ServiceDashboardViewModel>();
    }

    /// <summary>İş emrini pasife al. Ödemesi olan fiş silinemez; kayıt listeden düşer.</summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        // A ticket that was never stored has nothing to remove, so it just leaves the screen.
        if (!CanDelete) return;
        if (_ticketId <= 0) { _nav.NavigateTo<ServiceDashboardViewModel>(); return; } // kaydedilmemiş

        // Blocks the delete here when payments exist; the service result below covers the same
        // case.
        if (HasPayments)
        { MessageDialog.Error("Silinemez", "Ödemesi olan iş emri silinemez. Önce ödemeleri iptal edin."); return; }
        if (!MessageDialog.Confirm("İş Emrini Sil", $"{ServiceNoText} · {Plate} iş emri silinsin mi?\nBu işlem listeden kaldırır (kayıt pasife alınır).",
                     "Sil", true)) return;
        _autoSaveCts?.Cancel();
        // Set before the service call so a pending or later edit cannot save the ticket while it
        // is being removed; set back on failure.
        _suppressAutoSave = true;
        try
        {
            if (await _tickets.DeleteAsync(_ticketId, CurrentSession.UserIdOrNull))
                _nav.NavigateTo<ServiceDashboardViewModel>();
            else
            { _suppressAutoSave = false; StatusMessage = "Silinemedi (ödeme var)."; }
        }
        catch (Exception ex) { _suppressAutoSave = false; StatusMessage = "Silme hatası: " + ex.Message; }
    }

    // ───────── Ödeme ─────────

    [RelayCommand]
    private async Task AddPaymentAsync()
    {
        // Guard order: permission, at least one line, a stored id (the flush may create it), then
        // an amount still owed.
        if (!CanTakePayment) { StatusMessage = "Ödeme alma yetkiniz yok."; return; }
        if (Lines.Count == 0) { StatusMessage = "Önce işlem/parça satırı ekleyin."; return; }
        if (!await FlushAutoSaveAsync() || _ticketId <= 0) return;
        if (RemainingAmount <= 0.005m) { StatusMessage = "Bu fişin kalan borcu yok."; return; }

        // The payment dialog starts with the remaining amount.
        var dlg = new PaymentDialog(RemainingAmount);
        if (dlg.ShowDialog() != true || dlg.Amount <= 0) return;
        try
        {
            await _tickets.AddPaymentAsync(new ServiceTicketPayment
            {
                ServiceTicketId = _ticketId, Amount = dlg.Amount,
                Method = dlg.Method, Note = dlg.Note,
                CreatedByUserId = CurrentSession.UserIdOrNull
            });
            await ReloadPaymentsAsync();
            StatusMessage = $"✓ {dlg.Amount:#,##0.##} ₺ ödeme alındı";
            // Offers delivery only when the payment cleared the balance on a Completed ticket.
            // Setting SelectedStatus runs its hook, which saves and may open the follow-up offer.
            if (RemainingAmount <= 0.005m && SelectedStatus.Value == ServiceStatus.Completed
                && MessageDialog.Confirm("Teslim", "Ödeme tamamlandı. Araç TESLİM EDİLDİ olarak işaretlensin mi?", "Teslim Et"))
                SelectedStatus = StatusOptions.First(s => s.Value == ServiceStatus.Delivered);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ödeme eklenemedi");
            StatusMessage = "Ödeme hatası: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task VoidPaymentAsync(ServiceTicketPayment? p)
    {
        // Already voided payments and users without payment permission are ignored quietly.
        if (p == null || p.IsVoid || !CanTakePayment) return;
        if (!MessageDialog.Confirm("Ödemeyi İptal Et", $"{p.Amount:#,##0.##} ₺ ({p.MethodLabel}) ödeme iptal edilsin mi?", "İptal Et", true)) return;
        try
        {
            await _tickets.VoidPaymentAsync(p.Id, CurrentSession.UserIdOrNull);
            await ReloadPaymentsAsync();
            StatusMessage = "Ödeme iptal edildi";
        }
        catch (Exception ex) { StatusMessage = "İptal hatası: " + ex.Message; }
    }

    /// <summary>
    /// Reloads from the service so PaidAmount and the list show the stored payments after an add or
    /// void; PaidAmount leaves out voided ones.
    /// </summary>
    private async Task ReloadPaymentsAsync()
    {
        var list = await _tickets.GetPaymentsAsync(_ticketId);
        Payments.Clear();
        foreach (var x in list) Payments.Add(x);
        PaidAmount = list.Where(x => !x.IsVoid).Sum(x => x.Amount);
    }

    // ───────── Yazdırma (A4 iş emri) ─────────

    [RelayCommand]
    private async Task PrintA4Async()
    {
        if (string.IsNullOrWhiteSpace(Plate)) { StatusMessage = "Plaka zorunlu."; return; }
        // Flushed first so the printout matches the stored ticket, including its number.
        await FlushAutoSaveAsync();
        try
        {
            var all = await _settings.GetAllAsync();
            // Local reader returns null for missing setting keys.
            string? S(string k) => all.TryGetValue(k, out var v) ? v : null;
            // Joins the parts that exist, e.g. "V.D. Kadıköy  ·  VKN 123"; with both missing the
            // empty result becomes null.
            var tax = string.Join("  ·  ", new[]
            {
                string.IsNullOrWhiteSpace(S("Business.TaxOffice")) ? null : "V.D. " + S("Business.TaxOffice"),
                string.IsNullOrWhiteSpace(S("Business.TaxNo")) ? null : "VKN " + S("Business.TaxNo")
            }.Where(t => t != null));

            var data = new ServiceTicketPrintData
            {
                BusinessName = S("Business.Name"),
                BusinessAddress = S("Business.Address"),
                BusinessPhone = S("Business.Phone"),
                BusinessTaxLine = NullIfEmpty(tax),
                ServiceNo = ServiceNoText,
                CreatedText = _createdAt == default ? DateTime.Now.ToString("dd.MM.yyyy HH:mm") : _createdAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                PromisedText = PromisedAt?.ToString("dd.MM.yyyy"),
                DeliveredText = _deliveredAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                StatusLabel = SelectedStatus?.Label ?? string.Empty,
                AssignedUserName = SelectedUser?.Id > 0 ? SelectedUser!.Name : null,
                CustomerName = CustomerName,
                CustomerPhone = CustomerPhone,
                CustomerTaxNo = NullIfEmpty(CustomerTaxNo),
                CustomerAddress = NullIfEmpty(CustomerAddress),
                Plate = Plate,
                Brand = Brand,
                Model = Model,
                ModelYear = NullIfEmpty(ModelYearText),
                Km = NullIfEmpty(KmText),
                Vin = NullIfEmpty(Vin),
                EngineNo = NullIfEmpty(EngineNo),
                FuelType = NullIfEmpty(SelectedFuel),
                Color = NullIfEmpty(Color),
                Complaint = NullIfEmpty(Complaint),
                Diagnosis = NullIfEmpty(Diagnosis),
                Subtotal = Subtotal,
                DiscountAmount = Math.Min(DiscountAmount, Subtotal),
                VatRate = VatRate,
                VatAmount = VatAmount,
                Total = Total,
                PaidAmount = PaidAmount,
                FooterNote = S("Print.FooterNote"),
                InvoiceText = HasInvoice ? $"{(_invoiceType == (int)InvoiceType.EFatura ? "e-Fatura " : _invoiceType == (int)InvoiceType.EArsiv ? "e-Arşiv " : "")}{_invoiceNo ?? _invoiceUuid}" : null,
                Items = Lines.Select(l => new ServiceTicketPrintItem
                {
                    Description = l.Description,
                    KindLabel = l.IsLabor ? "İşçilik" : "Parça",
                    DateText = l.IsSaved ? l.CreatedAt.ToLocalTime().ToString("dd.MM.yy") : null,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    LineTotal = l.LineTotal
                }).ToList()
            };

            // Printer name comes from settings; the success message appears only when Print
            // returns true.
            if (ServiceTicketA4Printer.Print(data, S("Print.A4PrinterName")))
                StatusMessage = "✓ İş emri yazdırıldı";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A4 yazdırma hatası");
            StatusMessage = "Yazdırma hatası: " + ex.Message;
        }
    }

    // ───────── Fatura (e-Fatura / e-Arşiv) ─────────

    [RelayCommand]
    private async Task IssueInvoiceAsync()
    {
        // Only one invoice per ticket; a second try shows the existing one instead.
        if (!CanIssueInvoice) { StatusMessage = "Fatura kesme yetkiniz yok."; return; }
        if (HasInvoice)
        {
            StatusMessage = "Bu iş emrinin faturası zaten kesilmiş: " + InvoiceLabel;
            MessageDialog.Info("Fatura zaten kesilmiş", InvoiceLabel + "\n\nAynı iş emri için ikinci fatura kesilmez.");
            return;
        }
        if (Lines.Count == 0) { StatusMessage = "Önce işlem/parça satırı ekleyin."; return; }
        // The ticket must be stored with its current lines before the invoice flow reads it by id.
        if (!await FlushAutoSaveAsync() || _ticketId <= 0) return;

        // Kesim akışı InvoiceFlow'da.
        if (!await _invoiceFlow.IssueForTicketAsync(_ticketId)) return;
        // Read again because the invoice data is written by the invoice flow, not by this class.
        var fresh = await _tickets.GetByIdAsync(_ticketId);
        if (fresh != null) ApplyInvoiceInfo(fresh.InvoiceUuid, fresh.InvoiceNo, fresh.InvoiceType, fresh.InvoicedAt);
        StatusMessage = "✓ " + InvoiceLabel;
    }

    [RelayCommand]
    private async Task CancelInvoiceAsync()
    {
        // Cancel and return need an existing invoice on a stored ticket; the flow returns false
        // when it was not completed, and then the screen is left unchanged.
        if (!HasInvoice || _ticketId <= 0) return;
        if (await _invoiceFlow.CancelForTicketAsync(_ticketId))
            await RefreshInvoiceAsync("✖ Fatura iptal edildi — yeniden kesilebilir");
    }

    [RelayCommand]
    private async Task ReturnInvoiceAsync()
    {
        if (!HasInvoice || _ticketId <= 0) return;
        if (await _invoiceFlow.ReturnForTicketAsync(_ticketId))
            await RefreshInvoiceAsync("✓ İade faturası kesildi");
    }

    /// <summary>
    /// Rereads invoice and return-invoice state after the invoice flow changed it, then shows the
    /// given message.
    /// </summary>
    private async Task RefreshInvoiceAsync(string msg)
    {
        var fresh = await _tickets.GetByIdAsync(_ticketId);
        if (fresh != null)
        {
            ApplyInvoiceInfo(fresh.InvoiceUuid, fresh.InvoiceNo, fresh.InvoiceType, fresh.InvoicedAt);
            HasReturnInvoice = fresh.HasReturnInvoice;
            ReturnInvoiceLabel = fresh.ReturnLabel;
        }
        StatusMessage = msg;
    }

    private void ApplyInvoiceInfo(string? uuid, string? no, byte? type, DateTime? at)
    {
        _invoiceUuid = uuid;
        _invoiceNo = no;
        _invoiceType = type;
        // An invoice counts as present only when a non-blank uuid exists, whatever the number or
        // type.
        HasInvoice = !string.IsNullOrWhiteSpace(uuid);
        var kind = type == (int)InvoiceType.EArsiv ? "e-Arşiv"
                 : type == (int)InvoiceType.EFatura ? "e-Fatura" : "Fatura";
        // Example label: "🧾 e-Arşiv kesildi · ABC2025000000001 · 14.03.2025 10:30"; the number and
        // time parts drop out when missing.
        InvoiceLabel = HasInvoice ? $"🧾 {kind} kesildi{(string.IsNullOrWhiteSpace(no) ? "" : " · " + no)}{(at == null ? "" : $" · {at.Value.ToLocalTime():dd.MM.yyyy HH:mm}")}" : string.Empty;
    }

    // ───────── Değişiklik kancaları ─────────

    partial void OnPlateChanged(string value) { TriggerAutoSave(1200); TriggerPlateLookup(); }
    /// <summary>
    /// Changing the brand also reloads its models.
    /// </summary>
    partial void OnBrandChanged(string value) { TriggerAutoSave(1200); _ = LoadModelsForBrandAsync(value); }
    partial void OnModelChanged(string value) => TriggerAutoSave(1200);
    partial void OnModelYearTextChanged(string value) => TriggerAutoSave(1200);
    partial void OnKmTextChanged(string value) => TriggerAutoSave(1200);
    partial void OnVinChanged(string value) => TriggerAutoSave(1200);
    partial void OnEngineNoChanged(string value) => TriggerAutoSave(1200);
    /// <summary>
    /// Picks from a list save after 400 ms, longer free text after 1500 ms, so a save does not
    /// interrupt typing.
    /// </summary>
    partial void OnSelectedFuelChanged(string value) => TriggerAutoSave(400);
    partial void OnColorChanged(string value) => TriggerAutoSave(1200);
    partial void OnComplaintChanged(string value) => TriggerAutoSave(1500);
    partial void OnDiagnosisChanged(string value) => TriggerAutoSave(1500);
    partial void OnNoteChanged(string value) => TriggerAutoSave(1500);
    partial void OnPromisedAtChanged(DateTime? value) => TriggerAutoSave(400);

    /// <summary>
    /// Status bypasses the debounce and saves right away; null and bulk updates are ignored.
    /// </summary>
    partial void OnSelectedStatusChanged(ServiceStatusOption value)
    {
        if (_suppressAutoSave || value == null) return;
        _ = PersistStatusAsync(value);
    }

    partial void OnSelectedUserChanged(UserOption? value) => TriggerAutoSave(300);
    /// <summary>
    /// Every keystroke in the search box starts a search; SearchCustomersAsync drops results that
    /// belong to an old term.
    /// </summary>
    partial void OnCustomerSearchTermChanged(string value) => _ = SearchCustomersAsync(value);

    /// <summary>
    /// Discount needs totals updated at once for display, while the save itself waits 900 ms.
    /// </summary>
    partial void OnDiscountTextChanged(string value)
    {
        Recalc();
        TriggerAutoSave(900);
    }

    /// <summary>
    /// The hooks from here on raise changes for computed properties that depend on the field that
    /// changed.
    /// </summary>
    partial void OnVatRateChanged(decimal value) => OnPropertyChanged(nameof(VatLabel));
    partial void OnVatAmountChanged(decimal value) => OnPropertyChanged(nameof(NetProfit));

    partial void OnTotalChanged(decimal value)
    {
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(NetProfit));
    }

    partial void OnCostTotalChanged(decimal value)
    {
        OnPropertyChanged(nameof(NetProfit));
        OnPropertyChanged(nameof(HasCosts));
    }

    partial void OnPaidAmountChanged(decimal value)
    {
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(HasPayments));
    }

    partial void OnHasInvoiceChanged(bool value) => OnPropertyChanged(nameof(CanIssueInvoiceNow));

    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
