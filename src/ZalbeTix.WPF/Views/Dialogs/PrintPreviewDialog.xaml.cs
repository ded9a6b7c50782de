/*
 * Shows a fixed document in a stripped-down viewer with a page count and, when a print callback is
 * given, a print button. The callback reports whether printing went through. Only a true result
 * sets Printed and closes the dialog, while a false result or an exception leaves it open with a
 * hint.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ZalbeTix.WPF.Views.Dialogs;

public partial class PrintPreviewDialog : DialogBase
{
    /// <summary>Önizleme içinde "Yazdır" denmişse ve başarılıysa yazdırma yapılmıştır.</summary>
    public bool Printed { get; private set; }

    private readonly System.Func<bool>? _print;

    public PrintPreviewDialog(FixedDocument doc, string title, System.Func<bool>? print)
    {
        InitializeComponent();
        _print = print;
        TitleText.Text = "👁 " + title;
        Viewer.Document = doc;
        PageText.Text = doc.Pages.Count == 1 ? "1 sayfa" : $"{doc.Pages.Count} sayfa";
        if (print == null) PrintBtn.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The viewer's template parts exist in the visual tree only once it has loaded, so the
    /// toolbars and the find bar are hidden here rather than in the constructor.
    /// </summary>
    private void Viewer_Loaded(object sender, RoutedEventArgs e)
    {
        // DocumentViewer'ın kendi araç çubuklarını kaldır (üst yazdırma/büyüt çubuğu, alt sayfa çubuğu)
        foreach (var tb in FindChildren<ToolBar>(Viewer))
            tb.Visibility = Visibility.Collapsed;
        // Arama çubuğunun boş alanını da gizle
        foreach (var host in FindChildren<ContentControl>(Viewer))
            if (host.Name == "PART_FindToolBarHost") host.Visibility = Visibility.Collapsed;
        // Any failure to fit the page to the width is ignored, so the preview still opens.
        try { Viewer.FitToWidth(); } catch { }
    }

    /// <summary>
    /// Walks the visual tree depth-first and lazily, yielding every match, including ones nested
    /// inside other matches.
    /// </summary>
    private static IEnumerable<T> FindChildren<T>(DependencyObject root) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T t) yield return t;
            foreach (var d in FindChildren<T>(child)) yield return d;
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_print == null) return;
        try
        {
            if (_print())
            {
                Printed = true;
                DialogResult = true;
            }
            else
                HintText.Text = "Yazdırma iptal edildi.";
        }
        catch (System.Exception ex)
        {
            HintText.Text = "Yazdırma hatası: " + ex.Message;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
