/*
 * Lets the user pick one spare part from the catalog. Each keystroke cancels the pending search
 * and starts a new one after a 200 ms pause, and only the latest search fills the list and message
 * line. The first search runs on Loaded with the seeded term. OK or double-click stores the
 * selection in Picked and closes with true, and cancel closes with false.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Views.Dialogs;

public partial class CatalogPickDialog : DialogBase
{
    private readonly ICatalogService _catalog;
    /// <summary>
    /// Token of the newest search. Each LoadAsync cancels it before replacing it.
    /// </summary>
    private CancellationTokenSource? _cts;
    public CatalogItem? Picked { get; private set; }

    public CatalogPickDialog(ICatalogService catalog, string? forItem = null, string? initialTerm = null)
    {
        InitializeComponent();
        _catalog = catalog;
        if (!string.IsNullOrWhiteSpace(forItem)) SubText.Text = "Fatura kalemi: " + forItem;
        // A non-empty term already raises TextChanged here and starts a search, which the Loaded
        // search then cancels.
        SearchBox.Text = initialTerm ?? "";
        Loaded += async (_, _) =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            await LoadAsync(SearchBox.Text);
        };
    }

    private async Task LoadAsync(string? term)
    {
        _cts?.Cancel();
        // The local copy keeps this call's own token, so a later call replacing _cts cannot change
        // the check below.
        var cts = _cts = new CancellationTokenSource();
        try
        {
            // Typing "f", "fi", "fil" within 200 ms cancels the first two delays, so only "fil"
            // reaches the service.
            await Task.Delay(200, cts.Token);
            var items = await _catalog.ListAsync(string.IsNullOrWhiteSpace(term) ? null : term.Trim(), ServiceItemKind.Part, false, 200);
            // ListAsync gets no token, so a result that arrives after a newer search started is
            // dropped here.
            if (cts.IsCancellationRequested) return;
            List.ItemsSource = items;
            MsgText.Text = items.Count == 0
                ? "Eşleşen ürün yok — 'Vazgeç' deyip yeni ürün olarak bırakabilirsiniz."
                : $"{items.Count} ürün";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { MsgText.Text = "Arama hatası: " + ex.Message; }
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => _ = LoadAsync(SearchBox.Text);

    private void List_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Ok_Click(sender, e);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With no selection the dialog stays open and only shows a hint.
        if (List.SelectedItem is not CatalogItem item) { MsgText.Text = "Listeden bir ürün seçin."; return; }
        Picked = item;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
