/*
 * Shows one supplier's account: it reloads the supplier, fills the header totals and builds ledger
 * rows with a running balance from up to 500 transactions. The invoice, return, payment and void
 * handlers each open an input or confirm dialog, call the supplier service, set Changed and reload
 * so that the totals and balances are recomputed. Printing reuses the transactions cached by the
 * last load, so a statement matches what the screen last showed. Closing returns Changed as the
 * dialog result so the caller knows whether to refresh.
 */
using System.Windows;
using System.Windows.Controls;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.WPF.Services.Printing;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.Views.Dialogs;

public partial class SupplierDetailDialog : DialogBase
{
    /// <summary>
    /// Not readonly because LoadAsync swaps in the freshly fetched supplier, which keeps the header
    /// and the printed footer current after each change.
    /// </summary>
    private Supplier _s;
    private readonly ISupplierService        _suppliers;
    private readonly IAppSettingsService     _settings;
    public bool Changed { get; private set; }

    /// <summary>
    /// Filled by LoadAsync and read by Print_Click; it starts empty so printing before the first
    /// load yields a statement with no rows.
    /// </summary>
    private IReadOnlyList<SupplierTransaction> _rows = Array.Empty<SupplierTransaction>();

    public SupplierDetailDialog(Supplier s, ISupplierService suppliers, IAppSettingsService settings)
    {
        InitializeComponent();
        _s = s; _suppliers = suppliers; _settings = settings;
        // The same permission decides the CanVoid flag in LoadAsync, so users without it see
        // neither the entry buttons nor a void action.
        bool canManage = Services.CurrentSession.HasPermission(PermissionCodes.ManageSuppliers);
        InvBtn.Visibility = RetBtn.Visibility = PayBtn.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        // Loading waits until the window is shown; LoadAsync catches its own exceptions, so this
        // async lambda never throws into the dispatcher.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var fresh = await _suppliers.GetByIdAsync(_s.Id);
            // If the service returns null, the supplier passed in stays in use rather than
            // clearing the dialog.
            if (fresh != null) _s = fresh;
            NameText.Text = $"🏭 {_s.Name}";
            SubText.Text = string.Join("  ·  ", new[] { _s.DisplayTax, _s.TaxOffice, _s.Phone, _s.Email, _s.Address }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            _rows = await _suppliers.GetTransactionsAsync(_s.Id, 500);
            InvText.Text  = $"{_s.InvoiceTotal:#,##0.00} ₺";
            PaidText.Text = $"{_s.PaidTotal:#,##0.00} ₺";
            BalText.Text  = $"{_s.Balance:#,##0.00} ₺";
            CntText.Text  = _s.InvoiceCount.ToString();

            bool canManage = Services.CurrentSession.HasPermission(PermissionCodes.ManageSuppliers);
            decimal running = 0;
            var rows = new List<Row>();
            foreach (var t in _rows.Reverse())
            {
                // Debits raise the balance and credits lower it, while voided entries leave it
                // unchanged; for example, an invoice of 1000 followed by a payment of 400 shows
                // 1000 and then 600.
                if (!t.IsVoid) running += t.IsDebit ? t.Amount : -t.Amount;
                string desc = string.Join("  ", new[]
                { t.Kind == ZalbeTix.Core.Entities.SupplierTxKind.Payment ? t.MethodLabel : null, t.Note, t.CreatedByUserName }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
                // A voided row shows blank amounts and "iptal" in place of a balance, and only a
                // non-void row seen by a permitted user gets CanVoid.
                rows.Add(new Row(t,
                    t.DocDate.ToString("dd.MM.yyyy"), t.KindLabel, t.DocNo ?? "", desc,
                    t.IsDebit && !t.IsVoid ? $"{t.Amount:#,##0.00}" : "",
                    !t.IsDebit && !t.IsVoid ? $"{t.Amount:#,##0.00}" : "",
                    t.IsVoid ? "iptal" : $"{running:#,##0.00}",
                    t.IsVoid, canManage && !t.IsVoid));
            }
            rows.Reverse();
            List.ItemsSource = rows;
        }
        catch (Exception ex) { MsgText.Text = "Yükleme hatası: " + ex.Message; }
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        // The payment is prefilled with the balance floored at zero, so an overpaid balance of -50
        // offers 0.
        var dlg = new PaymentDialog(Math.Max(_s.Balance, 0m)) { Title = "Tedarikçiye Ödeme", Owner = this };
        // A cancelled dialog or an amount of zero or less returns without calling the service.
        if (dlg.ShowDialog() != true || dlg.Amount <= 0) return;
        try
        {
            await _suppliers.AddPaymentAsync(_s.Id, dlg.Amount, dlg.Method, dlg.Note,
                Services.CurrentSession.UserIdOrNull);
            Changed = true; MsgText.Text = $"✓ {dlg.Amount:#,##0.00} ₺ ödeme kaydedildi";
            await LoadAsync();
        }
        catch (Exception ex) { MsgText.Text = "Ödeme hatası: " + ex.Message; }
    }

    private async void AddInvoice_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SupplierTxDialog("🧾 Alış Faturası (borç)", "Fatura no") { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
            await _suppliers.AddInvoiceAsync(_s.Id, dlg.Amount, dlg.DocNo, null, dlg.Date, dlg.Note,
                Services.CurrentSession.UserIdOrNull);
            Changed = true; MsgText.Text = $"✓ Fatura {dlg.Amount:#,##0.00} ₺ kaydedildi";
            await LoadAsync();
        }
        catch (Exception ex) { MsgText.Text = "Kayıt hatası: " + ex.Message; }
    }

