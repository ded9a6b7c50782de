/*
 * Shows one supplier card for editing, or a blank one when no existing supplier is given, and
 * saves it through the supplier service. The constructor copies the entity's fields into the text
 * boxes, and a non-blank prefill replaces the name only for a new card. Ok_Click validates, writes
 * the boxes back onto the same entity and awaits SaveAsync. The caller reads SavedId once
 * DialogResult is true.
 */
using System.Windows;
using System.Windows.Controls;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Tedarikçi kartı ekle/düzenle. <see cref="SavedId"/>: kaydedilen id.</summary>
public partial class SupplierEditDialog : DialogBase
{
    private readonly ISupplierService _suppliers;
    /// <summary>
    /// The entity is edited in place, so a caller's existing supplier has the typed values as soon
    /// as validation passes, before the save is attempted.
    /// </summary>
    private readonly Supplier _s;
    public int SavedId { get; private set; }

    /// <param name="prefill">Yeni ekleme için adayın gelen faturadaki
    /// unvanı — ad kutusu buradaki değerle başlar.</param>
    public SupplierEditDialog(ISupplierService suppliers, Supplier? existing, string? prefill = null)
    {
        InitializeComponent();
        _suppliers = suppliers;
        _s = existing ?? new Supplier();
        TitleText.Text = existing == null ? "🏭 Yeni Tedarikçi" : "🏭 Tedarikçi Kartı";
        NameBox.Text = _s.Name;
        TaxNoBox.Text = _s.TaxNo;
        TaxOfficeBox.Text = _s.TaxOffice;
        PhoneBox.Text = _s.Phone;
        EmailBox.Text = _s.Email;
        AddressBox.Text = _s.Address;
        NoteBox.Text = _s.Note;
        if (existing == null && !string.IsNullOrWhiteSpace(prefill))
            NameBox.Text = prefill.Trim();
        Loaded += (_, _) => NameBox.Focus();
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ErrText.Text = "Unvan / ad zorunlu.";
            NameBox.Focus();
            return;
        }
        // VKN boşsa dokunma; doluysa biçimi sağlama et.
        var tax = (TaxNoBox.Text ?? "").Trim();
        if (tax.Length > 0)
        {
            // A blank tax number is stored as an empty string. Any other value must be 10 or 11
            // digits, so "123456789" is refused and "1234567890" passes.
            if (tax.Length is < 10 or > 11 || !tax.All(char.IsDigit))
            {
                ErrText.Text = "VKN 10, TCKN 11 haneli rakam olmalı.";
                TaxNoBox.Focus();
                return;
            }
        }
        _s.Name = NameBox.Text.Trim();
        _s.TaxNo = tax;
        _s.TaxOffice = TaxOfficeBox.Text;
        _s.Phone = PhoneBox.Text;
        _s.Email = EmailBox.Text;
        _s.Address = AddressBox.Text;
        _s.Note = NoteBox.Text;
        // Disabled while the save runs so a second click or Enter cannot start another SaveAsync.
        // It is re-enabled only on failure, because success closes the dialog.
        OkBtn.IsEnabled = false;
        try
        {
            // SavedId takes the id returned by the service, which is what the caller gets back for
            // a new card.
            SavedId = await _suppliers.SaveAsync(_s);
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
