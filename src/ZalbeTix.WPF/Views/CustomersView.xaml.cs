/*
 * The constructor only calls InitializeComponent, which builds the view from its XAML.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        InitializeComponent();
    }
}
