/*
 * Code-behind that only builds the XAML layout; it holds no behaviour.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}
