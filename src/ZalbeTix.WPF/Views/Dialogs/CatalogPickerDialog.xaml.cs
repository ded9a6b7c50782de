/*
 * Stays open while the user adds many catalog items. Each pick hands the item and a quantity to
 * the caller's callback and bumps a counter. Search text and the kind filter restart a 200 ms
 * delayed load, and a single result whose code equals a search of 4 or more characters is
 * preselected. Enter in the search box, Enter or double-click in the list, and each row's button
 * all go through Pick. Closing returns true only if at least one row was added.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>
/// Toplu katalog seçici — açık kalır, listeye ekle.
/// onPicked: (ürün, miktar) → çağıran sepete ekler.
/// </summary>
public partial class CatalogPickerDialog : DialogBase
{
    private readonly ICatalogService _catalog;
    private readonly Action<CatalogItem, decimal> _onPicked;
    /// <summary>
    /// Rows handed to the callback so far. It decides the dialog result.
    /// </summary>
    private int _added;
    private CancellationTokenSource? _cts;

    public CatalogPickerDialog(ICatalogService catalog, Action<CatalogItem, decimal> onPicked)
    {
        InitializeComponent();
        _catalog = catalog;
        _onPicked = onPicked;
        Loaded += async (_, _) => { SearchBox.Focus(); await LoadAsync(); };
    }

    /// <summary>
    /// Index 0 and any other index mean no kind filter.
    /// </summary>
    private ServiceItemKind? SelectedKind => KindList.SelectedIndex switch
    {
        1 => ServiceItemKind.Part, 2 => ServiceItemKind.Labor, _ => null,
    };

    private async Task LoadAsync()
    {
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        try
        {
            await Task.Delay(200, cts.Token);
            // The raw, untrimmed text is passed, with up to 500 items.
            var items = await _catalog.ListAsync(SearchBox.Text, SelectedKind, false, 500);
            if (cts.IsCancellationRequested) return;
            ItemList.ItemsSource = items;
            var term = SearchBox.Text.Trim();
            // "ab12" with the single result code "AB12" selects it. "ab1" is too short to
            // preselect, even with one match.
            if (items.Count == 1 && term.Length >= 4 &&
                string.Equals(items[0].Code, term, StringComparison.OrdinalIgnoreCase))
            {
                ItemList.SelectedIndex = 0;
                AddedText.Text = "Bulundu: " + items[0].Name + " — eklemek için Enter / çift tık";
            }
        }
        catch (TaskCanceledException) { }
        catch (Exception ex) { AddedText.Text = "Hata: " + ex.Message; }
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => _ = LoadAsync();

    private void Search_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Uses the selection, otherwise the only listed item. With several items and none
            // selected nothing is added, but Enter is still consumed.
            var item = ItemList.SelectedItem as CatalogItem
                       ?? (ItemList.Items.Count == 1 ? ItemList.Items[0] as CatalogItem : null);
            if (item != null)
            {
                Pick(item);
                // Clearing fires TextChanged, which reloads the list for an empty term.
                SearchBox.Clear();
            }

            e.Handled = true;
        }
        else if (e.Key == Key.Down && ItemList.Items.Count > 0)
        {
            // Focus moves into the list, selecting the first row if none, so further keys reach
            // ItemList_KeyDown.
            if (ItemList.SelectedIndex < 0) ItemList.SelectedIndex = 0;
            (ItemList.ItemContainerGenerator.ContainerFromIndex(ItemList.SelectedIndex) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Changes before the window loads are skipped, since the Loaded handler makes the first
    /// search.
    /// </summary>
    private void Kind_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) _ = LoadAsync(); }

    private void Pick(CatalogItem item)
    {
        // Unparsable text gives 1, and zero or negative values also become 1, e.g. "-3" → 1.
        var qty = DecimalInput.Parse(QtyBox.Text, 1);
        if (qty <= 0) qty = 1;
        _onPicked(item, qty);
        _added++;
        AddedText.Text = $"✓ {_added} satır eklendi (son: {item.Name})";
        QtyBox.Text = "1"; // sonraki için sıfırla
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag is bound to its row's item, so it adds that row whatever is selected.
        if (sender is FrameworkElement { Tag: CatalogItem item }) Pick(item);
    }

    private void ItemList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemList.SelectedItem is CatalogItem item) Pick(item);
    }

    private void ItemList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ItemList.SelectedItem is CatalogItem item)
        {
            Pick(item);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Closes with false when nothing was added.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = _added > 0;
}
