/*
 * Wraps one quote item so text boxes can edit its description, quantity and unit price. Each edit
 * is parsed back into the item, the item's total is recalculated, a LineTotal change is raised,
 * and the owner's callback runs so it can refresh the quote totals. The constructor fills the
 * backing fields directly, so loading an item does not trigger the change hooks or the callback.
 */
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>
/// TeklifDialog satırının sarmalayıcısı — açıklama, miktar ve fiyat metin girdisini
/// QuoteItem'a yansıtır ve satır toplamını yeniden hesaplar.
/// </summary>
public sealed partial class QuoteLine : ObservableObject
{
    public QuoteItem Item { get; }
    private readonly Action _changed;

    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    private string _quantityText;

    [ObservableProperty]
    private string _unitPriceText;

    public QuoteLine(QuoteItem item, Action changed)
    {
        Item = item;
        _changed = changed;
        _description = item.Description;
        _quantityText = DecimalInput.Format(item.Quantity);
        _unitPriceText = DecimalInput.Format(item.UnitPrice);
        // Recalculated once here so LineTotal is current before the first binding reads it.
        item.Recalc();
    }

    public string KindLabel => Item.KindLabel;
    /// <summary>
    /// Setting Quantity goes through the text property, so it follows the same parse, recalc and
    /// callback path as typing.
    /// </summary>
    public decimal Quantity { get => Item.Quantity; set => QuantityText = DecimalInput.Format(value); }

    public decimal LineTotal => Item.LineTotal;

    partial void OnDescriptionChanged(string value) => Item.Description = value;

    partial void OnQuantityTextChanged(string value)
    {
        Item.Quantity = DecimalInput.Parse(value, 1m);
        // Recalc comes before the notification, and the callback comes last, so the owner sums
        // totals that are already up to date.
        Item.Recalc();
        OnPropertyChanged(nameof(LineTotal));
        _changed();
    }

    partial void OnUnitPriceTextChanged(string value)
    {
        Item.UnitPrice = DecimalInput.Parse(value, 0m);
        Item.Recalc();
        OnPropertyChanged(nameof(LineTotal));
        _changed();
    }
}
