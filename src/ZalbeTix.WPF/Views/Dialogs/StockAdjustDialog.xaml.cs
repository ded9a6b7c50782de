/*
 * Records one manual stock movement for a catalog item. The on-hand figure starts from the item
 * and is refreshed from the stock service on load, and it drives both the preview and count mode.
 * Delta turns the quantity and the chosen mode into a signed movement, UpdateDelta previews it,
 * and Ok_Click maps the mode to a reason and label, records the movement and fills Summary for the
 * caller.
 */
using System.Windows;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;
using ZalbeTix.WPF.Services;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>
/// Stok düzeltme — iade girişi / tedarikçi iadesi / elle çıkış / sayım.
/// </summary>
public partial class StockAdjustDialog : DialogBase
{
    /// <summary>
    /// Filled only after a successful save.
    /// </summary>
    public string Summary { get; private set; } = string.Empty;

    private readonly IStockService _stock;
    private readonly CatalogItem _item;
    private decimal _onHand;

    public StockAdjustDialog(IStockService stock, CatalogItem item)
    {
        InitializeComponent();
        _stock = stock;
        _item = item;
        TitleText.Text = "↕ " + item.Name;
        _onHand = item.OnHand ?? 0;
        OnHandText.Text = $"Eldeki: {_onHand:0.###} {item.Unit}" + (string.IsNullOrWhiteSpace(item.Code) ? "" : "  ·  " + item.Code);
        // Maliyet, katalog kartındaki maliyetle başlar
        if (item.Cost > 0) CostBox.Text = DecimalInput.Format(item.Cost);
        Loaded += async (_, _) =>
        {
            // A failed refresh is ignored and the catalog value stays; the refreshed text drops
            // the item code.
            try { _onHand = await _stock.GetOnHandAsync(item.Id); OnHandText.Text = $"Eldeki: {_onHand:0.###} {item.Unit}"; } catch { }
            UpdateDelta();
            QtyBox.Focus(); QtyBox.SelectAll();
        };
    }

    private bool IsCount => ModeCount.IsChecked == true;

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // The first radio button is checked in XAML, so this handler fires during
        // InitializeComponent before the later controls exist; the IsLoaded guard skips that call.
        if (!IsLoaded) return;
        QtyLbl.Text = IsCount ? "Sayılan (gerçek) miktar" : "Miktar";
        // Count mode starts at the on-hand value, so the delta starts at zero.
        if (IsCount) QtyBox.Text = DecimalInput.Format(_onHand); // sayım: eldekiyle önden doldur
        UpdateDelta();
    }

    private void Qty_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateDelta();

    /// <summary>Yapılacak hareketin işaretli miktarı (sayımda gerçek fark).</summary>
    private decimal Delta()
    {
        var v = DecimalInput.Parse(QtyBox.Text, 0m);
        // On hand 12, counted 9.5: the movement is -2.5, rounded to three decimals.
        if (IsCount) return Math.Round(v - _onHand, 3);
        // The typed sign is ignored: return-in adds the absolute value and the other modes
        // subtract it, so -5 entered as a return-in gives +5.
        return ModeReturnIn.IsChecked == true ? Math.Abs(v) : -Math.Abs(v);
    }

    private void UpdateDelta()
    {
        if (!IsLoaded) return;
        var d = Delta();
        DeltaText.Text = d == 0 ? "Değişiklik yok"
            : $"Hareket: {(d > 0 ? "+" : "")}{d:0.###}  →  yeni eldeki: {_onHand + d:0.###}";
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        var delta = Delta();
        if (delta == 0) { ErrText.Text = IsCount ? "Sayım eldekiyle aynı; değişiklik yok." : "Miktar 0 olamaz."; return; }
        // Return-in and supplier return share the Return reason; only the note label tells them
        // apart.
        var reason = IsCount ? StockMoveReason.Count
            : ModeOut.IsChecked == true ? StockMoveReason.Adjustment
            : StockMoveReason.Return;
        var label = IsCount ? "Sayım düzeltme"
            : ModeReturnIn.IsChecked == true ? "İade girişi"
            : ModeReturnOut.IsChecked == true ? "Tedarikçiye iade"
            : "Elle çıkış";
        var note = NoteBox.Text.Trim();
        OkBtn.IsEnabled = false;
        try
        {
            await _stock.RecordAsync(new StockMovement
            {
                CatalogItemId = _item.Id, Delta = delta, Reason = reason,
                RefType = "Manual", UnitCost = DecimalInput.Parse(CostBox.Text, 0m),
                UserId = CurrentSession.UserIdOrNull,
                Note = string.IsNullOrWhiteSpace(note) ? label : label + " · " + note
            });
            // Uses the on-hand value the dialog last knew, not a re-read after saving.
            Summary = $"✓ {_item.Name}: {label} {(delta > 0 ? "+" : "")}{delta:0.###} → eldeki {_onHand + delta:0.###}";
            DialogResult = true;
        }
        catch (Exception ex) { ErrText.Text = "Kayıt hatası: " + ex.Message; OkBtn.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
