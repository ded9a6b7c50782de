/*
 * Edits a CustomerFollowUp in place: the constructor copies its fields into the form, Loaded adds
 * the business name, an SMS template and customer details, and Ok_Click copies the form back,
 * saves it and exposes the model as Saved. The SMS preview is re-rendered from the model whenever
 * the SMS text or picked customer changes. Due times are stored in UTC and shown in local time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Views.Dialogs;

public partial class FollowUpEditDialog : DialogBase
{
    private readonly ISmsService _sms;
    private readonly IFollowUpService _followUps;
    private readonly ICustomerService _customers;
    private readonly CustomerFollowUp _model;
    private string _business = "";

    public CustomerFollowUp? Saved { get; private set; }

    public FollowUpEditDialog(IFollowUpService followUps, ICustomerService customers, ISmsService sms,
        IAppSettingsService settings, CustomerFollowUp model, string? subtitle = null)
    {
        InitializeComponent();
        _followUps = followUps;
        _customers = customers;
        _sms = sms;
        // _sms and _model must be set before the boxes are filled, because setting SmsBox.Text
        // raises Sms_TextChanged, which renders the preview from them.
        _model = model;

        KindBox.ItemsSource = Kinds;
        // An unset or unknown kind falls back to the first entry, the service reminder.
        KindBox.SelectedItem = Kinds.FirstOrDefault(k => k.Kind == model.Kind) ?? Kinds[0];

        TitleText.Text = model.Id > 0 ? "✏ Takibi düzenle" : "📞 Yeni müşteri takibi";
        SubText.Text = subtitle ?? (model.ServiceNo is { } no ? $"İş emri #{no} · {model.Plate}" : "");
        // A new follow-up (default DueAt) starts tomorrow at 10:00; an existing one shows its
        // stored UTC time converted to local.
        var due = (model.DueAt == default ? DateTime.UtcNow.AddDays(1) : model.DueAt).ToLocalTime();
        DatePick.SelectedDate = due.Date;
        TimeBox.Text = model.DueAt == default ? "10:00" : due.ToString("HH:mm");
        TitleBox.Text = model.Title;
        NoteBox.Text = model.Note ?? "";
        SendSmsBox.IsChecked = model.SendSms;
        SmsBox.Text = model.SmsText ?? "";
        CustomerBox.Text = model.CustomerName ?? "";
        // İş emrinden/hatırlatmadan bağlı kaydın müşterisi değiştirilemesin;
        // serbest kayıtta (veya yeni takipte) seçim kapalı değil.
        PickBtn.IsEnabled = model.Id == 0 || model.ServiceTicketId == null;

        Loaded += async (_, _) =>
        {
            try
            {
                _business = await settings.GetAsync("Business.Name") ?? "";
                // The template is applied only when the model brought no SMS text, with a built-in
                // placeholder template when no setting exists.
                if (string.IsNullOrWhiteSpace(SmsBox.Text))
                    SmsBox.Text = await settings.GetAsync("Sms.ReminderTemplate")
                        ?? "Sayın {musteri}, {plaka} plakalı aracınızın periyodik bakım zamanı yaklaştı. Randevu için bizi arayabilirsiniz. {isletme}";

                // The customer is looked up only when an id exists but no name came with the
                // model; the model is updated too, so the preview and the saved record carry the
                // name and phone.
                if (model.CustomerId > 0 && string.IsNullOrWhiteSpace(CustomerBox.Text))
                {
                    var c = await customers.GetByIdAsync(model.CustomerId);
                    if (c is not null)
                    {
                        model.CustomerName = c.Name;
                        model.CustomerPhone = c.DisplayPhone;
                        CustomerBox.Text = c.Name + "  " + c.DisplayPhone;
                    }
                }
                else if (model.CustomerId > 0)
                {
                    CustomerBox.Text = model.CustomerName + "  " + model.CustomerPhone;
                }

                // SMS aktif mi — kapalıysa kullanıcı SMS işaretleyip sessizce
                // göndermediğini zanneder.
                var smsCfg = await _sms.GetConfigAsync();
                if (!smsCfg.Enabled)
                    ErrText.Text = "Bilgi: SMS gönderimi kapalı (Ayarlar → SMS). Takip yine kaydedilir, SMS gitmez.";
            }
            catch { }
            // Runs even after a load failure. The preview is rendered again now that the business
            // name is known. The visibility handler is called by hand because an unchecked
            // SendSmsBox raises no Unchecked event at startup, which would leave SmsPanel visible.
            UpdatePreview();
            SendSms_Changed(this, new RoutedEventArgs());
            (model.CustomerId > 0 ? TitleBox : CustomerBox).Focus();
        };
    }

    private async void Pick_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new CustomerPickDialog(_customers, null);
        if (dlg.ShowDialog() == true && dlg.Picked is not null)
        {
            _model.CustomerId = dlg.Picked.Id;
            _model.CustomerName = dlg.Picked.Name;
            _model.CustomerPhone = dlg.Picked.DisplayPhone;
            // A record tied to a work order keeps its plate; otherwise the customer's last plate
            // feeds the preview.
            if (_model.ServiceTicketId == null) _model.Plate = dlg.Picked.LastPlate;
            CustomerBox.Text = dlg.Picked.Name + "  " + dlg.Picked.DisplayPhone;
            ErrText.Text = _sms.NormalizePhone(dlg.Picked.DisplayPhone) is null
                ? "Uyarı: müşterinin geçerli cep numarası yok, SMS gidemez." : "";
            UpdatePreview();
        }
        await Task.CompletedTask;
    }

    private void Quick_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds a day offset, e.g. "7" sets today plus seven days; the time box is untouched
        // and a non-numeric tag does nothing.
        if (sender is Button b && int.TryParse(b.Tag?.ToString(), out var d))
            DatePick.SelectedDate = DateTime.Today.AddDays(d);
    }

    private void SendSms_Changed(object sender, RoutedEventArgs e)
    {
        SmsPanel.Visibility = SendSmsBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Sms_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        var txt = _sms.Render(SmsBox.Text, new SmsTemplateData
        {
            CustomerName = _model.CustomerName,
            Plate = _model.Plate,
            Vehicle = _model.Plate,
            BusinessName = _business,
            Date = DatePick.SelectedDate ?? DateTime.Today,
            ServiceNo = _model.ServiceNo,
            QuoteNo = _model.QuoteNo
        });
        // The length counts the rendered text, placeholders replaced, even when the preview line
        // is blanked.
        PreviewText.Text = string.IsNullOrWhiteSpace(txt) ? "" : "Önizleme: " + txt;
        LenText.Text = txt.Length + " karakter";
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_model.CustomerId <= 0) { ErrText.Text = "Müşteri seçin."; return; }
        if (DatePick.SelectedDate is null) { ErrText.Text = "Takip tarihi seçin."; return; }
        // A blank, unparsable or out-of-range time falls back to 10:00; "14:30" gives 14h30, while
        // "1.00:00" parses to one full day and is rejected.
        if (!TimeSpan.TryParse(TimeBox.Text.Trim(), out var tod) || tod < TimeSpan.Zero || tod >= TimeSpan.FromDays(1))
            tod = new TimeSpan(10, 0, 0);

        _model.Kind = (KindBox.SelectedItem as KindOption)?.Kind ?? FollowUpKind.ServiceReminder;
        // The picked local date plus the time of day is converted to UTC, the inverse of the
        // constructor's ToLocalTime.
        _model.DueAt = (DatePick.SelectedDate.Value.Date + tod).ToUniversalTime();
        _model.Title = string.IsNullOrWhiteSpace(TitleBox.Text) ? (KindBox.SelectedItem as KindOption)?.Label ?? "Takip" : TitleBox.Text.Trim();
        _model.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        _model.SendSms = SendSmsBox.IsChecked == true;
        // SMS text is kept only while SMS is on, so turning it off clears any stored text.
        _model.SmsText = _model.SendSms && !string.IsNullOrWhiteSpace(SmsBox.Text) ? SmsBox.Text.Trim() : null;
        if (_model.Id == 0) _model.CreatedByUserId = Services.CurrentSession.UserIdOrNull;

        try
        {
            // If the save throws, the model already holds the edited values and the dialog stays
            // open showing the error.
            await _followUps.SaveAsync(_model);
            Saved = _model;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrText.Text = "Kayıt hatası: " + ex.Message;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private static readonly KindOption[] Kinds =
    {
        new(FollowUpKind.ServiceReminder, "🔧 Servis hatırlatma"),
        new(FollowUpKind.Quote, "📝 Teklif takibi"),
        new(FollowUpKind.Order, "📦 Sipariş takibi"),
        new(FollowUpKind.Call, "📞 Arama"),
        new(FollowUpKind.Other, "✱ Diğer"),
    };

    public sealed record KindOption(FollowUpKind Kind, string Label)
    {
        /// <summary>
        /// The ComboBox has no item template, so it shows each option through this override.
        /// </summary>
        public override string ToString() => Label;
    }
}
