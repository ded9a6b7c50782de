/*
 * Code-behind with no logic of its own; the constructor only builds the XAML-declared content.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class EfaturaInboxView : UserControl
{
    public EfaturaInboxView()
    {
        InitializeComponent();
    }
}
