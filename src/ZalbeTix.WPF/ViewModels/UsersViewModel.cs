/*
 * Manages users and roles on one screen. Navigating here or toggling the inactive filter reloads
 * both lists from the user service, and each command opens an edit dialog or calls the service,
 * then reloads. LoadAsync is the shared refresh path. A sequence counter makes sure only the most
 * recent load fills the lists and clears the busy flag.
 */
using System.Collections.ObjectModel;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>
/// Kullanıcı &amp; Yetki: kullanıcı listesi, rol listesi ve yönetim.
/// </summary>
public partial class UsersViewModel : ViewModelBase, INavigatedTo
{
    private readonly IUserService _users;
    private readonly INavigationService _nav;
    private readonly ILogger<UsersViewModel> _logger;
    /// <summary>
    /// Each LoadAsync call increments this counter. An older call that finds its number is no
    /// longer current drops its results and leaves IsBusy to the newer call.
    /// </summary>
    private int _loadSeq;

    public ObservableCollection<User> Users { get; } = new();
    public ObservableCollection<Role> Roles { get; } = new();

    [ObservableProperty] private bool _includeInactive;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public UsersViewModel(IUserService users, INavigationService nav, ILogger<UsersViewModel> logger)
    {
        _users = users;
        _nav = nav;
        _logger = logger;
    }

    public void OnNavigatedTo() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        var seq = ++_loadSeq;
        IsBusy = true;
        try
        {
            var us = await _users.ListAsync(IncludeInactive);
            // If another load started while the users were being fetched, this call returns
            // without touching the lists. Its finally block then skips resetting IsBusy.
            if (seq != _loadSeq) return;
            Users.Clear();
            foreach (var x in us) Users.Add(x);

            var rs = await _users.GetRolesAsync();
            Roles.Clear();
            foreach (var r in rs) Roles.Add(r);
        }
        catch (Exception ex) { _logger.LogError(ex, "Kullanıcılar yüklenemedi"); StatusMessage = "Yükleme hatası: " + ex.Message; }
        finally { if (seq == _loadSeq) IsBusy = false; }
    }

    /// <summary>
    /// LoadAsync reads IncludeInactive, so each change of the filter reloads the lists with the new
    /// value.
    /// </summary>
    partial void OnIncludeInactiveChanged(bool value) => _ = LoadAsync();

    // ── Kullanıcı ──
    [RelayCommand] private async Task AddUserAsync()
    {
        // A null user opens the dialog in create mode. The roles are passed as a new list built
        // from the current collection.
        var dlg = new UserEditDialog(_users, null, Roles.ToList());
        // The lists are refreshed only when the dialog closes with a true result.
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    [RelayCommand] private async Task EditUserAsync(User? u)
    {
        if (u is null) return;
        var dlg = new UserEditDialog(_users, u, Roles.ToList());
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    [RelayCommand] private async Task ToggleUserActiveAsync(User? u)
    {
        if (u is null) return;
        // Kullanıcı kendi hesabını pasife alamasın.
        if (u.Id == CurrentSession.UserId && u.IsActive) { StatusMessage = "Kendi hesabını pasife alamazsın."; return; }
        // The negated IsActive flips the state: an active user becomes inactive, and an inactive
        // one becomes active again. A service exception is shown as the status message.
        try { await _users.SetActiveAsync(u.Id, !u.IsActive); await LoadAsync(); }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    // ── Roller ──
    [RelayCommand] private async Task AddRoleAsync()
    {
        var perms = await _users.GetPermissionsAsync();
        var dlg = new RoleEditDialog(_users, null, perms);
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    [RelayCommand] private async Task EditRoleAsync(Role? r)
    {
        if (r is null) return;
        var perms = await _users.GetPermissionsAsync();
        var dlg = new RoleEditDialog(_users, r, perms);
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    [RelayCommand] private async Task DeleteRoleAsync(Role? r)
    {
        // System roles return here before any confirmation is asked.
        if (r is null || r.IsSystem) return;
        if (!MessageDialog.Confirm("Rolü Sil", $"'{r.Name}' rolü silinsin mi?", "Sil", danger: true)) return;
        try
        {
            var ok = await _users.DeleteRoleAsync(r.Id);
            // A false result only sets the message. The lists are still reloaded.
            if (!ok) StatusMessage = "Rol silinemedi: sistem rolü ya da kullanıcısı var.";
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
