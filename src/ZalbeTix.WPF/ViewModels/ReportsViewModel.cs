/*
 * Builds the reports screen: the user picks one of nine tabs and a date range, and the matching
 * report is loaded from the report or customer service into bound collections and summary totals.
 * Any change to the tab, dates, monthly toggle, by-model toggle or top-item kind starts a new
 * load, and a sequence counter makes sure only the newest load writes its results. For CSV export
 * and printing, BuildTable turns whatever is currently loaded into a title, columns, text rows and
 * a totals row, so both outputs match the screen without querying again.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Documents;
using ZalbeTix.Core.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Services.Printing;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.ViewModels;

public partial class ReportsViewModel : ViewModelBase, INavigatedTo
{
    /// <summary>
    /// Tab codes are compared in the Is* properties, in LoadAsync and in BuildTable, so each
    /// constant must match the code given to its entry in Tabs.
    /// </summary>
    public const string TabSummary = "SUMMARY";
    public const string TabPeriod = "PERIOD";
    public const string TabPayments = "PAYMENTS";
    public const string TabDebtors = "DEBTORS";
    public const string TabTechs = "TECHS";
    public const string TabTopItems = "TOP";
    public const string TabVehicles = "VEHICLES";
    public const string TabStock = "STOCK";
    public const string TabPurchases = "PURCHASES";

    private readonly IReportService _reports;
    private readonly ICustomerService _customers;
    private readonly IAppSettingsService _settings;
    private readonly INavigationService _nav;
    private readonly Func<int?, int?, ServiceTicketEditorViewModel> _editorFactory;
    private readonly ILogger<ReportsViewModel> _logger;
    /// <summary>
    /// Counts load attempts; LoadAsync compares its own number with this after each await to tell
    /// whether a newer load has started since.
    /// </summary>
    private int _loadSeq;

    /// <summary>
    /// Tab order here is the order shown; the constructor makes the first entry the starting tab.
    /// </summary>
    public IReadOnlyList<ReportTab> Tabs { get; } =
    [
        new(TabSummary,   "📊 Özet"),
        new(TabPeriod,    "📅 Günlük / Aylık"),
        new(TabPayments,  "💳 Tahsilat"),
        new(TabDebtors,   "💰 Borçlular"),
        new(TabTechs,     "🔧 Usta"),
        new(TabTopItems,  "🏆 En Çok Satılan"),
        new(TabVehicles,  "🚗 Marka / Model"),
        new(TabStock,     "📦 Stok Değeri"),
        new(TabPurchases, "🧾 e-Fatura Alışları"),
    ];

    /// <summary>
    /// Every observable property whose change handler calls LoadAsync reloads the current tab;
    /// writing the backing field directly skips that reload.
    /// </summary>
    [ObservableProperty] private ReportTab _selectedTab;
    [ObservableProperty] private DateTime _fromDate = DateTime.Today;
    [ObservableProperty] private DateTime _toDate = DateTime.Today;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private ServiceReportSummary _summary = new();
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _rangeLabel = string.Empty;

    // ---- Sekme bazlı ayarlar / sonuçlar ----
    [ObservableProperty] private bool _monthly;
    [ObservableProperty] private bool _byModel;
    /// <summary>
    /// Read by LoadAsync as a filter (1 parts, 2 labor, anything else no filter) and by BuildTable
    /// for the print title.
    /// </summary>
    [ObservableProperty] private int _topKindIndex;          // 0 kalemler, 1 parçalar, 2 işçilik

    [ObservableProperty] private decimal _periodRevenue;
    [ObservableProperty] private decimal _periodCollected;
    [ObservableProperty] private decimal _periodProfit;
    [ObservableProperty] private decimal _periodCash;
    [ObservableProperty] private decimal _periodCard;
    [ObservableProperty] private decimal _periodTransfer;
    [ObservableProperty] private decimal _periodOther;

    [ObservableProperty] private decimal _debtorsTotal;
    [ObservableProperty] private int _debtorsCount;

    [ObservableProperty] private decimal _stockTotalValue;
    [ObservableProperty] private int _stockOutCount;
    [ObservableProperty] private int _stockItemCount;

    // ---- e-Fatura alışları ----
    [ObservableProperty] private decimal _purchasesTotal;
    [ObservableProperty] private decimal _purchasesTax;
    [ObservableProperty] private int _purchasesCount;

    public ObservableCollection<ServiceTicket> Tickets { get; } = [];
    public ObservableCollection<ReportPeriodRow> PeriodRows { get; } = [];
    public ObservableCollection<Customer> Debtors { get; } = [];
    public ObservableCollection<TechnicianReportRow> Techs { get; } = [];
    public ObservableCollection<TopItemReportRow> TopItems { get; } = [];
    public ObservableCollection<VehicleReportRow> Vehicles { get; } = [];
    public ObservableCollection<StockValueRow> Stock { get; } = [];
    public ObservableCollection<PurchaseReportRow> Purchases { get; } = [];

    /// <summary>
    /// These flags are computed from SelectedTab and raise no change events themselves;
    /// OnSelectedTabChanged raises them.
    /// </summary>
    public bool IsSummary => SelectedTab.Code == TabSummary;
    public bool IsPeriod => SelectedTab.Code == TabPeriod;
    public bool IsPayments => SelectedTab.Code == TabPayments;
    public bool IsDebtors => SelectedTab.Code == TabDebtors;
    public bool IsTechs => SelectedTab.Code == TabTechs;
    public bool IsTopItems => SelectedTab.Code == TabTopItems;
    public bool IsVehicles => SelectedTab.Code == TabVehicles;
    public bool IsStock => SelectedTab.Code == TabStock;
    public bool IsPurchases => SelectedTab.Code == TabPurchases;

    /// <summary>Tarih aralığı seçicisi / Zaman kısayolları yalnızca tarihli sekmelerde geçerli.</summary>
    public bool UsesDateRange => !IsStock && !IsDebtors;

    /// <summary>Maliyet/kâr kolonları: oturumda maliyet görme yetkisi gerekir.</summary>
    public bool CanViewCost => CurrentSession.CanViewCost;

    public ReportsViewModel(
        IReportService reports, ICustomerService customers, IAppSettingsService settings,
        INavigationService nav, Func<int?, int?, ServiceTicketEditorViewModel> editorFactory,
        ILogger<ReportsViewModel> logger)
    {
        _reports = reports;
        _customers = customers;
        _settings = settings;
        _nav = nav;
        _editorFactory = editorFactory;
        _logger = logger;
        // Assigns the field, not the property, so OnSelectedTabChanged does not fire and no load
        // starts before navigation; the first load comes from OnNavigatedTo.
        _selectedTab = Tabs[0];
    }

    /// <summary>
    /// Fire-and-forget: LoadAsync catches its own exceptions and reports them through
    /// StatusMessage.
    /// </summary>
    public void OnNavigatedTo() => _ = LoadAsync();

    partial void OnSelectedTabChanged(ReportTab value)
    {
        // Each derived flag, including UsesDateRange, is announced by name so views bound to it
        // refresh when the tab changes.
        foreach (var p in new[] { nameof(IsSummary), nameof(IsPeriod), nameof(IsPayments), nameof(IsDebtors),
            nameof(IsTechs), nameof(IsTopItems), nameof(IsVehicles), nameof(IsStock), nameof(IsPurchases),
            nameof(UsesDateRange) })
            OnPropertyChanged(p);
        // Switching tabs always reloads, so returning to a tab shows fresh data rather than what
        // it held before.
        _ = LoadAsync();
    }

    /// <summary>
    /// Each of these handlers fires only when the generated setter sees a new value, so setting a
    /// property to its current value does not reload.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) => _ = LoadAsync();
    partial void OnToDateChanged(DateTime value) => _ = LoadAsync();
    partial void OnMonthlyChanged(bool value) => _ = LoadAsync();
    partial void OnByModelChanged(bool value) => _ = LoadAsync();
    partial void OnTopKindIndexChanged(int value) => _ = LoadAsync();

    // ---- Zaman kısayolları ----
    [RelayCommand] private void Today() => SetRange(DateTime.Today, DateTime.Today);
    [RelayCommand] private void Yesterday() { var d = DateTime.Today.AddDays(-1); SetRange(d, d); }
    /// <summary>
    /// Moves back to Monday: DayOfWeek counts Sunday as 0, so Wednesday (3) gives (3+6)%7 = 2 days
    /// back and Sunday gives (0+6)%7 = 6 days back.
    /// </summary>
    [RelayCommand] private void ThisWeek() { var d = DateTime.Today; var monday = d.AddDays(-(((int)d.DayOfWeek + 6) % 7)); SetRange(monday, d); }
    [RelayCommand] private void ThisMonth() => SetRange(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
    /// <summary>
    /// Starts at day 1 of the previous month and ends one day before day 1 of the current month, so
    /// month length and the year change are handled by AddMonths and AddDays.
    /// </summary>
    [RelayCommand] private void LastMonth() { var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1); SetRange(first, first.AddMonths(1).AddDays(-1)); }
    /// <summary>
    /// A whole year is shown as monthly rows; if Monthly was false, setting it starts a second load
    /// after the one SetRange starts.
    /// </summary>
    [RelayCommand] private void ThisYear() { SetRange(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today); Monthly = true; }
    [RelayCommand] private void Last30() => SetRange(DateTime.Today.AddDays(-29), DateTime.Today);

    /// <summary>
    /// Changes both dates with a single reload: writing FromDate through its property would fire
    /// one load and ToDate another.
    /// </summary>
    private void SetRange(DateTime f, DateTime t)
    {
        // Writes the backing field so OnFromDateChanged does not run, then raises the change event
        // by hand so bindings still update.
        _fromDate = f;
        OnPropertyChanged(nameof(FromDate)); // tek yükleme: ToDate değişirse onun kancası, değişmezse burada
        // If ToDate already equals t its setter would not fire, so the load is started here;
        // otherwise the ToDate change handler starts it.
        if (ToDate == t) _ = LoadAsync(); else ToDate = t;
    }

    [RelayCommand] private Task Refresh() => LoadAsync();
    [RelayCommand] private void ToggleMonthly() => Monthly = !Monthly;
    [RelayCommand] private void ToggleByModel() => ByModel = !ByModel;
    /// <summary>
    /// A null parameter from the view is ignored, leaving the current tab selected.
    /// </summary>
    [RelayCommand] private void SelectTab(ReportTab? t) { if (t is not null) SelectedTab = t; }

    /// <summary>
    /// Loads only the selected tab's data; each case awaits the service, drops the result if it is
    /// stale, then replaces its collection and recomputes its totals.
    /// </summary>
    private async Task LoadAsync()
    {
        // A reversed range is fixed by moving ToDate up; that setter's change handler starts a
        // fresh load, so this call stops here.
        if (ToDate < FromDate) { ToDate = FromDate; return; }
        // After each await, seq differs from _loadSeq if another load began, and the older result
        // is dropped; the finally block clears IsBusy only for the newest load, so the busy flag
        // stays on while a later load runs.
        var seq = ++_loadSeq;
        try
        {
            IsBusy = true;
            // A single day shows one date; otherwise both dates are joined with an en dash, which
            // ExportCsv later replaces to build a file name.
            RangeLabel = FromDate.Date == ToDate.Date ? FromDate.ToString("dd.MM.yyyy") : $"{FromDate:dd.MM.yyyy} – {ToDate:dd.MM.yyyy}";

            switch (SelectedTab.Code)
            {
                case TabSummary:
                    var summary = await _reports.GetSummaryAsync(FromDate, ToDate);
                    var tickets = await _reports.GetTicketsAsync(FromDate, ToDate, 1000);
                    // Checked only after both awaits, so a stale summary and ticket list are
                    // dropped together and never mixed with a newer load.
                    if (seq != _loadSeq) return;
                    Summary = summary;
                    Tickets.Clear();
                    foreach (var t in tickets) Tickets.Add(t);
                    break;

                case TabPeriod:
                case TabPayments:
                    // Payments uses the same rows as the period tab; only BuildTable presents them
                    // differently.
                    var periods = await _reports.GetPeriodBreakdownAsync(FromDate, ToDate, Monthly);
                    if (seq != _loadSeq) return;
                    PeriodRows.Clear();
                    foreach (var p in periods) PeriodRows.Add(p);
                    // Footer totals are summed once here, so BuildTable reuses these properties
                    // instead of summing again.
                    PeriodRevenue = periods.Sum(r => r.Revenue);
                    PeriodCollected = periods.Sum(r => r.Collected);
                    PeriodProfit = periods.Sum(r => r.NetProfit);
                    PeriodCash = periods.Sum(r => r.Cash);
                    PeriodCard = periods.Sum(r => r.Card);
                    PeriodTransfer = periods.Sum(r => r.Transfer);
                    PeriodOther = periods.Sum(r => r.Other);
                    break;

                case TabDebtors:
                    // Reads customers rather than a report, with no date argument, which is why
                    // UsesDateRange excludes this tab.
                    var debtors = await _customers.ListAsync(null, 5000, true);
                    if (seq != _loadSeq) return;
                    Debtors.Clear();
                    foreach (var c in debtors) Debtors.Add(c);
                    // DebtorsTotal is the sum of Balance over the returned customers, and
                    // DebtorsCount is how many were returned.
                    DebtorsTotal = debtors.Sum(c => c.Balance);
                    DebtorsCount = debtors.Count;
                    break;

                case TabTechs:
                    var techs = await _reports.GetTechnicianPerformanceAsync(FromDate, ToDate);
                    if (seq != _loadSeq) return;
                    Techs.Clear();
                    foreach (var t in techs) Techs.Add(t);
                    break;

                case TabTopItems:
                    // Index 0 and any value other than 1 or 2 map to null, so no kind filter is
                    // passed and all item kinds are ranked.
                    ServiceItemKind? filter = TopKindIndex switch { 1 => ServiceItemKind.Part, 2 => ServiceItemKind.Labor, _ => null };
                    var top = await _reports.GetTopItemsAsync(FromDate, ToDate, filter, 100);
                    if (seq != _loadSeq) return;
                    TopItems.Clear();
                    foreach (var t in top) TopItems.Add(t);
                    break;

                case TabVehicles:
                    var veh = await _reports.GetVehicleDistributionAsync(FromDate, ToDate, ByModel);
                    if (seq != _loadSeq) return;
                    Vehicles.Clear();
                    foreach (var v in veh) Vehicles.Add(v);
                    break;

                case TabStock:
                    // Stock value takes no range; StockOutCount counts rows flagged OutOfStock,
                    // and StockItemCount counts all rows.
                    var stock = await _reports.GetStockValueAsync();
                    if (seq != _loadSeq) return;
                    Stock.Clear();
                    foreach (var r in stock) Stock.Add(r);
                    StockTotalValue = stock.Sum(r => r.Value);
                    StockOutCount = stock.Count(r => r.OutOfStock);
                    StockItemCount = stock.Count;
                    break;

                case TabPurchases:
                    var pur = await _reports.GetPurchasesAsync(FromDate, ToDate);
                    if (seq != _loadSeq) return;
                    Purchases.Clear();
                    foreach (var p in pur) Purchases.Add(p);
                    PurchasesTotal = pur.Sum(r => r.PayableTotal);
                    PurchasesTax = pur.Sum(r => r.TaxTotal);
                    // PurchasesCount is the total number of invoices across suppliers, not the
                    // number of supplier rows.
                    PurchasesCount = pur.Sum(r => r.InvoiceCount);
                    break;
            }
            // Reached only when the load finished and was not dropped, so an old error message
            // stays until a later load succeeds.
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            // Errors are logged and shown in StatusMessage instead of being thrown, since callers
            // discard the returned task.
            _logger.LogError(ex, "Rapor yüklenemedi");
            StatusMessage = "Yükleme hatası: " + ex.Message;
        }
        finally { if (seq == _loadSeq) IsBusy = false; }
    }

    /// <summary>
    /// Opens the editor for an existing ticket by its id, with no customer id.
    /// </summary>
    [RelayCommand]
    private void OpenTicket(ServiceTicket? t)
    { if (t is not null) _nav.NavigateTo(_editorFactory(t.Id, null)); }

    /// <summary>
    /// Passes only the customer id, so the editor gets no ticket id, only the customer.
    /// </summary>
    [RelayCommand]
    private void OpenCustomerTicket(Customer? c)
    { if (c is not null) _nav.NavigateTo(_editorFactory(null, c.Id)); }

    /// <summary>Ekrandaki sonucu (kolonlar + veri + toplam satırı) tablo olarak hazırlar.</summary>
    private (string title, List<PrintColumn> cols, List<string[]> rows, string[]? totals) BuildTable()
    {
        // Helpers shared by every case: money goes through TablePrinter.Money, and quantity shows
        // up to three decimals with no trailing zeros, so 2.500 prints as 2.5.
        var money = (decimal v) => TablePrinter.Money(v);
        var qty = (decimal v) => v.ToString("0.###");
        // Every case that has cost columns adds the matching cell to each row and the totals row
        // only when this flag is set, so cell counts always equal column counts.
        var cost = CanViewCost;
        var cols = new List<PrintColumn>();
        var rows = new List<string[]>();
        string[]? tot = null;
        string title;

        switch (SelectedTab.Code)
        {
            case TabPayments:
                title = "TAHSİLAT RAPORU (yöntem bazında)";
                cols.AddRange(new[]
                {
                    new PrintColumn("Dönem", 110, TextAlignment.Left, false), new PrintColumn("Nakit ₺", 1, TextAlignment.Right, true),
                    new PrintColumn("Kart ₺", 1, TextAlignment.Right, true), new PrintColumn("Havale ₺", 1, TextAlignment.Right, true),
                    new PrintColumn("Diğer ₺", 1, TextAlignment.Right, true),
                    new PrintColumn("Toplam ₺", 1, TextAlignment.Right, true),
                });
                // Periods with nothing collected are left out of the payments table, while the
                // totals row still uses the sums of all periods.
                foreach (var r in PeriodRows.Where(r => r.Collected != 0))
                    rows.Add(new[] { r.PeriodLabel, money(r.Cash), money(r.Card), money(r.Transfer), money(r.Other), money(r.Collected) });
                tot = new[] { "TOPLAM", money(PeriodCash), money(PeriodCard), money(PeriodTransfer), money(PeriodOther), money(PeriodCollected) };
                break;

            case TabVehicles:
                title = ByModel ? "MARKA / MODEL DAĞILIMI" : "MARKA DAĞILIMI";
                cols.AddRange(new[]
                {
                    new PrintColumn("Araç", 0, TextAlignment.Left, true), new PrintColumn("Fiş", 60, TextAlignment.Right, false),
                    new PrintColumn("Pay %", 60, TextAlignment.Right, false), new PrintColumn("Ciro ₺", 110, TextAlignment.Right, false),
                });
                {
                    // Share is each vehicle's ticket count over the total: 3 of 12 tickets prints
                    // 25.0; with zero tickets every share prints 0 to avoid dividing by zero.
                    int totalTickets = Vehicles.Sum(v => v.TicketCount);
                    foreach (var v in Vehicles)
                        rows.Add(new[] { v.Label, v.TicketCount.ToString(),
                            totalTickets > 0 ? (100d * v.TicketCount / totalTickets).ToString("0.0") : "0", money(v.Revenue) });
                    tot = new[] { "TOPLAM", totalTickets.ToString(), "100", money(Vehicles.Sum(v => v.Revenue)) };
                }
                break;

            case TabTechs:
                title = "USTA PERFORMANSI";
                cols.AddRange(new[]
                {
                    new PrintColumn("Usta", 0, TextAlignment.Left, true), new PrintColumn("Fiş", 50, TextAlignment.Right, false),
                    new PrintColumn("Teslim", 55, TextAlignment.Right, false),
                    new PrintColumn("İşçilik ₺", 1, TextAlignment.Right, true), new PrintColumn("Parça ₺", 1, TextAlignment.Right, true),
                    new PrintColumn("Ciro ₺", 1, TextAlignment.Right, true),
                });
                // Net profit is shown only with cost permission; both the row and totals loops
                // test the same flag.
                if (cost) cols.Add(new PrintColumn("Net Kâr ₺", 1, TextAlignment.Right, true));
                foreach (var t in Techs)
                {
                    var row = new List<string> { t.UserName, t.TicketCount.ToString(), t.DeliveredCount.ToString(),
                        money(t.LaborTotal), money(t.PartsTotal), money(t.Revenue) };
                    if (cost) row.Add(money(t.NetProfit));
                    rows.Add(row.ToArray());
                }
                {
                    var totalsRow = new List<string> { "TOPLAM", Techs.Sum(r => r.TicketCount).ToString(),
                        Techs.Sum(r => r.DeliveredCount).ToString(), money(Techs.Sum(r => r.LaborTotal)),
                        money(Techs.Sum(r => r.PartsTotal)), money(Techs.Sum(r => r.Revenue)) };
                    if (cost) totalsRow.Add(money(Techs.Sum(r => r.NetProfit)));
                    tot = totalsRow.ToArray();
                }
                break;

            case TabStock:
                title = "STOK DEĞERİ";
                cols.AddRange(new[]
                {
                    new PrintColumn("Parça", 0, TextAlignment.Left, true), new PrintColumn("Kod", 90, TextAlignment.Left, false),
                    new PrintColumn("Eldeki", 70, TextAlignment.Right, false),
                });
                // Cost and value columns sit between on-hand and sale price, so the row and totals
                // code below must add cells in that same order.
                if (cost) cols.AddRange(new[] { new PrintColumn("Maliyet ₺", 90, TextAlignment.Right, false), new PrintColumn("Değer ₺", 100, TextAlignment.Right, false) });
                cols.Add(new PrintColumn("Satış ₺", 90, TextAlignment.Right, false));
                foreach (var r in Stock)
                {
                    var row = new List<string> { r.Name, r.Code ?? "", qty(r.OnHand) };
                    if (cost) { row.Add(money(r.UnitCost)); row.Add(money(r.Value)); }
                    row.Add(money(r.UnitPrice));
                    rows.Add(row.ToArray());
                }
                {
                    // The label cell carries the item and out-of-stock counts; the blank cells pad
                    // the row so the value total lands under the value column.
                    var totalsRow = new List<string> { $"TOPLAM ({StockItemCount} parça, {StockOutCount} stokta yok)", "", "" };
                    if (cost) { totalsRow.Add(""); totalsRow.Add(money(StockTotalValue)); }
                    totalsRow.Add("");
                    tot = totalsRow.ToArray();
                }
                break;

            case TabPeriod:
                title = Monthly ? "AYLIK KIRILIM" : "GÜNLÜK KIRILIM";
                cols.AddRange(new[]
                {
                    new PrintColumn("Dönem", 110, TextAlignment.Left, false), new PrintColumn("Fiş", 50, TextAlignment.Right, false),
                    new PrintColumn("Teslim", 55, TextAlignment.Right, false),
                    new PrintColumn("Ciro ₺", 1, TextAlignment.Right, true), new PrintColumn("KDV ₺", 1, TextAlignment.Right, true),
                });
                // With cost the period table has 8 columns, so printing turns landscape; without
                // it there are 6 and the page stays portrait.
                if (cost) cols.AddRange(new[] { new PrintColumn("Maliyet ₺", 1, TextAlignment.Right, true), new PrintColumn("Net Kâr ₺", 1, TextAlignment.Right, true) });
                cols.Add(new PrintColumn("Tahsilat ₺", 1, TextAlignment.Right, true));
                foreach (var r in PeriodRows)
                {
                    var row = new List<string> { r.PeriodLabel, r.TicketCount.ToString(), r.DeliveredCount.ToString(),
                        money(r.Revenue), money(r.VatTotal) };
                    if (cost) { row.Add(money(r.CostTotal)); row.Add(money(r.NetProfit)); }
                    row.Add(money(r.Collected));
                    rows.Add(row.ToArray());
                }
                {
                    // Revenue, profit and collected totals reuse the sums made in LoadAsync, while
                    // ticket, delivered, VAT and cost totals are summed here.
                    var totalsRow = new List<string> { "TOPLAM", PeriodRows.Sum(r => r.TicketCount).ToString(),
                        PeriodRows.Sum(r => r.DeliveredCount).ToString(), money(PeriodRevenue),
                        money(PeriodRows.Sum(r => r.VatTotal)) };
                    if (cost) { totalsRow.Add(money(PeriodRows.Sum(r => r.CostTotal))); totalsRow.Add(money(PeriodProfit)); }
                    totalsRow.Add(money(PeriodCollected));
                    tot = totalsRow.ToArray();
                }
                break;

            case TabDebtors:
                title = "BORÇLU MÜŞTERİLER";
                cols.AddRange(new[]
                {
                    new PrintColumn("Müşteri", 0, TextAlignment.Left, true), new PrintColumn("Telefon", 110, TextAlignment.Left, false),
                    new PrintColumn("Son plaka", 90, TextAlignment.Left, false),
                    new PrintColumn("Son işlem", 80, TextAlignment.Left, false), new PrintColumn("Fiş", 40, TextAlignment.Right, false),
                    new PrintColumn("Bakiye ₺", 100, TextAlignment.Right, false),
                });
                // A company title, when present, is appended to the name with a middle dot; a
                // missing last plate or last ticket date becomes an empty cell.
                foreach (var c in Debtors)
                    rows.Add(new[] { c.Name + (string.IsNullOrWhiteSpace(c.CompanyTitle) ? "" : " · " + c.CompanyTitle),
                        c.DisplayPhone, c.LastPlate ?? "", c.LastTicketAt?.ToLocalTime().ToString("dd.MM.yyyy") ?? "",
                        c.TicketCount.ToString(), money(c.Balance) });
                tot = new[] { $"TOPLAM ({DebtorsCount} müşteri)", "", "", "", "", money(DebtorsTotal) };
                break;

            case TabTopItems:
                // Title follows TopKindIndex with the same mapping as the LoadAsync filter, so the
                // printed heading matches the loaded kind.
                title = "EN ÇOK SATILAN " + (TopKindIndex == 1 ? "PARÇALAR" : TopKindIndex == 2 ? "İŞÇİLİKLER" : "KALEMLER");
                cols.AddRange(new[]
                {
                    new PrintColumn("Kalem", 0, TextAlignment.Left, true), new PrintColumn("Tür", 60, TextAlignment.Left, false),
                    new PrintColumn("Fiş", 50, TextAlignment.Right, false),
                    new PrintColumn("Adet", 60, TextAlignment.Right, false), new PrintColumn("Tutar ₺", 100, TextAlignment.Right, false),
                });
                if (cost) cols.Add(new PrintColumn("Kâr ₺", 100, TextAlignment.Right, false));
                foreach (var t in TopItems)
                {
                    var row = new List<string> { t.Description, t.KindLabel, t.TicketCount.ToString(), qty(t.Quantity), money(t.Total) };
                    if (cost) row.Add(money(t.Profit));
                    rows.Add(row.ToArray());
                }
                {
                    var totalsRow = new List<string> { "TOPLAM", "", "", qty(TopItems.Sum(r => r.Quantity)), money(TopItems.Sum(r => r.Total)) };
                    if (cost) totalsRow.Add(money(TopItems.Sum(r => r.Profit)));
                    tot = totalsRow.ToArray();
                }
                break;

            case TabPurchases:
                title = "e-FATURA ALIŞLARI (tedarikçi bazında)";
                cols.AddRange(new[]
                {
                    new PrintColumn("Tedarikçi", 0, TextAlignment.Left, true), new PrintColumn("VKN", 100, TextAlignment.Left, false),
                    new PrintColumn("Fatura", 55, TextAlignment.Right, false), new PrintColumn("Son fatura", 80, TextAlignment.Left, false),
                    new PrintColumn("KDV ₺", 95, TextAlignment.Right, false), new PrintColumn("Toplam ₺", 105, TextAlignment.Right, false),
                });
                // Supplier rows come from the loaded purchase report; a missing tax number or last
                // issue date prints as an empty cell.
                foreach (var p in Purchases)
                    rows.Add(new[] { p.SupplierName, p.SupplierTaxNo ?? "", p.InvoiceCount.ToString(),
                        p.LastIssueDate?.ToString("dd.MM.yyyy") ?? "", money(p.TaxTotal), money(p.PayableTotal) });
                tot = new[] { "TOPLAM", "", PurchasesCount.ToString(), "", money(PurchasesTax), money(PurchasesTotal) };
                break;

            // Every code not matched above, in practice the summary tab, prints the loaded ticket
            // list.
            default: // Özet → fiş listesi
                title = "İŞ EMİRLERİ";
                cols.AddRange(new[]
                {
                    new PrintColumn("No", 50, TextAlignment.Left, false), new PrintColumn("Tarih", 75, TextAlignment.Left, false),
                    new PrintColumn("Plaka", 85, TextAlignment.Left, false),
                    new PrintColumn("Müşteri · Araç", 0, TextAlignment.Left, true), new PrintColumn("Durum", 80, TextAlignment.Left, false),
                    new PrintColumn("Toplam ₺", 90, TextAlignment.Right, false), new PrintColumn("Ödenen ₺", 90, TextAlignment.Right, false),
                    new PrintColumn("Kalan ₺", 90, TextAlignment.Right, false),
                });
                // Trimming spaces and dots from both ends keeps the customer and vehicle cell tidy
                // when the name or brand and model are empty.
                foreach (var t in Tickets)
                    rows.Add(new[] { "#" + t.ServiceNo, t.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy"), t.Plate,
                        $"{t.CustomerName} · {t.Brand} {t.Model}".Trim(' ', '·'), StripEmoji(ServiceStatusOption.LabelOf(t.Status)),
                        money(t.Total), money(t.PaidAmount), money(t.RemainingAmount) });
                // Ticket totals are summed from the loaded list, which LoadAsync requested with a
                // limit of 1000.
                tot = new[] { $"TOPLAM ({Tickets.Count} fiş)", "", "", "", "",
                    money(Tickets.Sum(t => t.Total)), money(Tickets.Sum(t => t.PaidAmount)), money(Tickets.Sum(t => t.RemainingAmount)) };
                break;
        }
        return (title, cols, rows, tot);
    }

    /// <summary>
    /// Keeps characters below U+2000, letters, digits and spaces; emoji are surrogate pairs above
    /// that range and not letters, so they are dropped, while letters such as accented ones stay.
    /// </summary>
    private static string StripEmoji(string s) => new string(s.Where(c => c < 0x2000 || char.IsLetterOrDigit(c) || c == ' ').ToArray()).Trim();

    [RelayCommand]
    private void ExportCsv()
    {
        try
        {
            // Uses the data already loaded for the current tab; nothing is queried again for
            // export.
            var (title, cols, rows, tot) = BuildTable();
            var all = new List<IReadOnlyList<string>>(rows.Select(r => (IReadOnlyList<string>)r));
            if (tot is not null) all.Add(tot);
            // The file name is the title plus the range with the en dash turned into an
            // underscore, or today's date for tabs without a range.
            var path = Helpers.CsvExport.Save(title + (UsesDateRange ? " " + RangeLabel.Replace(" – ", "_") : " " + DateTime.Today.ToString("dd.MM.yyyy")),
                cols.Select(c => c.Header).ToList(), all);
            // A null path leaves the status empty instead of showing a saved message.
            StatusMessage = path is null ? "" : "✓ CSV kaydedildi: " + path;
        }
        catch (Exception ex) { _logger.LogError(ex, "CSV"); StatusMessage = "CSV hatası: " + ex.Message; }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        try
        {
            var (title, cols, rows, tot) = BuildTable();
            // Settings are read when printing, so a changed business name or printer name takes
            // effect without reopening the screen.
            var settings = await _settings.GetAllAsync();
            // Returns null for a missing key, so the business name and printer name are simply not
            // given to the printer when unset.
            string? S(string k) => settings.TryGetValue(k, out var v) ? v : null;
            // Tables with seven or more columns print in landscape, for example the eight-column
            // ticket list.
            var doc = new TablePrinter.Doc
            {
                BusinessName = S("Business.Name"),
                Title = title,
                Subtitle = UsesDateRange ? "Dönem: " + RangeLabel : null,
                TotalsRow = tot,
                Landscape = cols.Count >= 7,
            };
            doc.Columns.AddRange(cols);
            doc.Rows.AddRange(rows);
            // The success message is shown only when Print returns true; otherwise the status is
            // left as it was.
            if (TablePrinter.Print(doc, S("Print.A4PrinterName"), title))
                StatusMessage = "✓ Rapor yazdırıldı";
        }
        catch (Exception ex) { _logger.LogError(ex, "Rapor yazdırma"); StatusMessage = "Yazdırma hatası: " + ex.Message; }
    }
}
