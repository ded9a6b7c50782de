/*
 * A WPF view model for the customer follow-up page: it lists follow-ups by quick filter and search
 * text, shows today and overdue counts, and runs row actions (edit, done, cancel, reopen, send SMS
 * now, open the work order). On navigation, InitAsync picks the most urgent filter and loads the
 * SMS state and auto follow-up settings. Every list refresh goes through LoadAsync, which a shared
 * sequence counter guards so that only the newest overlapping load updates the screen. Write
 * actions check CanManage, call IFollowUpService or ISmsService, show the outcome in
 * StatusMessage, and then reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.ViewModels;

public partial class FollowUpsViewModel : ViewModelBase, INavigatedTo
{
    private readonly IFollowUpService _followUps;
    private readonly ICustomerService _customers;
    private readonly ISmsService _sms;
    private readonly IAppSettingsService _settings;
    private readonly INavigationService _nav;
    /// <summary>
    /// Called with a work-order id and null to build the editor page that OpenTicket navigates to.
    /// </summary>
    private readonly Func<int?, int?, ServiceTicketEditorViewModel> _editorFactory;
    private readonly FollowUpScheduler _scheduler;
    private readonly ILogger<FollowUpsViewModel> _logger;
    /// <summary>
    /// LoadAsync increments this on each call, and only the call holding the latest value may fill
    /// Items or clear IsBusy.
    /// </summary>
    private int _loadSeq;

    /// <summary>Tamamlanan iş SMS tetik modu seçenekleri (ComboBox).</summary>
    public IReadOnlyList<FollowUpModeOption> ModeOptions => FollowUpModeOption.All;

    /// <summary>Müşteri takip yazma yetkisi.</summary>
    public bool CanManage => CurrentSession.HasPermission(PermissionCodes.ManageFollowUps);

    /// <summary>Hızlı filtreler — sırayla üstten.</summary>
    public IReadOnlyList<FilterOption> Filters { get; } =
    [
        new("📅 Bugün", FollowUpFilter.Today),
        new("⚠ Geciken", FollowUpFilter.Overdue),
        new("⏳ Bekleyen", FollowUpFilter.Pending),
        new("📨 SMS gönderildi", FollowUpFilter.SmsSent),
        new("✅ Tamamlanan", FollowUpFilter.Done),
        new("Tümü", FollowUpFilter.All),
    ];

    /// <summary>
    /// LoadAsync clears and refills this with at most 500 rows from ListAsync.
    /// </summary>
    public ObservableCollection<CustomerFollowUp> Items { get; } = new();

    [ObservableProperty] private FilterOption _selectedFilter;
    [ObservableProperty] private string _searchTerm = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private int _todayCount;
    [ObservableProperty] private int _overdueCount;
    [ObservableProperty] private string _smsStateText = string.Empty;
    [ObservableProperty] private bool _smsEnabled;

    // ---- Otomatik takip ayarları (sayfa altı) ----
    [ObservableProperty] private string _followUpMonthsText = "6";
    /// <summary>
    /// Starts as the first option, and InitAsync replaces it with the value stored under
    /// Sms.DeliveredFollowUpMode.
    /// </summary>
    [ObservableProperty] private FollowUpModeOption _selectedMode = FollowUpModeOption.All[0];

    public FollowUpsViewModel(IFollowUpService followUps, ICustomerService customers,
        ISmsService sms, IAppSettingsService settings, INavigationService nav,
        Func<int?, int?, ServiceTicketEditorViewModel> editorFactory,
        FollowUpScheduler scheduler, ILogger<FollowUpsViewModel> logger)
    {
        _followUps = followUps; _customers = customers; _sms = sms; _settings = settings;
        _nav = nav; _editorFactory = editorFactory; _scheduler = scheduler; _logger = logger;
        // Filters[2] is the Pending filter. It is set on the backing field, so
        // OnSelectedFilterChanged does not run and no load starts before navigation.
        _selectedFilter = Filters[2];
    }

    /// <summary>
    /// Runs without awaiting, and InitAsync catches its own exceptions and reports them in
    /// StatusMessage.
    /// </summary>
    public void OnNavigatedTo() => _ = InitAsync();

    private async Task InitAsync()
    {
        try
        {
            var (today, overdue) = await _followUps.GetCountsAsync();
            TodayCount = today; OverdueCount = overdue;
            // Geciken varsa onu aç (en kritik), yoksa bugün, yoksa bekleyen.
            SelectedFilter = overdue > 0 ? Filters[1] : today > 0 ? Filters[0] : Filters[2];
            // When Pending is picked it is usually already selected from the constructor, so the
            // setter raises no change and the load must be started here.
            if (SelectedFilter == Filters[2]) await LoadAsync();

            var months = await _followUps.GetFollowUpMonthsAsync();
            FollowUpMonthsText = months.ToString();
            var mode = await _settings.GetAsync("Sms.DeliveredFollowUpMode");
            // A missing setting falls back to the "auto" mode.
            SelectedMode = FollowUpModeOption.Find(mode ?? "auto");

            var cfg = await _sms.GetConfigAsync();
            // The checks run in order: disabled, then unconfigured, then the "test" provider, then
            // live. With hours 9 and 21 the text ends in "09:00–21:00".
            SmsEnabled = cfg.Enabled && cfg.IsConfigured;
            SmsStateText = !cfg.Enabled ? "SMS kapalı — Ayarlar → SMS'ten açın"
                         : !cfg.IsConfigured ? "SMS sağlayıcı bilgileri eksik (Ayarlar → SMS)"
                         : cfg.Provider == "test" ? $"SMS test modunda (gerçek gönderim yok) · otomatik gönderim {cfg.SendHourFrom:00}:00–{cfg.SendHourTo:00}:00"
                         : $"SMS açık ({cfg.Provider}) · otomatik gönderim {cfg.SendHourFrom:00}:00–{cfg.SendHourTo:00}:00";
        }
        catch (Exception ex) { _logger.LogError(ex, "Takip sayfası açılamadı"); StatusMessage = "Hata: " + ex.Message; }
    }

    private async Task LoadAsync()
    {
        // Example: a filter change starts load 1 and typing starts load 2 before load 1 returns.
        // Load 1 then sees 1 != 2 and skips the update, and load 2 clears IsBusy.
        var seq = ++_loadSeq;
        IsBusy = true;
        try
        {
            var list = await _followUps.ListAsync(SelectedFilter.Filter, SearchTerm, 500);
            if (seq != _loadSeq) return;
            Items.Clear();
            foreach (var f in list) Items.Add(f);
            IsEmpty = Items.Count == 0;
            // Counts are refetched after every list load, so the badges follow status changes made
            // by the row actions.
            var (today, overdue) = await _followUps.GetCountsAsync();
            TodayCount = today; OverdueCount = overdue;
        }
        catch (Exception ex) { _logger.LogError(ex, "Takipler yüklenemedi"); StatusMessage = "Yükleme hatası: " + ex.Message; }
        finally { if (seq == _loadSeq) IsBusy = false; }
    }

    partial void OnSelectedFilterChanged(FilterOption value) => _ = LoadAsync();
    /// <summary>
    /// Each keystroke in the search box starts a reload, and the sequence check drops stale
    /// results.
    /// </summary>
    partial void OnSearchTermChanged(string value) => _ = LoadAsync();

    [RelayCommand] private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task AddAsync()
    {
        if (!CanManage) { StatusMessage = "Yetkiniz yok (Müşteri takip)."; return; }
        // Hızlı ekleme: bakım takibi, "yarın" 10:00 varsayılanı.
        var f = new CustomerFollowUp { Kind = FollowUpKind.ServiceReminder, DueAt = DateTime.Today.AddDays(1).AddHours(10).ToUniversalTime() };
        var dlg = new FollowUpEditDialog(_followUps, _customers, _sms, _settings, f);
        if (dlg.ShowDialog() == true) { StatusMessage = "✓ Takip planlandı"; await LoadAsync(); }
    }

    [RelayCommand]
    private async Task EditAsync(CustomerFollowUp? f)
    {
        if (f is null || !CanManage) return;
        // The record is reloaded so the dialog edits current data, and the grid row is used if the
        // lookup returns null.
        var current = await _followUps.GetByIdAsync(f.Id) ?? f;
        var dlg = new FollowUpEditDialog(_followUps, _customers, _sms, _settings, current);
        if (dlg.ShowDialog() == true) { StatusMessage = "✓ Güncellendi"; await LoadAsync(); }
    }

    [RelayCommand]
    private async Task DoneAsync(CustomerFollowUp? f)
    {
        if (f is null || !CanManage) return;
        // The status change is attributed to the signed-in user's id, or to null when there is
        // none.
        try { await _followUps.SetStatusAsync(f.Id, FollowUpStatus.Done, CurrentSession.UserIdOrNull); StatusMessage = "✓ Tamamlandı: " + f.CustomerName; await LoadAsync(); }
        catch (Exception ex) { StatusMessage = "Hata: " + ex.Message; }
    }

    [RelayCommand]
    private async Task CancelAsync(CustomerFollowUp? f)
    {
        if (f is null || !CanManage) return;
        if (!MessageDialog.Confirm("Takibi iptal et", $"{f.CustomerName} — {f.Title}\n\nTakip iptal edilsin mi? (SMS gönderilmez)", "İptal et", true)) return;
        try { await _followUps.SetStatusAsync(f.Id, FollowUpStatus.Cancelled, CurrentSession.UserIdOrNull); await LoadAsync(); }
        catch (Exception ex) { StatusMessage = "Hata: " + ex.Message; }
    }

    [RelayCommand]
    private async Task ReopenAsync(CustomerFollowUp? f)
    {
        if (f is null || !CanManage) return;
        try { await _followUps.SetStatusAsync(f.Id, FollowUpStatus.Pending, CurrentSession.UserIdOrNull); await LoadAsync(); }
        catch (Exception ex) { StatusMessage = "Hata: " + ex.Message; }
    }

    /// <summary>Bekleyen kaydın SMS'ini şimdi gönder (saat penceresi kontrolü olmadan, onaylı).</summary>
    [RelayCommand]
    private async Task SendNowAsync(CustomerFollowUp? f)
    {
        if (f is null || !CanManage) return;
        // The row's own SmsText is used when it is not blank. Otherwise the stored reminder
        // template is used, or the built-in default text if that setting is missing.
        var tpl = string.IsNullOrWhiteSpace(f.SmsText)
            ? await _settings.GetAsync("Sms.ReminderTemplate") ?? "Sayın {musteri}, {plaka} plakalı aracınızın periyodik bakım zamanı yaklaştı. Randevu için bizi arayabilirsiniz. {isletme}"
            : f.SmsText;
        // Vehicle is filled with the plate as well, and DueAt is converted to local time for the
        // {date} placeholder.
        var data = new SmsTemplateData
        {
            CustomerName = f.CustomerName, Plate = f.Plate, Vehicle = f.Plate,
            BusinessName = await _settings.GetAsync("Business.Name"), Date = f.DueAt.ToLocalTime(),
            ServiceNo = f.ServiceNo, QuoteNo = f.QuoteNo,
        };
        var text = _sms.Render(tpl, data);
        // The user sees the fully rendered text before anything is sent, and cancelling sends
        // nothing.
        if (!MessageDialog.Confirm("SMS gönder", $"{f.CustomerName} · {f.CustomerPhone}\n\n{text}\n\nŞimdi gönderilsin mi?", "📨 Gönder", false)) return;
        IsBusy = true;
        try
        {
            var r = await _sms.SendAsync(f.CustomerPhone, text, new SmsRef(f.CustomerId, f.Id, f.ServiceTicketId, f.QuoteId), CurrentSession.UserIdOrNull);
            // The outcome is recorded on the follow-up whether the send succeeded or failed.
            await _followUps.MarkSmsAsync(f.Id, r.Ok, r.Message);
            StatusMessage = (r.Ok ? "✓ " : "⚠ ") + r.Message;
            if (!r.Ok) MessageDialog.Error("SMS gönderilemedi", r.Message);
            await LoadAsync();
        }
        catch (Exception ex) { _logger.LogError(ex, "SMS gönderilemedi"); StatusMessage = "Hata: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Seçili takibin iş emrini açar.</summary>
    [RelayCommand]
    private void OpenTicket(CustomerFollowUp? f)
    {
        // The pattern matches only when the row has a work-order id, so rows without one do
        // nothing.
        if (f?.ServiceTicketId is { } ticketId)
            _nav.NavigateTo(_editorFactory(ticketId, null));
    }

    [RelayCommand]
    private void ShowLog() => new SmsLogDialog(_sms).ShowDialog();

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        if (!CanManage) { StatusMessage = "Yetkiniz yok (Müşteri takip)."; return; }
        // The text is trimmed and then parsed, and only 1 to 60 is accepted. For example, " 12 "
        // passes, while "0", "61" or "abc" stop with a message and nothing is saved.
        if (!int.TryParse(FollowUpMonthsText.Trim(), out var months) || months is < 1 or > 60)
        { StatusMessage = "Ay 1-60 arasında olmalı."; return; }
        try
        {
            await _settings.SetAsync("Sms.FollowUpMonths", months.ToString());
            await _settings.SetAsync("Sms.DeliveredFollowUpMode", SelectedMode.Code);
            // Any mode code other than "auto" or "ask" is reported as auto follow-up being off.
            StatusMessage = SelectedMode.Code switch
            {
                "auto" => $"✓ Kaydedildi: biten her iş {months} ay sonra otomatik takibe düşer (SMS'li).",
                "ask" => $"✓ Kaydedildi: teslimde editör {months} ay sonrası için sorar.",
                _ => "✓ Kaydedildi: otomatik takip kapalı.",
            };
        }
        catch (Exception ex) { StatusMessage = "Hata: " + ex.Message; }
    }

    /// <summary>Geriye dönük tarama: takibi olmayan biten işleri bul.</summary>
    [RelayCommand]
    private async Task BackfillAsync()
    {
        if (!CanManage) return;
        // The months value is read only for the confirmation text, because BackfillAsync is called
        // without arguments.
        var months = await _followUps.GetFollowUpMonthsAsync();   // tarama kayıtlı ayarı kullanır
        if (!MessageDialog.Confirm("Biten işleri tara",
            $"Takibi olmayan TAMAMLANDI / TESLİM EDİLDİ işler için hatırlatma oluşturulacak (bitiş + {months} ay).\n" +
            "Süresi çoktan geçmiş olanlar yarına 'arama' olarak düşer, SMS gönderilmez.\n\nDevam edilsin mi?",
            "🔄 Tara", false)) return;
        IsBusy = true;
        try
        {
            var (created, skipped) = await _followUps.BackfillAsync();
            // When both counts are zero a "nothing to do" message is shown. Otherwise the skipped
            // count is added only when it is positive.
            StatusMessage = created == 0 && skipped == 0
                ? "Takibi olmayan biten iş yok."
                : $"✓ {created} takip oluşturuldu" + (skipped > 0 ? $", {skipped} atlandı (log)" : "");
            await LoadAsync();
        }
        catch (Exception ex) { _logger.LogError(ex, "Takip taraması"); StatusMessage = "Hata: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Zamanı gelmiş SMS'leri şimdi gönder (gönderim penceresi içindeyse).</summary>
    [RelayCommand]
    private async Task RunSchedulerAsync()
    {
        if (!CanManage) return;
        IsBusy = true;
        try
        {
            var cfg = await _sms.GetConfigAsync();
            if (!cfg.Enabled) { StatusMessage = "SMS kapalı — Ayarlar → SMS."; return; }
            // The send-hour window is enforced here, while SendNowAsync sends a single row without
            // this check.
            if (!_sms.IsInSendWindow(cfg))
            { StatusMessage = $"Gönderim penceresi dışında ({cfg.SendHourFrom:00}:00–{cfg.SendHourTo:00}:00). Satırdan '📨 Şimdi' ile yine gönderebilirsiniz."; return; }
            // RunOnceAsync returns how many messages were sent, and zero gets its own message.
            var sent = await _scheduler.RunOnceAsync();
            StatusMessage = sent == 0 ? "Zamanı gelmiş bekleyen SMS yok." : $"✓ {sent} SMS gönderildi";
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Hata: " + ex.Message; }
        finally { IsBusy = false; }
    }

    public sealed record FilterOption(string Label, FollowUpFilter Filter)
    {
        /// <summary>
        /// Returning Label makes bound lists and combo boxes show the label text. Record equality
        /// still compares both Label and Filter.
        /// </summary>
        public override string ToString() => Label;
    }
}
