/*
 * Edits a role, or a new blank one when none is given. It loads the name, the admin flag and one
 * checkbox per available permission, and disables the list while admin is ticked. On save it
 * writes the form back into the role and hands it to the user service, closing only if that call
 * succeeds.
 */
using System.Linq;
using System.Windows;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Rol düzenleme — admin rollerinde izin listesi devre dışı, sistem rollerinde ad ve admin değiştirilemez.</summary>
public partial class RoleEditDialog : DialogBase
{
    private readonly IUserService _users;
    private readonly Role _r;
    private readonly List<PermCheck> _perms;

    public RoleEditDialog(IUserService users, Role? existing, IReadOnlyList<Permission> permissions)
    {
        InitializeComponent();
        _users = users;
        _r = existing ?? new Role();
        TitleText.Text = existing == null ? "🔐 Yeni Rol" : "🔐 Rol";
        NameBox.Text = _r.Name;
        // System roles keep their name and admin flag locked, but their permissions stay editable.
        NameBox.IsEnabled = !_r.IsSystem;
        AdminBox.IsChecked = _r.IsAdmin;
        AdminBox.IsEnabled = !_r.IsSystem;
        // A permission starts ticked when the role's code list contains its code, ignoring case.
        _perms = permissions.Select(p => new PermCheck(p.Code, p.Name) { Checked = _r.Permissions.Contains(p.Code, StringComparer.OrdinalIgnoreCase) }).ToList();
        PermList.ItemsSource = _perms;
        // Applies the list's enabled state for the loaded admin flag whether or not the assignment
        // above raised a checkbox event.
        Admin_Changed(this, new RoutedEventArgs());
        Loaded += (_, _) => NameBox.Focus();
    }

    private void Admin_Changed(object sender, RoutedEventArgs e) => PermList.IsEnabled = !AdminBox.IsChecked.GetValueOrDefault();

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ErrText.Text = "Rol adı zorunlu."; return; }
        _r.Name = NameBox.Text.Trim();
        _r.IsAdmin = AdminBox.IsChecked.GetValueOrDefault();
        // The role's list is rebuilt only from the shown permissions, so codes outside that list
        // are dropped. Ticked codes are kept even for an admin role.
        _r.Permissions = _perms.Where(p => p.Checked).Select(p => p.Code).ToList();
        // Disabled while the save is awaited to block a second click; it is re-enabled with the
        // error text if the save throws.
        OkBtn.IsEnabled = false;
        try { await _users.SaveRoleAsync(_r); DialogResult = true; }
        catch (Exception ex) { ErrText.Text = ex.Message; OkBtn.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Rol izni satırı — onay kutusu bağlaması.</summary>
    private sealed partial class PermCheck : ObservableObject
    {
        [ObservableProperty]
        private bool _checked;

        public PermCheck(string code, string name) { Code = code; Name = name; }
        public string Code { get; }
        public string Name { get; }
    }
}
