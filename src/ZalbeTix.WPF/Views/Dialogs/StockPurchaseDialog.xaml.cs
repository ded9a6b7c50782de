/*
 * Records one purchase of a part bought without an e-invoice: the chosen part is received into
 * stock at the typed unit cost (movement RefType "Purchase", the document number as its
 * reference), and when a supplier is chosen the total is written to that supplier's account as a
 * purchase invoice. Summary describes what was recorded, for the caller's status line.
 */
using System.Windows;
using System.Windows.Controls;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;
using ZalbeTix.WPF.Services;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Perakende alış: stok girişi + (tedarikçi seçildiyse) cariye alış faturası.</summary>
public partial class StockPurchaseDialog : DialogBase
{
    private readonly ICatalogService _catalog;
    private readonly IStockService _stock;
    private readonly ISupplierService _suppliers;

    /// <summary>Kayıttan sonra dolar.</summary>
    public string Summary { get; private set; } = string.Empty;

    public StockPurchaseDialog(ICatalogService catalog, IStockService stock, ISupplierService suppliers)
    {
        InitializeComponent();
        _catalog = catalog;
        _stock = stock;
        _suppliers = suppliers;
        DatePick.SelectedDate = DateTime.Today;
        Loaded += async (_, _) =>
        {
            try
            {
                ItemCombo.ItemsSource = await _catalog.ListAsync(null, ServiceItemKind.Part, false, 5000);
                SupplierCombo.ItemsSource = await _suppliers.ListAsync(null, 1000);
            }
            catch (Exception ex) { ErrText.Text = "Yükleme hatası: " + ex.Message; }
            ItemCombo.Focus();
        };
    }

    /// <summary>Maliyet, seçilen parçanın kartındaki maliyetle başlar.</summary>
    private void Item_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ItemCombo.SelectedItem is CatalogItem it && it.Cost > 0) CostBox.Text = DecimalInput.Format(it.Cost);
    }

    private void Amount_Changed(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded) return;
        TotalText.Text = $"Toplam: {DecimalInput.Parse(QtyBox.Text) * DecimalInput.Parse(CostBox.Text):#,##0.00} ₺";
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (ItemCombo.SelectedItem is not CatalogItem item) { ErrText.Text = "Listeden bir parça seçin."; return; }
        var qty = DecimalInput.Parse(QtyBox.Text);
        var cost = DecimalInput.Parse(CostBox.Text);
        if (qty <= 0) { ErrText.Text = "Miktar 0'dan büyük olmalı."; QtyBox.Focus(); return; }
        if (cost < 0) { ErrText.Text = "Maliyet eksi olamaz."; CostBox.Focus(); return; }
        var supplier = SupplierCombo.SelectedItem as Supplier;
        var docNo = string.IsNullOrWhiteSpace(DocBox.Text) ? null : DocBox.Text.Trim();
        var note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        var total = Math.Round(qty * cost, 2);

        OkBtn.IsEnabled = false;
        try
        {
            await _stock.ReceiveAsync(item.Id, qty, cost, "Purchase", docNo, CurrentSession.UserIdOrNull,
                string.Join(" · ", new[] { "Alış", supplier?.Name, note }.Where(s => !string.IsNullOrWhiteSpace(s))));
            Summary = $"✓ {item.Name}: +{qty:0.###} {item.Unit} alındı";
            if (supplier != null && total > 0)
            {
                await _suppliers.AddInvoiceAsync(supplier.Id, total, docNo, null, DatePick.SelectedDate ?? DateTime.Today,
                    note ?? $"Alış · {item.Name} × {qty:0.###}", CurrentSession.UserIdOrNull);
                Summary += $" · {supplier.Name} carisine {total:#,##0.00} ₺ borç yazıldı";
            }
            DialogResult = true;
        }
        catch (Exception ex) { ErrText.Text = "Kayıt hatası: " + ex.Message; OkBtn.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
