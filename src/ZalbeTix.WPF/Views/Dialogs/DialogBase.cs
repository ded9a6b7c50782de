/*
 * Common base for the application's dialogs: a borderless, transparent, fixed-size window that
 * sizes to its content, closes with a false result on Escape and can be dragged from any point
 * outside a text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalbeTix.WPF.Helpers;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>
/// Tüm uygulama diyaloglarının ortak ayarı: pencere çerçevesiz (AllowsTransparency),
/// şeffaf zemin, sahip-bağlı merkezleme, Escape ile iptal (DialogResult=false).
/// XAML'de <c>&lt;views:DialogBase ...&gt;</c> ile yeniden kullanılır.
/// </summary>
public class DialogBase : Window
{
    public DialogBase()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;

        // Dialog yalnızca AÇIK pencere varsa ona bağlanır (ShowDialog hata fırlatmasın).
        var main = Application.Current?.MainWindow;
        Owner = (main is { IsLoaded: true }) ? main : null;
        if (Owner is null) WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Arayüz ölçeği, pencere başlatılırken uygulanır.
        Initialized += (_, _) => UiScale.ApplyToDialog(this);

        // The preview stage catches Escape before a focused child control can handle it.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        };
        // With no title bar, a left press anywhere except a text box starts a window drag; any
        // exception from DragMove, such as when the button is already released, is swallowed.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is TextBox) return;
            if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
        };
    }
}
