/*
 * Shows one customer's account, and from it staff take payments, print a statement, issue invoices
 * or open tickets. The constructor hooks LoadAsync to Loaded; LoadAsync refetches the customer,
 * caches ticket and payment rows and fills the totals. Collect_Click and IssueInvoice_Click set
 * Changed and call LoadAsync again. Print_Click builds its statement only from the cached rows, so
 * it reflects the last successful load. Opening a ticket or starting a new one first closes this
 * dialog with DialogResult false, then hands control back through the callbacks.
 */
using System.Windows;
using System.Windows.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Services.Printing;
using ZalbeTix.Core.Services;


namespace ZalbeTix.WPF.Views.Dialogs;

public partial class CustomerDetailDialog : DialogBase
{
    /// <summary>
    /// Not readonly because LoadAsync replaces it with a freshly fetched copy.
    /// </summary>
    private Customer _c;
    private readonly ICustomerService _customers;
    private readonly IServiceTicketService _tickets;
    private readonly IAppSettingsService _settings;
    private readonly Action<int?> _openTicket;
    private readonly IInvoiceFlow _invoiceFlow;

    /// <summary>Bu müşteri için yeni fiş açma isteği.</summary>
    public Action OpenNew { get; set; } = null!;

    /// <summary>Bu karttan izinli kullanıcı fatura kesmeyi görür.</summary>
    public bool CanIssueInvoice => _invoiceFlow.CanIssue;

    /// <summary>Bu pencerede fatura kesildi mi (kart yenilensin diye).</summary>
    public bool Changed { get; private set; }

