/*
 * Shell window code-behind: a single left click on the top bar drags the window, but only while
 * the window is in its normal state.
 */
using System.Windows;
using System.Windows.Input;

namespace ZalbeTix.WPF;

/// <summary>Kabuk penceresi; DataContext = MainWindowViewModel (App atar).</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1 && WindowState == WindowState.Normal) DragMove();
    }
}
