/*
 * Lists quotes and orders that match the kind, status, open-only and search filters, and runs the
 * commands that act on them: edit in a dialog, print, convert to a service ticket, change status,
 * send an SMS, plan a follow-up and delete. Changing any filter property starts a new load.
 * Commands that change data reload the list afterwards. Loads can overlap, so `_loadSeq` lets only
 * the newest one write `Items`, `IsEmpty`, `SummaryText` and `IsBusy`. Most changing commands
 * check `CanManage` first; the follow-up command checks its own permission instead.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Services.Printing;
using ZalbeTix.WPF.Views.Dialogs;
using Microsoft.Extensions.Logging;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.ViewModels;

public sealed record QuoteKindFilter(string Label, QuoteKind? Kind)
{
    /// <summary>
    /// Returning the label lets controls that show items through ToString display the label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record QuoteStatusFilter(string Label, QuoteStatus? Status)
{
    public override string ToString() => Label;
}

/// <summary>
/// Teklif &amp; Sipariş ekranı — liste, yeni/düzenle (QuoteEditorDialog), yazdır, iş emrine çevir,
/// durum değiştir, SMS gönder, takip planla, sil. Değiştiren işlemler ManageQuotes yetkisi ister.
/// </summary>
public partial class QuotesViewModel : ViewModelBase, INavigatedTo
{
    private readonly IQuoteService _quotes;
    private readonly ICustomerService _customers;
    private readonly ICatalogService _catalog;
    private readonly IServiceTicketService _tickets;
    private readonly IAppSettingsService _settings;
    private readonly ISmsService _sms;
    private readonly IFollowUpService _followUps;
    private readonly INavigationService _nav;
    private readonly Func<int?, int?, ServiceTicketEditorViewModel> _editorFactory;
    private readonly ILogger<QuotesViewModel> _logger;
    /// <summary>
    /// Each LoadAsync raises this counter by one. A load whose number is no longer current drops
    /// its results and leaves IsBusy alone.
    /// </summary>
    private int _loadSeq;

    /// <summary>
    /// This is read from the current session each time it is used, so it is never cached in the
    /// view model.
    /// </summary>
    public bool CanManage => CurrentSession.HasPermission(PermissionCodes.ManageQuotes);

    public ObservableCollection<Quote> Items { get; } = new();

    /// <summary>
    /// The first entry has a null Kind and means "no kind filter". ListAsync receives that null as
    /// it is.
    /// </summary>
    private static readonly QuoteKindFilter[] Kinds =
    {
        new QuoteKindFilter("Tümü", null),
        new QuoteKindFilter("📝 Teklif", QuoteKind.Quote),
        new QuoteKindFilter("📦 Sipariş", QuoteKind.Order),
    };

    private static readonly QuoteStatusFilter[] Statuses =
    {
        new QuoteStatusFilter("Tüm durumlar", null),
        new QuoteStatusFilter("✏ Taslak", QuoteStatus.Draft),
        new QuoteStatusFilter("📤 İletildi", QuoteStatus.Sent),
        new QuoteStatusFilter("✅ Kabul", QuoteStatus.Accepted),
        new QuoteStatusFilter("❌ Red", QuoteStatus.Rejected),
        new QuoteStatusFilter("🔧 İş emri açıldı", QuoteStatus.Converted),
        new QuoteStatusFilter("🚫 İptal", QuoteStatus.Cancelled),
    };

    public IReadOnlyList<QuoteKindFilter> KindFilters => Kinds;
    public IReadOnlyList<QuoteStatusFilter> StatusFilters => Statuses;

    /// <summary>
    /// These field initializers set the backing fields directly, so the On…Changed hooks do not run
    /// here. The first load comes from OnNavigatedTo.
    /// </summary>
    [ObservableProperty] private QuoteKindFilter _selectedKind = Kinds[0];
    [ObservableProperty] private QuoteStatusFilter _selectedStatus = Statuses[0];
    [ObservableProperty] private bool _onlyOpen = true;
    [ObservableProperty] private string _searchTerm = string.Empty;
    [ObservableProperty] private Quote? _selectedQuote;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _summaryText = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public QuotesViewModel(
        IQuoteService quotes,
        ICustomerService customers,
        ICatalogService catalog,
        IServiceTicketService tickets,
        IAppSettingsService settings,
        ISmsService sms,
        IFollowUpService followUps,
        INavigationService nav,
        Func<int?, int?, ServiceTicketEditorViewModel> editorFactory,
        ILogger<QuotesViewModel> logger)
    {
        _quotes = quotes;
        _customers = customers;
        _catalog = catalog;
        _tickets = tickets;
        _settings = settings;
        _sms = sms;
        _followUps = followUps;
        _nav = nav;
        _editorFactory = editorFactory;
        _logger = logger;
    }

    /// <summary>
    /// The task is discarded. LoadAsync catches its own exceptions, so none are lost unobserved.
    /// </summary>
    public void OnNavigatedTo() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        // Suppose a filter change starts load 1 and another starts load 2. If load 1 returns last,
        // its number 1 no longer equals 2, so it returns before touching Items. Its finally block
        // also skips IsBusy, which leaves load 2 in charge.
        var seq = ++_loadSeq;
        IsBusy = true;
        try
        {
            // A search term that is only whitespace becomes null. Any other term is trimmed, so "
            // AB12 " is sent as "AB12".
            var list = await _quotes.ListAsync(SelectedKind?.Kind, SelectedStatus?.Status, OnlyOpen,
                string.IsNullOrWhiteSpace(SearchTerm) ? null : SearchTerm.Trim());
            if (seq != _loadSeq) return;
            Items.Clear();
            foreach (var q in list) Items.Add(q);
            IsEmpty = Items.Count == 0;
            // The total adds up Total over the loaded items only. It is formatted with group
            // separators and two decimals under the current culture.
            SummaryText = $"{Items.Count} kayıt · toplam {Items.Sum(q => q.Total):#,##0.00} ₺";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teklifler yüklenemedi");
            // On failure Items keeps whatever the last successful load put there.
            StatusMessage = "Yükleme hatası: " + ex.Message;
        }
        finally
        {
            if (seq == _loadSeq) IsBusy = false;
        }
    }

    /// <summary>
    /// Each filter change starts its own load. When changes come quickly, only the result of the
    /// last one is kept.
    /// </summary>
    partial void OnSelectedKindChanged(QuoteKindFilter value) => _ = LoadAsync();
    partial void OnSelectedStatusChanged(QuoteStatusFilter value) => _ = LoadAsync();
    partial void OnOnlyOpenChanged(bool value) => _ = LoadAsync();
    partial void OnSearchTermChanged(string value) => _ = LoadAsync();

    [RelayCommand]
    private Task NewQuote() => OpenEditorAsync(new Quote { Kind = QuoteKind.Quote });

    [RelayCommand]
    private Task NewOrder() => OpenEditorAsync(new Quote { Kind = QuoteKind.Order });

    [RelayCommand]
    private async Task EditAsync(Quote? q)
    {
        if (q is null) return;
        try
        {
            // The full record is fetched by id instead of using the list row. If the record is
            // gone, the list is reloaded so it drops the stale row.
            var full = await _quotes.GetByIdAsync(q.Id);
            if (full is null) { StatusMessage = "Kayıt bulunamadı."; await LoadAsync(); return; }
            await OpenEditorAsync(full);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teklif açılamadı");
            StatusMessage = "Hata: " + ex.Message;
        }
    }

    /// <summary>Düzenleyiciyi açar; "kaydet ve yazdır" istendiyse kayıttan sonra yazdırır.</summary>
    private async Task OpenEditorAsync(Quote q)
    {
        // Both new records and edits pass through here, so this one check covers NewQuote,
        // NewOrder and Edit.
        if (!CanManage) { StatusMessage = "Yetkiniz yok (Teklif & Sipariş)."; return; }
        var dlg = new QuoteEditorDialog(_quotes, _customers, _catalog, _tickets, _settings, q);
        // Any result other than true, including null, ends here without a reload. A true result
        // reloads the list even when Saved is null.
        if (dlg.ShowDialog() != true) return;
        if (dlg.Saved is { } saved)
        {
            StatusMessage = "✓ " + saved.QuoteNo + " kaydedildi";
            // Printing happens only after a save that returned a record. PrintAsync catches its
            // own errors, so a print failure does not stop the reload below.
            if (dlg.PrintRequested) await PrintAsync(saved);
        }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task PrintAsync(Quote? q)
    {
        if (q is null) return;
        try
        {
            // If the lookup returns null, the object that was passed in is printed instead.
            var full = await _quotes.GetByIdAsync(q.Id) ?? q;
            var settings = await _settings.GetAllAsync();
            // Returns null for a key that is missing from the settings.
            string? S(string k) => settings.TryGetValue(k, out var v) ? v : null;
            var doc = QuotePrint.Build(full, settings);
            // The success message is set only when Print returns true. A false result leaves the
            // previous message in place.
            if (TablePrinter.Print(doc, S("Print.A4PrinterName"), doc.Title))
                StatusMessage = "✓ " + full.QuoteNo + " yazdırıldı";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teklif yazdırma");
            StatusMessage = "Yazdırma hatası: " + ex.Message;
        }
    }

    /// <summary>Teklifi/siparişi iş emrine çevirir ve yeni iş emrini açar.</summary>
    [RelayCommand]
    private async Task ConvertAsync(Quote? q)
    {
        if (q is null) return;
        if (!CanManage) { StatusMessage = "Yetkiniz yok (Teklif & Sipariş)."; return; }
        // CanConvert on the entity decides this. The message covers both cases it rejects: a
        // record that is not open and one already converted.
        if (!q.CanConvert) { StatusMessage = q.QuoteNo + ": açık değil ya da zaten iş emrine çevrilmiş."; return; }
        if (!MessageDialog.Confirm("İş emrine çevir", q.QuoteNo + " için yeni iş emri açılsın mı?", "İş emri aç")) return;
        try
        {
            // The new ticket id goes to the editor factory as its first argument, with null as the
            // second. The view then moves to that editor, so this list is not reloaded.
            var ticketId = await _quotes.ConvertToTicketAsync(q.Id, CurrentSession.UserIdOrNull);
            _nav.NavigateTo(_editorFactory(ticketId, null));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş emrine çevirme");
            StatusMessage = "Çevirme hatası: " + ex.Message;
        }
    }

    /// <summary>Seçili kaydın durumunu değiştirir.</summary>
    [RelayCommand]
    private async Task SetStatusAsync(QuoteStatus status)
    {
        // The status comes from the command parameter, but the record is always SelectedQuote,
        // never a passed row.
        var q = SelectedQuote;
        if (q is null) { StatusMessage = "Listeden bir kayıt seçin."; return; }
        if (!CanManage) { StatusMessage = "Yetkiniz yok (Teklif & Sipariş)."; return; }
        // Converted records are rejected here, before the service is called.
        if (q.Status == QuoteStatus.Converted) { StatusMessage = q.QuoteNo + " iş emrine çevrilmiş; durumu değişmez."; return; }
        try
        {
            await _quotes.SetStatusAsync(q.Id, status, CurrentSession.UserIdOrNull);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teklif durumu");
            StatusMessage = "Hata: " + ex.Message;
        }
    }

    /// <summary>Seçili kayıt için müşteriye teklif SMS'i (Ayarlar → SMS → Teklif şablonu); taslaksa "İletildi" olur.</summary>
    [RelayCommand]
    private async Task SendSmsAsync()
    {
        var q = SelectedQuote;
        if (q is null) { StatusMessage = "Listeden bir kayıt seçin."; return; }
        if (!CanManage) { StatusMessage = "Yetkiniz yok (Teklif & Sipariş)."; return; }
        try
        {
            var cfg = await _sms.GetConfigAsync();
            // If the setting returns null, the built-in template is used. Render fills its brace
            // placeholders from the SmsTemplateData below.
            var template = await _settings.GetAsync("Sms.QuoteTemplate")
                           ?? "Sayın {musteri}, {arac} için {teklifno} nolu teklifimiz hazır. Toplam: {tutar} TL. Bilgi için bizi arayabilirsiniz. {isletme}";
            var text = _sms.Render(template, new SmsTemplateData
            {
                CustomerName = q.DisplayCustomer, Plate = q.Plate, Vehicle = q.VehicleLabel,
                BusinessName = cfg.BusinessName, Date = DateTime.Today, QuoteNo = q.QuoteNo, Amount = q.Total
            });
            // The user sees the rendered text and the phone number before anything is sent.
            // Declining sends nothing and changes nothing.
            if (!MessageDialog.Confirm("Müşteriye SMS", $"{q.DisplayCustomer} · {q.DisplayPhone}\n\n{text}\n\nSMS gönderilsin mi?", "📨 Gönder")) return;
            // The reference carries the customer id and the quote id, with the two middle slots
            // null.
            var res = await _sms.SendAsync(q.DisplayPhone, text, new SmsRef(q.CustomerId, null, null, q.Id), CurrentSession.UserIdOrNull);
            StatusMessage = (res.Ok ? "✓ " : "⚠ ") + res.Message;
            // A failed send stops here, so the record's status does not change.
            if (!res.Ok) { MessageDialog.Error("SMS gönderilemedi", res.Message); return; }
            // Only a Draft moves to Sent. Other statuses stay as they are, and then no reload
            // happens.
            if (q.Status == QuoteStatus.Draft)
            {
                await _quotes.SetStatusAsync(q.Id, QuoteStatus.Sent, CurrentSession.UserIdOrNull);
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teklif SMS");
            StatusMessage = "SMS hatası: " + ex.Message;
        }
    }

    /// <summary>Seçili kaydın müşterisi için teklif/sipariş takibi planlar (📞 Müşteri Takip).</summary>
    [RelayCommand]
    private void FollowUp()
    {
        var q = SelectedQuote;
        if (q is null) { StatusMessage = "Listeden bir kayıt seçin."; return; }
        // This uses the follow-up permission, not ManageQuotes.
        if (!CurrentSession.HasPermission(PermissionCodes.ManageFollowUps)) { StatusMessage = "Yetkiniz yok (Müşteri takip)."; return; }
        // Records with no saved customer id cannot get a follow-up.
        if (q.CustomerId is not int customerId) { StatusMessage = q.QuoteNo + ": kayıtlı müşteri yok; takip planlanamaz."; return; }
        var f = new CustomerFollowUp
        {
            CustomerId = customerId, CustomerName = q.DisplayCustomer, CustomerPhone = q.DisplayPhone, Plate = q.Plate,
            QuoteId = q.Id, QuoteNo = q.QuoteNo, Kind = q.Kind == QuoteKind.Order ? FollowUpKind.Order : FollowUpKind.Quote,
            DueAt = DateTime.Today.AddDays(1).AddHours(10).ToUniversalTime(),
            SendSms = false
        };
        var dlg = new FollowUpEditDialog(_followUps, _customers, _sms, _settings, f,
            subtitle: q.KindLabel + " " + q.QuoteNo + " · " + q.DisplayCustomer);
        // The list is not reloaded here, because a follow-up does not change the record.
        if (dlg.ShowDialog() == true)
            StatusMessage = "✓ Takip planlandı (📞 Müşteri Takip)";
    }

    [RelayCommand]
    private async Task DeleteAsync(Quote? q)
    {
        if (q is null) return;
        if (!CanManage) { StatusMessage = "Yetkiniz yok (Teklif & Sipariş)."; return; }
        // The danger flag marks the confirmation as destructive.
        if (!MessageDialog.Confirm("Sil", q.QuoteNo + " silinsin mi?", "Sil", danger: true)) return;
        try
        {
            await _quotes.DeleteAsync(q.Id);
            // The list is reloaded so the deleted row disappears. If the delete fails, the list is
            // left as it was.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teklif silme");
            StatusMessage = "Silme hatası: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();
}
