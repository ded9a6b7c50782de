/*
 * Creates or edits one customer. In create mode, optional prefill text goes to the phone box if it
 * holds at least seven digits, otherwise to the name box. On OK the name is required and a
 * non-empty tax number must be 10 or 11 digits. The form is then copied into the customer and
 * saved, and the returned id is exposed as SavedId.
 */
using System.Windows;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;


namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>
/// Fiş ekranından (ad yazar yazmaz) açılan hızlı müşteri oluşturma/düzenleme dialogu.
/// DialogResult=true döner; kaydedilen satırın Id'si <see cref="SavedId"/>'de (fişe bağlamak için).
/// Düzenleme modunda <paramref name="existing"/> verilir.
/// </summary>
public partial class CustomerEditDialog : DialogBase
{
    private readonly ICustomerService _customers;
    private readonly Customer _c;

    /// <summary>Kaydedilen müşterinin Id'si (SaveAsync sonrası).</summary>
    public int SavedId { get; private set; }

    /// <param name="prefill">
    /// Yeni müşteri için ön-doldurulacak metin: rakamlıysa telefon (en az 7 hane), değilse ad.
    /// Fiş ekranında ZATEN bulunamayan bir numara/adla açıldığında buraya o yazılır.
    /// </param>
    public CustomerEditDialog(ICustomerService customers, Customer? existing, string? prefill = null)
    {
        InitializeComponent();
        _customers = customers;
        // With no existing customer, a new one is edited.
        _c = existing ?? new Customer();

        TitleText.Text = existing is null ? "👤 Yeni Müşteri" : "👤 Müşteri Kartı";
        NameBox.Text = _c.Name;
        PhoneBox.Text = _c.Phone;
        AltPhoneBox.Text = _c.AltPhone;
        EmailBox.Text = _c.Email;
        TitleBox.Text = _c.CompanyTitle;
        TaxNoBox.Text = _c.TaxNo;
        TaxOfficeBox.Text = _c.TaxOffice;
        AddressBox.Text = _c.Address;
        NoteBox.Text = _c.Note;
        CityBox.Text = _c.City;
        DistrictBox.Text = _c.District;

        // Sadece yeni müşteri iken ve boşsa doldur — düzenlemede asla ezilmesin.
        if (existing is null && !string.IsNullOrWhiteSpace(prefill))
        {
            // Only digits are counted, but the trimmed original goes into the box. "0532 123 45"
            // has nine digits and becomes a phone; "Ali 12" becomes a name.
            var digits = new string(prefill.Where(char.IsDigit).ToArray());
            if (digits.Length >= 7) PhoneBox.Text = prefill.Trim();
            else NameBox.Text = prefill.Trim();
        }

        Loaded += (_, _) =>
        {
            // Ad boşsa ada, doluysa telefona odaklan
            if (string.IsNullOrWhiteSpace(NameBox.Text)) NameBox.Focus();
            else PhoneBox.Focus();
        };
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ErrText.Text = "Ad zorunlu."; NameBox.Focus(); return; }

        // VKN/TCKN biçim kontrolü (varsa): 10 veya 11 rakam
        var vkn = (TaxNoBox.Text ?? "").Trim();
        // An empty value passes. "123456789" fails on length, and "12345678A0" fails on the digit
        // check.
        if (vkn.Length > 0 && (vkn.Length is < 10 or > 11 || !vkn.All(char.IsDigit)))
        { ErrText.Text = "VKN 10, TCKN 11 haneli rakam olmalı."; TaxNoBox.Focus(); return; }

        // Only the name and tax number are trimmed; other fields are saved as typed.
        _c.Name = NameBox.Text.Trim();
        _c.Phone = PhoneBox.Text;
        _c.AltPhone = AltPhoneBox.Text;
        _c.Email = EmailBox.Text;
        _c.CompanyTitle = TitleBox.Text;
        _c.TaxNo = vkn;
        _c.TaxOffice = TaxOfficeBox.Text;
        _c.Address = AddressBox.Text;
        _c.Note = NoteBox.Text;
        _c.City = CityBox.Text;
        _c.District = DistrictBox.Text;

        // Disabled while saving so a second click cannot start another save; it is re-enabled only
        // on failure.
        OkBtn.IsEnabled = false;
        try
        {
            SavedId = await _customers.SaveAsync(_c);
            // Setting this closes the dialog with success only after the id is known.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrText.Text = "Kayıt hatası: " + ex.Message;
            OkBtn.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
