/*
 * Creates or edits one catalog card (part or labour): kind, name, code, unit, sale price and cost.
 * A new card starts with the kind the caller passes. On OK the name is required and the price and
 * cost may not be negative; the form is then copied into the item and saved through the catalog
 * service, and the dialog closes with true.
 */
using System.Windows;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Parça / işçilik kartı ekleme ve düzenleme.</summary>
public partial class CatalogItemEditDialog : DialogBase
{
    private readonly ICatalogService _catalog;
    private readonly CatalogItem _item;

    public CatalogItemEditDialog(ICatalogService catalog, CatalogItem? existing, ServiceItemKind defaultKind)
    {
        InitializeComponent();
        _catalog = catalog;
        _item = existing ?? new CatalogItem { Kind = defaultKind };

        TitleText.Text = existing is null ? "➕ Yeni Kart" : "✏ Kartı Düzenle";
        KindLabor.IsChecked = _item.Kind == ServiceItemKind.Labor;
        KindPart.IsChecked = _item.Kind != ServiceItemKind.Labor;
        NameBox.Text = _item.Name;
        CodeBox.Text = _item.Code;
        UnitBox.Text = _item.Unit;
        PriceBox.Text = DecimalInput.Format(_item.UnitPrice);
        CostBox.Text = DecimalInput.Format(_item.Cost);
        Loaded += (_, _) => NameBox.Focus();
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ErrText.Text = "Ad zorunlu."; NameBox.Focus(); return; }
        var price = DecimalInput.Parse(PriceBox.Text, -1m);
        var cost = DecimalInput.Parse(CostBox.Text, 0m);
        if (price < 0) { ErrText.Text = "Geçerli bir satış fiyatı girin."; PriceBox.Focus(); return; }
        if (cost < 0) { ErrText.Text = "Maliyet eksi olamaz."; CostBox.Focus(); return; }

        _item.Kind = KindLabor.IsChecked == true ? ServiceItemKind.Labor : ServiceItemKind.Part;
        _item.Name = NameBox.Text.Trim();
        _item.Code = string.IsNullOrWhiteSpace(CodeBox.Text) ? null : CodeBox.Text.Trim();
        _item.Unit = string.IsNullOrWhiteSpace(UnitBox.Text) ? "Adet" : UnitBox.Text.Trim();
        _item.UnitPrice = price;
        _item.Cost = cost;

        OkBtn.IsEnabled = false;
        try
        {
            await _catalog.SaveAsync(_item);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrText.Text = "Kayıt hatası: " + ex.Message;
            OkBtn.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
