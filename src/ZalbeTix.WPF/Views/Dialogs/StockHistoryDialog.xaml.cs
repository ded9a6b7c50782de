/*
 * Shows one catalog item's stock movements. On load it fetches up to 500 movements, sorts them by
 * Id, and adds up a running balance from zero, oldest first. It then reverses the rows so the
 * newest is on top. Costs show only when the session may view them, and a load failure is shown in
 * the status text.
 */
using System.Windows;
using System.Windows.Media;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Bir stok kartının kronolojik hareketi — kim/ne zaman, giriş/çıkış, maliyet, eldeki etki (denetim).</summary>
public partial class StockHistoryDialog : DialogBase
{
    private readonly IStockService _stock;
    private readonly CatalogItem _item;

    public StockHistoryDialog(IStockService stock, CatalogItem item)
    {
        InitializeComponent();
        _stock = stock; _item = item;
        TitleText.Text = "📜 " + item.Name;
        // Empty parts such as a null OnHand or a blank unit are dropped before joining, so no
        // separator is left dangling; code "A1", blank unit and on-hand 2.5 give "A1  ·  eldeki
        // 2.5".
        SubText.Text = string.Join("  ·  ", new[] { item.Code, item.Unit, item.OnHand.HasValue ? $"eldeki {item.OnHand:0.###}" : null }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (!Services.CurrentSession.CanViewCost) CostHdr.Visibility = Visibility.Collapsed;   // alış maliyeti gizli
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // The running sum below is only correct in oldest-first order, which this code takes
            // from ascending Id.
            var hist = (await _stock.HistoryAsync(_item.Id, 500)).OrderBy(m => m.Id).ToList();   // kronolojik
            decimal running = 0; var rows = new List<Row>();
            foreach (var m in hist)
            {
                // Deltas +5 then -2 give balances 5 and then 3.
                running += m.Delta;
                rows.Add(new Row(m.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), Label(m.Reason),
                    (m.Delta > 0 ? "+" : "") + m.Delta.ToString("0.###"),
                    m.Delta >= 0 ? Brushes.SeaGreen : Brushes.IndianRed,
                    running.ToString("0.###"),
                    Services.CurrentSession.CanViewCost && m.UnitCost > 0 ? m.UnitCost.ToString("#,##0.00") : "",
                    string.Join(" · ", new[] { RefLabel(m), m.Note }.Where(s => !string.IsNullOrWhiteSpace(s)))));
            }
            // The list is reversed only after summing, so each row keeps the balance as it stood
            // after its own movement.
            rows.Reverse();                     // en yeni üstte
            List.ItemsSource = rows;
            MsgText.Text = rows.Count == 0 ? "Hareket yok." : $"{rows.Count} hareket · eldeki {running:0.###}";
        }
        catch (Exception ex) { MsgText.Text = "Yükleme hatası: " + ex.Message; }
    }

    private static string Label(StockMoveReason r) => r switch
    {
        StockMoveReason.ServiceUsage => "🔧 İş emri satışı",
        StockMoveReason.Receipt => "📥 Manuel alım",
        StockMoveReason.Adjustment => "➖ Elle çıkış",
        StockMoveReason.Count => "🔢 Sayım düzeltme",
        StockMoveReason.Return => "↩ İade",
        _ => r.ToString(),
    };

    /// <summary>
    /// When a reference is missing, this returns an empty string, which the Source join then
    /// filters out.
    /// </summary>
    private static string RefLabel(StockMovement m) => m.RefType switch
    {
        "ServiceTicket" when m.RefId.HasValue => $"İş emri (id {m.RefId})",
        "Purchase" when !string.IsNullOrWhiteSpace(m.RefUuid) => "Belge " + m.RefUuid,
        "Efatura" when !string.IsNullOrWhiteSpace(m.RefUuid) => "ETTN " + m.RefUuid,
        _ => "",
    };

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    public sealed record Row(string When, string ReasonLabel, string DeltaText, Brush DeltaBrush, string Running, string CostText, string Source);
}
