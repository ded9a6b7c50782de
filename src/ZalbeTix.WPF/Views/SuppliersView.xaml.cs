/*
 * Code-behind with no logic; the constructor only builds the XAML layout.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class SuppliersView : UserControl
{
    public SuppliersView()
    {
        InitializeComponent();
    }
}
