/*
 * Code-behind with no logic of its own; the constructor just loads XAML.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class ServiceDashboardView : UserControl
{
    public ServiceDashboardView()
    {
        InitializeComponent();
    }
}
