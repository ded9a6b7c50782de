/*
 * Backs the settings screen. On navigation it fills a printer list from the local print server,
 * then reads every stored setting with one GetAllAsync call into bindable properties, substituting
 * defaults for blank values. SaveAsync checks the VAT rate, follow-up months, send hours and
 * provider credentials before writing each key back with its own SetAsync call. The SMS password
 * is never loaded into its box: SmsPasswordSet records whether one is stored, and an empty box
 * leaves the stored password untouched. IsBusy is raised around loading, saving and the test send.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.WPF.Helpers;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>
/// Ayarlar — işletme bilgileri, KDV varsayılanları, yazdırma ve SMS.
/// </summary>
public partial class SettingsViewModel : ViewModelBase, INavigatedTo
{
    /// <summary>
    /// Settings store: LoadAsync reads it as one dictionary, and SaveAsync writes it one key at a
    /// time.
    /// </summary>
    private readonly IAppSettingsService _settings;
    private readonly INavigationService _nav;
    /// <summary>
    /// Used for phone validation, template rendering, the test send and the log dialog.
    /// </summary>
    private readonly ISmsService _sms;
    private readonly ILogger<SettingsViewModel> _logger;

    [ObservableProperty] private string _businessName = "";
    [ObservableProperty] private string _businessAddress = "";
    [ObservableProperty] private string _businessPhone = "";
    [ObservableProperty] private string _businessTaxNo = "";
    [ObservableProperty] private string _businessTaxOffice = "";
    [ObservableProperty] private string _businessCity = "";
    [ObservableProperty] private string _businessDistrict = "";
    [ObservableProperty] private string _businessEmail = "";
    [ObservableProperty] private string _efaturaSourceUrn = "";

    /// <summary>
    /// Kept as text so the box can hold any input; SaveAsync parses it through DecimalInput.Parse
    /// with 20 as the second argument and rejects results outside 0-100.
    /// </summary>
    [ObservableProperty] private string _defaultVatRateText = "20";
    [ObservableProperty] private bool _vatIncludedByDefault;

    /// <summary>
    /// Rebuilt on each load, with NoPrinter always as the first entry.
    /// </summary>
    public ObservableCollection<string> Printers { get; } = new();

    /// <summary>
    /// After a load this is either NoPrinter or a name present in Printers.
    /// </summary>
    [ObservableProperty] private string _selectedPrinter;

    /// <summary>
    /// Sentinel for no fixed A4 printer: load maps an empty or uninstalled stored name to it, and
    /// save maps it back to an empty string.
    /// </summary>
    public const string NoPrinter = "— her seferinde seçtir —";
    [ObservableProperty] private string _footerNote = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _isBusy;

    // ---- SMS -------------------------------------------------------------

    [ObservableProperty] private bool _smsEnabled;

    /// <summary>Sunucu — şimdilik yalnız Netgsm, Test göndermez (günlüğe yazar).</summary>
    public IReadOnlyList<SmsProviderOption> SmsProviders { get; } = new[]
    {
        new SmsProviderOption("test", "Test (gönderme, yalnız günlüğe yaz)"),
        new SmsProviderOption("netgsm", "Netgsm"),
    };
    /// <summary>
    /// On load this is set to the option whose code matches the stored one, or to the first (test)
    /// option when none matches.
    /// </summary>
    [ObservableProperty] private SmsProviderOption _selectedSmsProvider;
    /// <summary>
    /// Computed with no backing field, so OnSelectedSmsProviderChanged must raise its change
    /// notification.
    /// </summary>
    public bool IsNetgsm => SelectedSmsProvider?.Code == "netgsm";
    [ObservableProperty] private string _smsUsername = "";
    /// <summary>
    /// Holds only a newly typed password; it is cleared on load and after a save that stores it.
    /// </summary>
    [ObservableProperty] private string _smsPassword = "";
    /// <summary>
    /// True when the stored Sms.Password is non-empty, which lets validation accept an empty box.
    /// </summary>
    [ObservableProperty] private bool _smsPasswordSet;     // şifre kaydedilmiş mi
    [ObservableProperty] private string _smsHeader = "";

    // Şablon yer tutucuları:
    // {musteri} {plaka} {arac} {teklifno} {tutar} {tarih} {isletme}
    [ObservableProperty] private string _smsReminderTemplate = "";
    [ObservableProperty] private string _smsCompletedTemplate = "";
    [ObservableProperty] private string _smsQuoteTemplate = "";

    // Takip süresi: ay olarak girilir.
    [ObservableProperty] private string _smsFollowUpMonthsText = "6";

    /// <summary>Teslim sonrası takip mesajının modu (kayıtla tutulur).</summary>
    [ObservableProperty] private FollowUpModeOption _selectedFollowUpMode = FollowUpModeOption.All[0];
    public IReadOnlyList<FollowUpModeOption> FollowUpModes => FollowUpModeOption.All;

    /// <summary>
    /// Defaults to true, and load turns it off only when the stored value parses as false.
    /// </summary>
    [ObservableProperty] private bool _smsAskOnCompleted = true;

    // SMS gönderim saat aralığı (0-23)
    [ObservableProperty] private string _smsSendHourFromText = "9";
    /// <summary>
    /// Parsed as integers on save and stored as their integer strings.
    /// </summary>
    [ObservableProperty] private string _smsSendHourToText = "20";

    [ObservableProperty] private string _smsTestPhone = "";
    [ObservableProperty] private string _smsStatus = "";

    public SettingsViewModel(IAppSettingsService settings,
                             INavigationService nav,
                             ISmsService sms,
                             ILogger<SettingsViewModel> logger)
    {
        _settings = settings;
        _nav = nav;
        _sms = sms;
        _logger = logger;
    }

    /// <summary>
    /// Raises the IsNetgsm notification whenever the provider changes, so bindings that depend on
    /// it update.
    /// </summary>
    partial void OnSelectedSmsProviderChanged(SmsProviderOption value) => OnPropertyChanged(nameof(IsNetgsm));

    /// <summary>Bağlantı ayarlarına geçer.</summary>
    [RelayCommand]
    private void OpenConnection() => _nav.NavigateTo<ConnectionSettingsViewModel>();

    /// <summary>Lisans görünümüne geçer.</summary>
    [RelayCommand]
    private void OpenLicense() => _nav.NavigateTo<LicenseViewModel>();

    /// <summary>
    /// The task is discarded, so LoadAsync catches and reports its own errors instead of letting
    /// them escape.
    /// </summary>
    public void OnNavigatedTo() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Clearing first keeps repeated navigation from duplicating entries.
            Printers.Clear();
            // İlk satır: her seferinde yazıcı seçtir
            Printers.Add(NoPrinter);
            // If enumeration fails, the error is logged only at debug level and loading continues
            // with just NoPrinter in the list.
            try
            {
                // Lists both local and connected queues; each queue's FullName is what gets listed
                // and stored.
                using var server = new System.Printing.LocalPrintServer();
                using var queues = server.GetPrintQueues(
                    new[] { System.Printing.EnumeratedPrintQueueTypes.Local,
                            System.Printing.EnumeratedPrintQueueTypes.Connections });
                foreach (var q in queues)
                    Printers.Add(q.FullName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Yazıcı listesi alınamadı");
            }

            var all = await _settings.GetAllAsync();
            // A missing key and a null value both give "", so the blank checks below treat them
            // alike.
            string Get(string k) => all.TryGetValue(k, out var v) ? v ?? "" : "";

            BusinessName = Get("Business.Name");
            BusinessAddress = Get("Business.Address");
            BusinessPhone = Get("Business.Phone");
            BusinessTaxNo = Get("Business.TaxNo");
            BusinessTaxOffice = Get("Business.TaxOffice");
            BusinessCity = Get("Business.City");
            BusinessDistrict = Get("Business.District");
            BusinessEmail = Get("Business.Email");
            EfaturaSourceUrn = Get("Efatura.SourceUrn");
            // A whitespace-only stored value counts as missing and yields "20".
            DefaultVatRateText = string.IsNullOrWhiteSpace(Get("Service.DefaultVatRate"))
                ? "20" : Get("Service.DefaultVatRate");
            // Any value that bool.TryParse cannot read gives false; the "True"/"False" strings
            // written by SaveAsync parse back.
            VatIncludedByDefault = bool.TryParse(Get("Service.VatIncludedByDefault"), out var v1) && v1;
            FooterNote = Get("Print.FooterNote");
            var pr = Get("Print.A4PrinterName");
            // A stored printer that is no longer listed falls back to NoPrinter, so the picker
            // never holds a value missing from Printers.
            SelectedPrinter = !string.IsNullOrWhiteSpace(pr) && Printers.Contains(pr) ? pr : NoPrinter;

            SmsEnabled = bool.TryParse(Get("Sms.Enabled"), out var se) && se;
            // Trimmed and lower-cased so that a stored " Netgsm" still matches the "netgsm" code.
            var prov = Get("Sms.Provider").Trim().ToLowerInvariant();
            SelectedSmsProvider = SmsProviders.FirstOrDefault(x => x.Code == prov) ?? SmsProviders[0];
            SmsUsername = Get("Sms.Username");
            // Only the presence of a stored password is exposed, never its value.
            SmsPassword = "";                // şifre dolu gelmez; boşsa değiştirilmez
            SmsPasswordSet = !string.IsNullOrEmpty(Get("Sms.Password"));
            SmsHeader = Get("Sms.Header");
            // Blank templates receive built-in defaults, the same texts that ResetSmsTemplates
            // sets.
            SmsReminderTemplate = string.IsNullOrWhiteSpace(Get("Sms.ReminderTemplate"))
                ? "Sayın {musteri}, {plaka} plakalı aracınızın periyodik bakım zamanı yaklaştı. Randevu için bizi arayabilirsiniz. {isletme}"
                : Get("Sms.ReminderTemplate");
            SmsCompletedTemplate = string.IsNullOrWhiteSpace(Get("Sms.CompletedTemplate"))
                ? "Sayın {musteri}, {plaka} plakalı aracınızın servis işlemi tamamlandı, teslim alabilirsiniz. {isletme}"
                : Get("Sms.CompletedTemplate");
            SmsQuoteTemplate = string.IsNullOrWhiteSpace(Get("Sms.QuoteTemplate"))
                ? "Sayın {musteri}, {arac} için {teklifno} nolu teklifimiz hazır. Toplam: {tutar} TL. Bilgi için bizi arayabilirsiniz. {isletme}"
                : Get("Sms.QuoteTemplate");
            // Takip süresi aylık gösterilir; eski güne göre kayıtta varsa aya çevir
            var fuMonths = Get("Sms.FollowUpMonths");
            // The days key is converted only when the months key is blank. For example, 180 days
            // gives 6 months and 10 days rounds to 0, which Math.Max raises to 1. Math.Round
            // rounds halves to even, so 45 days (1.5) gives 2 and 75 days (2.5) also gives 2.
            if (string.IsNullOrWhiteSpace(fuMonths)
                && int.TryParse(Get("Sms.FollowUpDays"), out var fuDays) && fuDays > 0)
                fuMonths = Math.Max(1, (int)Math.Round(fuDays / 30.0)).ToString();
            SmsFollowUpMonthsText = string.IsNullOrWhiteSpace(fuMonths) ? "6" : fuMonths;
            SelectedFollowUpMode = FollowUpModeOption.Find(Get("Sms.DeliveredFollowUpMode"));

            // True unless the stored value parses as false, so a missing or unreadable value keeps
            // the prompt on.
            SmsAskOnCompleted = !(bool.TryParse(Get("Sms.AskOnCompleted"), out var aoc) && !aoc);
            SmsSendHourFromText = string.IsNullOrWhiteSpace(Get("Sms.SendHourFrom")) ? "9" : Get("Sms.SendHourFrom");
            SmsSendHourToText = string.IsNullOrWhiteSpace(Get("Sms.SendHourTo")) ? "20" : Get("Sms.SendHourTo");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ayarlar yüklenemedi");
            StatusMessage = "Yükleme hatası: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // All checks run before IsBusy is set, so a rejected save only sets StatusMessage and
        // writes nothing.
        var vat = DecimalInput.Parse(DefaultVatRateText, 20m);
        if (vat < 0 || vat > 100)
        {
            StatusMessage = "KDV oranı 0-100 arasında olmalı.";
            return;
        }
        if (!int.TryParse(SmsFollowUpMonthsText.Trim(), out var fuMonths) || fuMonths < 1 || fuMonths > 60)
        {
            StatusMessage = "Takip süresi 1-60 ay olmalı."; return;
        }
        // Because of short-circuiting, the end hour is parsed only after the start hour has parsed
        // within 0-23.
        if (!int.TryParse(SmsSendHourFromText.Trim(), out var hFrom) || hFrom < 0 || hFrom > 23
            || !int.TryParse(SmsSendHourToText.Trim(), out var hTo) || hTo < 0 || hTo > 24)
        {
            StatusMessage = "SMS gönderim saatleri 0-23 arasında olmalı.";
            return;
        }
        // Credentials are required only when SMS is on and the netgsm provider is chosen; the
        // password part passes if a password is already stored or one has been typed.
        if (SmsEnabled && IsNetgsm && (string.IsNullOrWhiteSpace(SmsUsername)
            || (!SmsPasswordSet && string.IsNullOrEmpty(SmsPassword))))
        {
            StatusMessage = "Netgsm için kullanıcı adı ve şifre gerekli."; return;
        }

        IsBusy = true;
        try
        {
            // Each write is awaited in order, so an exception partway through leaves earlier keys
            // saved and later keys unchanged, and the catch reports it.
            await _settings.SetAsync("Business.Name", BusinessName.Trim());
            await _settings.SetAsync("Business.Address", BusinessAddress.Trim());
            await _settings.SetAsync("Business.Phone", BusinessPhone.Trim());
            await _settings.SetAsync("Business.TaxNo", BusinessTaxNo.Trim());
            await _settings.SetAsync("Business.TaxOffice", BusinessTaxOffice.Trim());
            await _settings.SetAsync("Business.City", BusinessCity.Trim());
            await _settings.SetAsync("Business.District", BusinessDistrict.Trim());
            await _settings.SetAsync("Business.Email", BusinessEmail.Trim());
            await _settings.SetAsync("Efatura.SourceUrn", EfaturaSourceUrn.Trim());
            // Written with invariant culture so a rate such as 18.5 is stored with a dot rather
            // than a culture's decimal comma.
            await _settings.SetAsync("Service.DefaultVatRate", vat.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await _settings.SetAsync("Service.VatIncludedByDefault", VatIncludedByDefault.ToString());
            await _settings.SetAsync("Print.FooterNote", FooterNote.Trim());
            await _settings.SetAsync("Print.A4PrinterName",
                SelectedPrinter == NoPrinter ? "" : SelectedPrinter);

            await _settings.SetAsync("Sms.Enabled", SmsEnabled.ToString());
            // Falls back to "test" if no provider is selected.
            await _settings.SetAsync("Sms.Provider", SelectedSmsProvider?.Code ?? "test");
            await _settings.SetAsync("Sms.Username", SmsUsername.Trim());
            // An empty box means the stored password is kept.
            if (!string.IsNullOrEmpty(SmsPassword))     // boşsa değiştirme
            {
                await _settings.SetAsync("Sms.Password", SmsPassword.Trim());
                SmsPasswordSet = true;
                // Clearing the box lets TestSmsAsync pass its unsaved-password check.
                SmsPassword = "";                // kaydedildi; kutu boşalır, test kayıtlı şifreyle yapılır
            }
            await _settings.SetAsync("Sms.Header", SmsHeader.Trim());
            await _settings.SetAsync("Sms.ReminderTemplate", SmsReminderTemplate.Trim());
            await _settings.SetAsync("Sms.CompletedTemplate", SmsCompletedTemplate.Trim());
            await _settings.SetAsync("Sms.QuoteTemplate", SmsQuoteTemplate.Trim());
            // Only the months key is written; the days key is left as it is and is read again only
            // when the months key is blank.
            await _settings.SetAsync("Sms.FollowUpMonths", fuMonths.ToString());
            await _settings.SetAsync("Sms.DeliveredFollowUpMode", SelectedFollowUpMode.Code);
            await _settings.SetAsync("Sms.AskOnCompleted", SmsAskOnCompleted.ToString());
            await _settings.SetAsync("Sms.SendHourFrom", hFrom.ToString());
            await _settings.SetAsync("Sms.SendHourTo", hTo.ToString());

            StatusMessage = "✓ Kaydedildi";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ayarlar kaydedilemedi");
            StatusMessage = "Kayıt hatası: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Kaydedilmiş ayarlarla tek test SMS'i.</summary>
    [RelayCommand]
    private async Task TestSmsAsync()
    {
        // A null result from NormalizePhone counts as invalid; the untouched SmsTestPhone is what
        // gets passed to SendAsync.
        if (_sms.NormalizePhone(SmsTestPhone) is null)
        {
            SmsStatus = "Geçerli bir cep numarası yazın (05xx…).";
            return;
        }
        // Checks the on-screen SmsEnabled value, not the stored one.
        if (!SmsEnabled)
        {
            SmsStatus = "SMS kapalı — 'SMS gönderimi AÇIK' işaretleyip 💾 Kaydet.";
            return;
        }
        // Gönderici kayıtlı ayarları kullanır; kaydedilmemiş şifreyle test yanıltıcı olur
        if (!string.IsNullOrEmpty(SmsPassword))
        {
            SmsStatus = "Yazdığınız şifre henüz kaydedilmedi — önce 💾 Kaydet.";
            return;
        }

        IsBusy = true;
        try
        {
            // Only the business name and the current time are supplied to fill the template's
            // placeholders.
            var msg = _sms.Render("ZalbeTix SMS testi: {isletme} - {tarih}",
                new SmsTemplateData { BusinessName = BusinessName, Date = DateTime.Now });
            // The result's Ok flag chooses the prefix, and its Message is shown as-is.
            var r = await _sms.SendAsync(SmsTestPhone, msg, null, CurrentSession.UserIdOrNull);
            SmsStatus = (r.Ok ? "✓ " : "⚠ ") + r.Message;
        }
        catch (Exception ex)
        {
            SmsStatus = "Hata: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void ShowSmsLog()
    {
        // Opened modally, so this command waits until the dialog is closed.
        var win = new SmsLogDialog(_sms);
        win.ShowDialog();
    }

    [RelayCommand]
    private void ResetSmsTemplates()
    {
        // Changes only the on-screen templates; nothing is stored until SaveAsync runs.
        SmsReminderTemplate = "Sayın {musteri}, {plaka} plakalı aracınızın periyodik bakım zamanı yaklaştı. Randevu için bizi arayabilirsiniz. {isletme}";
        SmsCompletedTemplate = "Sayın {musteri}, {plaka} plakalı aracınızın servis işlemi tamamlandı, teslim alabilirsiniz. {isletme}";
        SmsQuoteTemplate = "Sayın {musteri}, {arac} için {teklifno} nolu teklifimiz hazır. Toplam: {tutar} TL. Bilgi için bizi arayabilirsiniz. {isletme}";
    }

    /// <summary>
    /// ToString returns Label so a picker that shows the object directly displays the label, while
    /// SaveAsync stores Code.
    /// </summary>
    public sealed record SmsProviderOption(string Code, string Label)
    {
        public override string ToString() => Label;
    }
}
