/*
 * Code-behind for a view that copies each change in its PasswordBox into the Password property of
 * a LicenseViewModel DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using ZalbeTix.WPF.ViewModels;

namespace ZalbeTix.WPF.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }

    /// <summary>PasswordBox bağlanamaz; şifre ViewModel'e buradan yazılır.</summary>
    private void Password_Changed(object sender, RoutedEventArgs e)
    {
        // Any other DataContext leaves the typed password unwritten.
        if (DataContext is LicenseViewModel vm) vm.Password = PwdBox.Password;
    }
}
