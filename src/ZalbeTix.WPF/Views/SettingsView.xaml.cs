using System.Windows;
using System.Windows.Controls;
using ZalbeTix.WPF.ViewModels;

namespace ZalbeTix.WPF.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // Kayıttan sonra ViewModel şifreyi boşaltınca kutu da boşalır.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is SettingsViewModel vm)
                vm.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(vm.SmsPassword) && vm.SmsPassword.Length == 0) SmsPasswordBox.Clear(); };
        };
    }

    // SMS şifresi bağlanamaz: yazılan şifre ViewModel'e aktarılır (boşsa kayıtlı şifre değişmez).
    private void SmsPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.SmsPassword = SmsPasswordBox.Password;
    }
}
