/*
 * Carries the magnification of the main window onto dialogs. The magnification is the ScaleTransform
 * set as LayoutTransform on a window's content; a window without one has scale 1.
 */
using System.Windows;
using System.Windows.Media;

namespace ZalbeTix.WPF.Helpers;

public static class UiScale
{
    /// <summary>Ana pencerenin büyütmesini diyalog içeriğine uygular.</summary>
    public static void ApplyToDialog(Window dialog)
    {
        var main = Application.Current?.MainWindow;
        if (main is null || ReferenceEquals(main, dialog)) return;
        var sc = ScaleOf(main);
        if (Math.Abs(sc - 1.0) > 0.001 && dialog.Content is FrameworkElement content)
            content.LayoutTransform = new ScaleTransform(sc, sc);
    }

    /// <summary>Görselin bulunduğu pencerenin büyütmesi (yoksa 1).</summary>
    public static double ScaleOf(Visual visual)
    {
        var window = visual as Window ?? Window.GetWindow(visual);
        return (window?.Content as FrameworkElement)?.LayoutTransform is ScaleTransform st ? st.ScaleX : 1.0;
    }
}
