/*
 * Code-behind with no logic; only the XAML-declared content is built here.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class QuotesView : UserControl
{
    public QuotesView()
    {
        InitializeComponent();
    }
}
