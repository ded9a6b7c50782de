/*
 * Holds one e-invoice line's import choices for binding: whether to import it, which existing
 * product it maps to, and its sales price text. The plain properties are set once as display text,
 * while the observable ones change when SetMatch applies a match result.
 */
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTix.WPF.Views.Dialogs;

// e-Faturadan tek satır: bu satırı içeri al mı, hangi ürüne bağlanacak,
// satışa girecekse fiyat.
public partial class ImportRow : ObservableObject
{
    public int LineId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public ParsedInvoiceLine Line { get; set; } = null!;
    public string SubText { get; set; } = string.Empty;
    public string QtyText { get; set; } = string.Empty;
    public string CostText { get; set; } = string.Empty;   // KDV hariç / dahil
    public string VatText { get; set; } = string.Empty;
    [ObservableProperty] private bool _import = true;
    [ObservableProperty] private string _salesPriceText = string.Empty;
    [ObservableProperty] private int? _matchedId;
    [ObservableProperty] private bool _isMatched;
    [ObservableProperty] private string _matchText = string.Empty;

    // Eşleme sonucunu uygula. Eşleşme VAR ve kartın satış fiyatı varsa satış kutusu o fiyatla
    // doldurulur; eşleşme yoksa yeni ürünün satış fiyatı KDV dahil fatura fiyatıdır. Eşleşme
    // var ama fiyat yoksa satış kutusuna dokunulmaz.
    public void SetMatch(int? id, string name, string source, decimal? unitPrice)
    {
        // An id of zero or below counts as no match. IsMatched is derived from MatchedId, so this
        // assignment must come first.
        MatchedId = id is > 0 ? id : null;
        IsMatched = MatchedId is not null;
        MatchText = IsMatched
            ? $"↔ mevcut ürün: {name}" + (string.IsNullOrWhiteSpace(source) ? "" : $" ({source})")
                + (unitPrice is > 0 ? $" · satış {unitPrice:#,##0.00} ₺" : " · satış fiyatı yok")
            : "🆕 yeni ürün oluşturulacak";
        // For example, SetMatch(7, name, source, 150) fills the box with 150, while SetMatch(0,
        // ...) fills it with the line's VAT-inclusive unit price instead.
        if (IsMatched && unitPrice is > 0)
            SalesPriceText = DecimalInput.Format(unitPrice.Value);
        else if (!IsMatched && Line is not null)
            SalesPriceText = DecimalInput.Format(Line.UnitPriceInclVat);
    }
}
