/*
 * Creates or edits a user and hands it, with an optional PIN, to the user service. The caller
 * supplies the role list, and the constructor preselects a role from it. Ok_Click validates the
 * name, role and PIN, copies the fields onto the same User object and awaits SaveAsync.
 */
using System.Windows;
using System.Windows.Controls;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Kullanıcı ekle/düzenle: ad + rol + telefon + aktif + (PIN). Düzenlemede
/// PIN boş kalırsa değişmez.</summary>
public partial class UserEditDialog : DialogBase
{
    private readonly IUserService _users;
    private readonly User _u;
    private readonly bool _isNew;

    public UserEditDialog(IUserService users, User? existing, IReadOnlyList<Role> roles)
    {
        InitializeComponent();
        _users = users;
        _isNew = existing == null;
        _u = existing ?? new User();
        TitleText.Text = _isNew ? "🔐 Yeni Kullanıcı" : "🔐 Kullanıcı";
        RoleBox.ItemsSource = roles;
        // Prefers the user's current role, then the first role with IsAdmin false, then the first
        // role. With an empty list nothing is selected, and Ok_Click stops at the role check.
        RoleBox.SelectedItem = roles.FirstOrDefault(r => r.Id == _u.RoleId)
                               ?? roles.FirstOrDefault(r => !r.IsAdmin) ?? roles.FirstOrDefault();
        NameBox.Text = _u.Name;
        PhoneBox.Text = _u.Phone;
        ActiveBox.IsChecked = _u.IsActive;
        if (!_isNew) PinLbl.Text = "Yeni PIN (boş bırakılırsa değişmez)";
        Loaded += (_, _) => NameBox.Focus();
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ErrText.Text = "Ad zorunlu."; return; }
        if (RoleBox.SelectedItem is not Role role) { ErrText.Text = "Rol seçin."; return; }
        var pin = PinBox.Password;
        // A PIN is required for a new user. When editing, an empty PIN keeps the current one and
        // reaches SaveAsync as null.
        if (_isNew && pin.Length == 0) { ErrText.Text = "Yeni kullanıcı için PIN zorunlu."; return; }
        if (pin.Length > 0)
        {
            // A typed PIN must be exactly four digits, so "123" and "12a4" are refused. It is
            // compared with the repeat box only after this check.
            if (pin.Length != ViewModels.LoginViewModel.PinLength || !pin.All(char.IsDigit))
            { ErrText.Text = "PIN 4 haneli rakam olmalı."; return; }
            if (pin != Pin2Box.Password) { ErrText.Text = "PIN'ler eşleşmiyor."; return; }
        }

        _u.Name = NameBox.Text.Trim();
        _u.RoleId = role.Id;
        _u.Phone = PhoneBox.Text;
        _u.IsActive = ActiveBox.IsChecked == true;
        // Disabled during the save to block a second submit. It is re-enabled only on failure,
        // because success closes the dialog.
        OkBtn.IsEnabled = false;
        try
        {
            await _users.SaveAsync(_u, pin.Length > 0 ? pin : null);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrText.Text = ex.Message;
            OkBtn.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
