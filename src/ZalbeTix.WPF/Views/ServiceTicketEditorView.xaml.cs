/*
 * Code-behind that only loads the control's XAML content and adds nothing else.
 */
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views;

public partial class ServiceTicketEditorView : UserControl
{
    public ServiceTicketEditorView()
    {
        InitializeComponent();
    }
}
