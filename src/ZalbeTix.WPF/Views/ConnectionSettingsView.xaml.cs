/*
 * Keeps the PasswordBox and ConnectionSettingsViewModel.Password in step by hand, copying the
 * saved value in on load and each edit back out. If DataContext is any other type, both handlers
 * do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using ZalbeTix.WPF.ViewModels;

namespace ZalbeTix.WPF.Views;

public partial class ConnectionSettingsView : UserControl
{
    public ConnectionSettingsView()
    {
        InitializeComponent();
    }

    // PasswordBox bağlanamaz: kayıtlı şifre açılışta kutuya, yazılan şifre ViewModel'e aktarılır.
    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // The value is copied only when it differs. This avoids raising PasswordChanged and
        // writing the same value straight back.
        if (DataContext is ConnectionSettingsViewModel vm && PasswordBox.Password != vm.Password)
            PasswordBox.Password = vm.Password;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConnectionSettingsViewModel vm) vm.Password = PasswordBox.Password;
    }
}