    private async void AddReturn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SupplierTxDialog("↩ İade / Fiyat Farkı (borç azalır)", "İade belge no") { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
            await _suppliers.AddReturnAsync(_s.Id, dlg.Amount, dlg.DocNo, dlg.Note,
                Services.CurrentSession.UserIdOrNull, dlg.Date);
            Changed = true; MsgText.Text = $"✓ İade {dlg.Amount:#,##0.00} ₺ kaydedildi";
            await LoadAsync();
        }
        catch (Exception ex) { MsgText.Text = "Kayıt hatası: " + ex.Message; }
    }

    private async void Void_Click(object sender, RoutedEventArgs e)
    {
        // The void button's Tag carries its Row; anything else in Tag makes the click a no-op.
        var row = (sender as FrameworkElement)?.Tag as Row;
        if (row == null) return;
        if (!MessageDialog.Confirm("Hareketi İptal Et",
            $"{row.Kind} · {row.Date} · {row.Tx.Amount:#,##0.00} ₺ iptal edilsin mi? (bakiye yeniden hesaplanır)",
            "İptal Et", danger: true)) return;
        try
        {
            await _suppliers.VoidTransactionAsync(row.Tx.Id, Services.CurrentSession.UserIdOrNull);
            // Reloading recomputes every running balance and the header totals without the voided
            // entry.
            Changed = true; await LoadAsync();
        }
        catch (Exception ex) { MsgText.Text = "İptal hatası: " + ex.Message; }
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var all = await _settings.GetAllAsync();
            // Returns null for a missing setting key, so the business name and the printer name
            // may both be null.
            string? Setting(string k) => all.TryGetValue(k, out var v) ? v : null;
            var doc = new TablePrinter.Doc
            {
                Title        = "TEDARİKÇİ EKSTRESİ",
                Subtitle     = _s.Name + (string.IsNullOrWhiteSpace(_s.TaxNo) ? "" : "  ·  VKN " + _s.TaxNo),
                BusinessName = Setting("Business.Name"),
                Footer       = $"Borcumuz: {_s.Balance:#,##0.00} ₺",
            };
            doc.Columns.Add(new PrintColumn("Tarih",     70,  widthIsStar: false));
            doc.Columns.Add(new PrintColumn("Tür",       60,  widthIsStar: false));
            doc.Columns.Add(new PrintColumn("Belge no", 110,  widthIsStar: false));
            doc.Columns.Add(new PrintColumn("Açıklama",   1,  widthIsStar: true));
            doc.Columns.Add(new PrintColumn("Borç",      80,  widthIsStar: false, alignment: System.Windows.TextAlignment.Right));
            doc.Columns.Add(new PrintColumn("Ödeme",     80,  widthIsStar: false, alignment: System.Windows.TextAlignment.Right));
            doc.Columns.Add(new PrintColumn("Bakiye",    90,  widthIsStar: false, alignment: System.Windows.TextAlignment.Right));

            decimal running = 0, tDebit = 0, tCredit = 0;
            // Unlike the screen, the printout leaves voided entries out entirely instead of
            // listing them as "iptal".
            foreach (var t in _rows.Reverse().Where(t => !t.IsVoid)) // kronolojik (running balance)
            {
                running += t.IsDebit ? t.Amount : -t.Amount;
                if (t.IsDebit) tDebit += t.Amount; else tCredit += t.Amount;
                string desc = string.Join(" ", new[]
                { t.Kind == ZalbeTix.Core.Entities.SupplierTxKind.Payment ? t.MethodLabel : null, t.Note }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
                doc.Rows.Add(new[]
                {
                    t.DocDate.ToString("dd.MM.yyyy"),
                    t.KindLabel.Length > 2 ? t.KindLabel[2..].Trim() : t.KindLabel,
                    t.DocNo ?? "",
                    desc,
                    t.IsDebit ? TablePrinter.Money(t.Amount) : "",
                    !t.IsDebit ? TablePrinter.Money(t.Amount) : "",
                    TablePrinter.Money(running),
                });
            }
            // The balance column of the totals equals total debit minus total credit: debits of
            // 1000 and payments of 400 give 600.
            doc.TotalsRow = new[] { "", "", "", "TOPLAM", TablePrinter.Money(tDebit), TablePrinter.Money(tCredit), TablePrinter.Money(running) };
            // The success message appears only when Print returns true; a false return leaves the
            // status text as it was.
            if (TablePrinter.Print(doc, Setting("Print.A4PrinterName"), "Ekstre " + _s.Name))
                MsgText.Text = "✓ Ekstre yazdırıldı";
        }
        catch (Exception ex) { MsgText.Text = "Yazdırma hatası: " + ex.Message; }
    }

    /// <summary>
    /// Setting DialogResult closes the window, returning true only if some entry was recorded or
    /// voided.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = Changed;

    /// <summary>
    /// One display line of the ledger; Tx keeps the source transaction for voiding, and the string
    /// fields are preformatted for binding.
    /// </summary>
    private sealed record Row(SupplierTransaction Tx, string Date, string Kind, string DocNo, string Desc,
                              string Debit, string Credit, string Running, bool IsVoid, bool CanVoid);
}
