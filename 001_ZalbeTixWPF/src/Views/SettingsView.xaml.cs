using System.Windows;
using System.Windows.Controls;
using ZalbeTix.WPF.ViewModels;

namespace ZalbeTix.WPF.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    // SMS şifresi bağlanamaz: yazılan şifre ViewModel'e aktarılır (boşsa kayıtlı şifre değişmez).
    private void SmsPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.SmsPassword = SmsPasswordBox.Password;
    }
}
