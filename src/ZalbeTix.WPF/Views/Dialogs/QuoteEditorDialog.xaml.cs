/*
 * Edits a Quote in place in a modal window. The constructor copies the quote's fields into the
 * controls and wraps each item in a QuoteLine bound to the list. Apply validates the controls and
 * copies them back before any save or preview. Totals are for display only: Recalc rebuilds them
 * from the lines and the discount and VAT inputs, but does nothing until the Loaded handler has
 * applied the stored defaults and set _ready. SaveCoreAsync creates or updates the record and
 * reloads it into Saved, and Saved and PrintRequested are readable once DialogResult closes the
 * window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Views.Dialogs;

public partial class QuoteEditorDialog : DialogBase
{
    private readonly IQuoteService _quotes;
    private readonly ICustomerService _customers;
    private readonly ICatalogService _catalog;
    private readonly IServiceTicketService _tickets;
    private readonly IAppSettingsService _settings;
    /// <summary>
    /// The entity being edited; picking a customer, clearing it and Apply all write into it
    /// directly rather than into a copy.
    /// </summary>
    private readonly Quote _q;
    /// <summary>
    /// One QuoteLine per item, bound to the Lines list; Apply turns it back into _q.Items in the
    /// same order.
    /// </summary>
    private readonly ObservableCollection<QuoteLine> _lines = new();
    /// <summary>
    /// False until the Loaded handler finishes, so Recalc ignores the TextChanged and Checked
    /// events raised while the constructor fills the discount, VAT and rate boxes.
    /// </summary>
    private bool _ready;

    /// <summary>Kayıt başarıyla gerçekleşince dönen (yeni kayıtta Id dolu, QuoteNo sunucuda üretilmiş olur).</summary>
    public Quote? Saved { get; private set; }
    /// <summary>
    /// Set only by save-and-print. Printing from the preview closes the dialog with it false,
    /// because the print already ran inside the preview.
    /// </summary>
    public bool PrintRequested { get; private set; }

    private static readonly KindOption[] Kinds =
    {
        new(ZalbeTix.Core.Entities.QuoteKind.Quote, "📝 Teklif"),
        new(ZalbeTix.Core.Entities.QuoteKind.Order, "📦 Sipariş"),
    };
    /// <summary>
    /// Converted has no entry, so a converted record shows Draft in a disabled box while Apply
    /// leaves its real status untouched.
    /// </summary>
    private static readonly StatusOption[] Statuses =
    {
        new(QuoteStatus.Draft, "✏ Taslak"),
        new(QuoteStatus.Sent, "📤 İletildi"),
        new(QuoteStatus.Accepted, "✅ Kabul"),
        new(QuoteStatus.Rejected, "❌ Red"),
        new(QuoteStatus.Cancelled, "🚫 İptal"),
    };
    public sealed record KindOption(QuoteKind Kind, string Label) { public override string ToString() => Label; }
    public sealed record StatusOption(QuoteStatus Status, string Label) { public override string ToString() => Label; }

    public QuoteEditorDialog(IQuoteService quotes, ICustomerService customers, ICatalogService catalog,
        IServiceTicketService tickets, IAppSettingsService settings, Quote q)
    {
        InitializeComponent();
        _quotes = quotes; _customers = customers; _catalog = catalog; _tickets = tickets; _settings = settings; _q = q;

        KindBox.ItemsSource = Kinds; StatusBox.ItemsSource = Statuses;
        // q.Kind must be Quote or Order, since First throws when nothing matches.
        KindBox.SelectedItem = Kinds.First(k => k.Kind == q.Kind);
        StatusBox.SelectedItem = Statuses.FirstOrDefault(s => s.Status == q.Status) ?? Statuses[0];
        StatusBox.IsEnabled = q.Status != QuoteStatus.Converted;
        // Kind can only be changed before the first save.
        KindBox.IsEnabled = q.Id == 0;
        KindBox.SelectionChanged += (_, _) => UpdateTitle();

        TitleText.Text = q.Id > 0 ? "✏ Düzenle" : "Yeni";
        NoText.Text = q.QuoteNo;
        // A linked customer shows the current card name and falls back to the snapshot, while an
        // unlinked one shows only the snapshot. The box is locked while linked, so the name cannot
        // drift from the card.
        CustomerBox.Text = q.CustomerId.HasValue ? q.CustomerName ?? q.CustomerNameSnapshot ?? "" : (q.CustomerNameSnapshot ?? "");
        CustomerBox.IsReadOnly = q.CustomerId.HasValue;
        PhoneBox.Text = q.CustomerId.HasValue ? q.CustomerPhone ?? q.CustomerPhoneSnapshot ?? "" : (q.CustomerPhoneSnapshot ?? "");
        PlateBox.Text = q.Plate ?? ""; BrandBox.Text = q.Brand ?? ""; ModelBox.Text = q.Model ?? "";
        TitleBox.Text = q.Title ?? ""; NoteBox.Text = q.Note ?? "";
        // ValidUntil is kept in UTC and shown as a local date; at UTC+3, a stored 21:00 UTC on the
        // previous day displays as the intended day.
        ValidPick.SelectedDate = q.ValidUntil?.ToLocalTime().Date;
        DiscountBox.Text = q.DiscountAmount > 0 ? ZalbeTix.WPF.Helpers.DecimalInput.Format(q.DiscountAmount) : "";
        VatBox.IsChecked = q.VatIncluded;
        VatRateBox.Text = ZalbeTix.WPF.Helpers.DecimalInput.Format(q.VatRate);
        foreach (var i in q.Items) _lines.Add(new QuoteLine(i, Recalc));
        Lines.ItemsSource = _lines;
        UpdateTitle();

        // Yeni kayıt: varsayılan KDV ve geçerlilik tarihi Ayarlar'dan
        Loaded += async (_, _) =>
        {
            // Stored defaults replace the VAT values only for new records; if reading the settings
            // fails, the constructor's values stay.
            if (q.Id == 0)
            {
                try
                {
                    VatBox.IsChecked = await settings.GetBoolAsync("Service.VatIncludedByDefault", true);
                    VatRateBox.Text = ZalbeTix.WPF.Helpers.DecimalInput.Format(await settings.GetDecimalAsync("Service.DefaultVatRate", 20m));
                    // Only an unset date gets a default, 7 days ahead for an order and 15 for a
                    // quote, judged by the kind the record opened with rather than the current
                    // selection.
                    if (!q.ValidUntil.HasValue)
                        ValidPick.SelectedDate = DateTime.Today.AddDays(q.Kind == ZalbeTix.Core.Entities.QuoteKind.Order ? 7 : 15);
                }
                catch { }
            }
            _ready = true;
            Recalc();
            // Cari kartla geliyorsa firma/araç adı zaten dolu — odak iş açıklamasına
            (q.CustomerId.HasValue ? TitleBox : CustomerBox).Focus();
        };
    }

    private void UpdateTitle()
    {
        // Reads the combo selection rather than _q, so the label and title follow the user's
        // choice before saving.
        var order = (KindBox.SelectedItem as KindOption)?.Kind == ZalbeTix.Core.Entities.QuoteKind.Order;
        ValidLbl.Text = order ? "Teslim tarihi" : "Geçerlilik";
        if (_q.Id == 0) TitleText.Text = order ? "📦 Yeni Sipariş" : "📝 Yeni Teklif";
    }

    // ---- Cari ----
    private async void PickCustomer_Click(object sender, RoutedEventArgs e)
    {
        // The typed text seeds the search only when it is a free-typed name, not the name of a
        // linked card.
        var dlg = new CustomerPickDialog(_customers, CustomerBox.IsReadOnly ? null : CustomerBox.Text);
        if (dlg.ShowDialog() != true || dlg.Picked is null) return;
        var c = dlg.Picked;
        _q.CustomerId = c.Id; _q.CustomerName = c.Name; _q.CustomerPhone = c.DisplayPhone;
        CustomerBox.Text = c.Name; CustomerBox.IsReadOnly = true;
        PhoneBox.Text = c.DisplayPhone;
        // Plate and vehicle are filled only when the plate box is empty, so a typed plate is never
        // overwritten. The last ticket for that plate supplies brand and model, and a lookup error
        // leaves them unchanged.
        if (string.IsNullOrWhiteSpace(PlateBox.Text) && !string.IsNullOrWhiteSpace(c.LastPlate))
        {
            PlateBox.Text = c.LastPlate;
            try
            {
                var last = await _tickets.GetLastByPlateAsync(c.LastPlate!);
                if (last is not null) { BrandBox.Text = last.Brand ?? ""; ModelBox.Text = last.Model ?? ""; }
            }
            catch { }
        }
    }
    /// <summary>
    /// Unlinks the card but keeps the shown name, which Apply then saves as a free-typed snapshot.
    /// </summary>
    private void ClearCustomer_Click(object sender, RoutedEventArgs e) { _q.CustomerId = null; _q.CustomerName = null; _q.CustomerPhone = null; CustomerBox.IsReadOnly = false; CustomerBox.Focus(); }

    // ---- Satırlar ----
    private void AddCatalog_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new CatalogPickDialog(_catalog);
        if (dlg.ShowDialog() != true || dlg.Picked is null) return;
        var p = dlg.Picked;
        // Aynı parça zaten listede varsa yeni satır eklemek yerine adedi artır
        var existing = _lines.FirstOrDefault(l => l.Item.CatalogItemId == p.Id);
        if (existing is not null) { existing.Quantity += 1; return; }
        _lines.Add(new QuoteLine(new QuoteItem
        {
            CatalogItemId = p.Id, Kind = p.Kind, Description = p.Name,
            Quantity = 1, UnitPrice = p.UnitPrice, Cost = p.Cost,
        }, Recalc));
        Recalc();
    }
    private async void AddFree_Click(object sender, RoutedEventArgs e)
    {
        // Serbest satırda açıklama yazılırken de geçmiş satırlardan önerilsin
        IReadOnlyList<ServiceLineSuggestion> sugg = System.Array.Empty<ServiceLineSuggestion>();
        // Preloads up to 30 suggestions with no filter, and a failure leaves the list empty. The
        // delegate passes later text-and-count queries to the same service.
        try { sugg = await _tickets.GetLineSuggestionsAsync(null, 30); } catch { }
        var dlg = new FreeLineDialog(null, sugg, "Serbest satır", ZalbeTix.WPF.Services.CurrentSession.CanViewCost,
            (t, top) => _tickets.GetLineSuggestionsAsync(t, top));
        if (dlg.ShowDialog() != true || dlg.Result is null) return;
        var l = dlg.Result;
        _lines.Add(new QuoteLine(new QuoteItem { Kind = l.Kind, Description = l.Description, Quantity = l.Quantity, UnitPrice = l.UnitPrice, Cost = l.Cost }, Recalc));
        Recalc();
    }
    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        // Each delete button's Tag is bound to its own QuoteLine in the item template.
        if (sender is Button b && b.Tag is QuoteLine l) { _lines.Remove(l); Recalc(); }
    }

    private void Totals_Changed(object sender, RoutedEventArgs e) => Recalc();
    private void Recalc()
    {
        if (!_ready) return;
        // VAT is extracted from an amount that already includes it. For example, lines of 1200, a
        // discount of 240 and a rate of 20 give taxable 960, VAT 960 − 800 = 160 and a total of
        // 960.
        var sub = Math.Round(_lines.Sum(l => l.LineTotal), 2);
        // The discount is held within 0..subtotal for display, so 1500 off 1200 shows a total of
        // 0, never a negative one.
        var disc = Math.Clamp(ZalbeTix.WPF.Helpers.DecimalInput.Parse(DiscountBox.Text), 0m, sub);
        var rate = ZalbeTix.WPF.Helpers.DecimalInput.Parse(VatRateBox.Text, 20m);
        var taxable = sub - disc;
        // With VAT unchecked or a zero rate, VAT is 0 and the total is still the taxable amount.
        var vat = VatBox.IsChecked == true && rate > 0m ? Math.Round(taxable - taxable / (1m + rate / 100m), 2) : 0m;
        SubText.Text = "Ara toplam " + Money(sub) + (disc > 0 ? "  −" + Money(disc) : "");
        VatText.Text = VatBox.IsChecked == true ? "KDV %" + ZalbeTix.WPF.Helpers.DecimalInput.Format(rate) + " dahil: " + Money(vat) : "KDV yok";
        TotalText.Text = Money(taxable) + " ₺";
    }
    /// <summary>
    /// Uses Turkish number formatting, so 1234.5 becomes 1.234,50.
    /// </summary>
    private static string Money(decimal v) => v.ToString("#,##0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));

    // ---- Kaydet ----
    private bool Apply()
    {
        var customer = CustomerBox.Text.Trim();
        // A typed name is required only when no customer card is linked. Nothing is written to _q
        // until both checks pass.
        if (_q.CustomerId is null && customer.Length == 0)
        { ErrText.Text = "Müşteri adı yazın ya da karttan seçin."; CustomerBox.Focus(); return false; }
        if (_lines.FirstOrDefault(l => string.IsNullOrWhiteSpace(l.Description)) is not null)
        { ErrText.Text = "Açıklaması boş kalem var."; return false; }

        _q.Kind = (KindBox.SelectedItem as KindOption)?.Kind ?? ZalbeTix.Core.Entities.QuoteKind.Quote;
        // A converted record keeps its status whatever the disabled box shows.
        if (_q.Status != QuoteStatus.Converted)
            _q.Status = (StatusBox.SelectedItem as StatusOption)?.Status ?? QuoteStatus.Draft;
        // A linked record snapshots the card name at save time; an unlinked one uses the typed
        // text.
        _q.CustomerNameSnapshot = _q.CustomerId.HasValue ? _q.CustomerName : customer;
        _q.CustomerPhoneSnapshot = string.IsNullOrWhiteSpace(PhoneBox.Text) ? null : PhoneBox.Text.Trim();
        _q.Plate = PlateBox.Text.Trim().ToUpperInvariant();
        _q.Brand = BrandBox.Text.Trim(); _q.Model = ModelBox.Text.Trim();
        _q.Title = TitleBox.Text.Trim(); _q.Note = NoteBox.Text.Trim();
        // SelectedDate has an unspecified kind, which ToUniversalTime treats as local midnight,
        // the reverse of the constructor's ToLocalTime.
        _q.ValidUntil = ValidPick.SelectedDate?.Date.ToUniversalTime();
        _q.DiscountAmount = ZalbeTix.WPF.Helpers.DecimalInput.Parse(DiscountBox.Text);
        _q.VatIncluded = VatBox.IsChecked == true; _q.VatRate = ZalbeTix.WPF.Helpers.DecimalInput.Parse(VatRateBox.Text, 20m);
        // Items are replaced as a whole by the current lines, so removed rows disappear from the
        // entity.
        _q.Items = _lines.Select(l => l.Item).ToList();
        // The creator is recorded only on the first save.
        if (_q.Id == 0) _q.CreatedByUserId = ZalbeTix.WPF.Services.CurrentSession.UserIdOrNull;
        return true;
    }
    private async Task<bool> SaveCoreAsync()
    {
        if (!Apply()) return false;
        try
        {
            // The Id returned by CreateAsync is written back, so a later save from the same dialog
            // updates the record instead of inserting it again.
            if (_q.Id > 0) await _quotes.SaveAsync(_q); else _q.Id = await _quotes.CreateAsync(_q);
            // Reloads the stored record so Saved carries the values the server generated, and
            // falls back to the edited entity if the reload finds nothing.
            Saved = await _quotes.GetByIdAsync(_q.Id) ?? _q;
            return true;
        }
        catch (Exception ex) { ErrText.Text = "Kayıt hatası: " + ex.Message; return false; }
    }
    private async void Save_Click(object sender, RoutedEventArgs e) { if (await SaveCoreAsync()) DialogResult = true; }
    private async void SavePrint_Click(object sender, RoutedEventArgs e)
    {
        if (!await SaveCoreAsync()) return;
        // Set only after a successful save, so a failed save leaves the dialog open with the error
        // shown.
        PrintRequested = true; DialogResult = true;
    }
    /// <summary>Kaydetmeden baskı önizlemesi — önizleme ekranından "Yazdır" denirse kaydedip kapatır.</summary>
    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (!Apply()) return;
        try
        {
            // Totals are recalculated on the entity because the printed document is built from _q,
            // not from the on-screen figures.
            _q.RecalculateTotals();
            var settings = await _settings.GetAllAsync();
            var doc = ZalbeTix.WPF.Services.Printing.QuotePrint.Build(_q, settings);
            var fd = ZalbeTix.WPF.Services.Printing.TablePrinter.Build(doc);
            // When no printer name is stored, null is passed on to Print.
            var printer = settings.TryGetValue("Print.A4PrinterName", out var n) ? n : null;
            var prev = new PrintPreviewDialog(fd, doc.Title + " — önizleme",
                () => ZalbeTix.WPF.Services.Printing.TablePrinter.Print(doc, printer, doc.Title)) { Owner = this };
            prev.ShowDialog();
            // Only printing from the preview leads to a save. Closing the preview without printing
            // keeps the dialog open, with the applied values still on _q.
            if (prev.Printed && await SaveCoreAsync()) { PrintRequested = false; DialogResult = true; }
        }
        catch (Exception ex) { ErrText.Text = "Önizleme hatası: " + ex.Message; }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