    public CustomerDetailDialog(Customer c, ICustomerService customers,
        IServiceTicketService tickets, IAppSettingsService settings,
        IInvoiceFlow invoiceFlow,
        Action<int?> openTicket)
    {
        InitializeComponent();
        _c = c; _customers = customers; _tickets = tickets; _settings = settings; _invoiceFlow = invoiceFlow; _openTicket = openTicket;
        // The collect button is shown only to users holding the TakePayment permission.
        CollectBtn.Visibility = CurrentSession.HasPermission(PermissionCodes.TakePayment)
            ? Visibility.Visible : Visibility.Collapsed;
        // LoadAsync catches its own exceptions, so this async handler does not throw into the
        // dispatcher.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// These start empty and are replaced on each load; Print_Click reads them, so printing before
    /// a load yields an empty statement.
    /// </summary>
    private IReadOnlyList<ServiceTicket> _ticketRows = Array.Empty<ServiceTicket>();
    private IReadOnlyList<ServiceTicketPayment> _payRows = Array.Empty<ServiceTicketPayment>();

    private async Task LoadAsync()
    {
        // If the refetch returns null, the customer passed in is kept.
        try
        {
            // Güncel bakiye (taze çek)
            _c = await _customers.GetByIdAsync(_c.Id) ?? _c;
            NameText.Text = "👤 " + _c.Name + (string.IsNullOrWhiteSpace(_c.CompanyTitle) ? "" : "  ·  " + _c.CompanyTitle);
            // Blank fields are dropped before joining, so no doubled separators appear.
            SubText.Text = string.Join("  ·  ", new[] { _c.DisplayPhone, _c.TaxNo, _c.Email, _c.Address }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            _ticketRows = await _tickets.GetByCustomerAsync(_c.Id, 300);
            _payRows = await _tickets.GetPaymentsByCustomerAsync(_c.Id, 300);
            TicketList.ItemsSource = _ticketRows;
            PaymentList.ItemsSource = _payRows;

            // Billed and paid are summed from the loaded rows, while the balance comes from the
            // customer record, so the three are not computed from each other. Cancelled tickets
            // are excluded, e.g. tickets of 500 and a cancelled 300 bill 500.
            var billed = _ticketRows.Where(t => t.Status != ServiceStatus.Cancelled).Sum(t => t.Total);
            var paid = _payRows.Where(p => !p.IsVoid).Sum(p => p.Amount);
            TicketCountText.Text = _ticketRows.Count.ToString();
            BilledText.Text = $"{billed:#,##0.00} ₺";
            PaidText.Text = $"{paid:#,##0.00} ₺";
            BalanceText.Text = $"{_c.Balance:#,##0.00} ₺";
            // Shows a dash when the customer has no last-ticket time.
            LastText.Text = _c.LastTicketAt?.ToLocalTime().ToString("dd.MM.yyyy") ?? "—";
            CollectBtn.IsEnabled = _c.HasDebt;
        }
        catch (Exception ex) { MsgText.Text = "Yükleme hatası: " + ex.Message; }
    }

    private async void Collect_Click(object sender, RoutedEventArgs e)
    {
        // The button is already disabled without debt; this repeats the check at click time.
        if (!_c.HasDebt) { MsgText.Text = "Açık borç yok."; return; }
        var dlg = new PaymentDialog(_c.Balance);
        // Cancelling the payment dialog or entering zero or less does nothing.
        if (dlg.ShowDialog() != true || dlg.Amount <= 0) return;
        try
        {
            var r = await _tickets.AddCustomerPaymentAsync(_c.Id, dlg.Amount, dlg.Method, dlg.Note, CurrentSession.UserIdOrNull);
            // Each returned entry is one ticket the payment was applied to, e.g. "#12 150 ₺, #15
            // 50 ₺".
            MsgText.Text = $"✓ {dlg.Amount:#,##0.##} ₺ tahsil edildi → " + string.Join(", ", r.Select(p => $"#{p.ServiceNo} {p.Amount:#,##0.##} ₺"));
            Changed = true; // Müşteriler kartının tekrar yüklenmesi için işaretle
            // Reloading refreshes the balance and the button state after the payment.
            await LoadAsync();
        }
        catch (Exception ex) { MsgText.Text = "Tahsilat hatası: " + ex.Message; }
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var all = await _settings.GetAllAsync();
            // Returns null when a setting key is absent.
            static string? Setting(IReadOnlyDictionary<string, string> m, string k) => m.TryGetValue(k, out var v) ? v : null;
            var doc = new TablePrinter.Doc
            {
                BusinessName = Setting(all, "Business.Name"),
                Title = "CARİ EKSTRE — " + _c.Name,
                Subtitle = string.Join("  ·  ", new[] { _c.CompanyTitle, _c.DisplayPhone,
                    string.IsNullOrWhiteSpace(_c.TaxNo) ? null : "VKN/TCKN " + _c.TaxNo, _c.Address }.Where(s => !string.IsNullOrWhiteSpace(s))),
                Footer = Setting(all, "Print.FooterNote")
            };
            doc.Columns.Add(new PrintColumn("Tarih", 80));
            doc.Columns.Add(new PrintColumn("Belge", 70));
            doc.Columns.Add(new PrintColumn("Açıklama", 0, TextAlignment.Left, true));
            doc.Columns.Add(new PrintColumn("Borç ₺", 95, TextAlignment.Right));
            doc.Columns.Add(new PrintColumn("Alacak ₺", 95, TextAlignment.Right));
            doc.Columns.Add(new PrintColumn("Bakiye ₺", 100, TextAlignment.Right));

            // Tarih sırasıyla birleştir (önce fişler, sonra tahsilatlar — küçük dalgalanma önemli değil)
            var movs = new List<(DateTime T, string Doc, string Desc, decimal Debit, decimal Credit)>();
            foreach (var t in _ticketRows.Where(t => t.Status != ServiceStatus.Cancelled))
                movs.Add((t.CreatedAt, $"#{t.ServiceNo}", $"{t.Plate} {t.Brand} {t.Model} · {t.ItemsSummary}".Trim(), t.Total, 0m));
            // The document column is the first word of the ticket label. The description keeps the
            // method label after its first space; with no space, IndexOf gives -1, so the whole
            // label is used.
            foreach (var p in _payRows.Where(p => !p.IsVoid))
                movs.Add((p.CreatedAt, p.TicketLabel.Split(' ')[0], "Tahsilat " + p.MethodLabel.Substring(p.MethodLabel.IndexOf(' ') + 1) + (string.IsNullOrWhiteSpace(p.Note) ? "" : " · " + p.Note), 0m, p.Amount));
            // The running balance starts at zero over the listed rows only, e.g. ticket 1000 then
            // payment 400 gives 1000, then 600.
            decimal running = 0m;
            foreach (var m in movs.OrderBy(m => m.T))
            {
                running += m.Debit - m.Credit;
                doc.Rows.Add(new[] { m.T.ToLocalTime().ToString("dd.MM.yyyy"), m.Doc, m.Desc,
                    m.Debit > 0 ? TablePrinter.Money(m.Debit) : "", m.Credit > 0 ? TablePrinter.Money(m.Credit) : "", TablePrinter.Money(running) });
            }
            doc.TotalsRow = new[] { "", "", "TOPLAM", TablePrinter.Money(movs.Sum(m => m.Debit)), TablePrinter.Money(movs.Sum(m => m.Credit)), TablePrinter.Money(running) };
            // The confirmation appears only when Print reports success.
            if (TablePrinter.Print(doc, Setting(all, "Print.A4PrinterName"), "Ekstre " + _c.Name)) MsgText.Text = "✓ Ekstre yazdırıldı";
        }
        catch (Exception ex) { MsgText.Text = "Yazdırma hatası: " + ex.Message; }
    }

    /// <summary>
    /// Closes this dialog before invoking, so the new ticket opens after it.
    /// </summary>
    private void NewTicket_Click(object sender, RoutedEventArgs e) { DialogResult = false; OpenNew?.Invoke(); }

    private async void IssueInvoice_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the ticket row it belongs to.
        if (sender is not FrameworkElement fe || fe.Tag is not ServiceTicket t) return;
        // The reload happens only when an invoice was actually issued.
        if (await _invoiceFlow.IssueForTicketAsync(t.Id)) { Changed = true; await LoadAsync(); }
    }

    private void TicketList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when the double-click leaves no ticket selected.
        if (TicketList.SelectedItem is ServiceTicket t) { DialogResult = false; _openTicket(t.Id); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
