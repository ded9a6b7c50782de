/*
 * Code-behind that does nothing beyond loading the control's XAML markup.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
