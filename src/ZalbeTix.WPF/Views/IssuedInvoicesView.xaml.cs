/*
 * Code-behind with no logic; the constructor just loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class IssuedInvoicesView : UserControl
{
    public IssuedInvoicesView()
    {
        InitializeComponent();
    }
}
