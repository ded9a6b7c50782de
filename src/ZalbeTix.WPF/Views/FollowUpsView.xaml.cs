/*
 * Code-behind that only builds the control's XAML content; it holds no behaviour.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class FollowUpsView : UserControl
{
    public FollowUpsView()
    {
        InitializeComponent();
    }
}
