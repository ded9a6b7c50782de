/*
 * Loads every part, active or not and up to 5000, with its current on-hand quantity into rows.
 * Staff type counted quantities, and on confirmation one count-adjustment stock movement is
 * recorded for each row whose count differs. Each Row recomputes its difference display when its
 * text changes, then calls back into the dialog to refresh the summary line. The list shown is a
 * filtered copy of _all, rebuilt by ApplyFilter, and rows left blank or unreadable are never booked. Movements
 * are written one at a time; failures are collected and reported, and the dialog still closes with
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;
using ZalbeTix.WPF.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Toplu stok sayımı: tüm parçalar, eldeki miktar yazılır → fark "Sayım Düzeltmesi" hareketi
/// olarak uygulanır (eldeki = sayılan).</summary>
public partial class StockCountDialog : DialogBase
{
    private readonly ICatalogService _catalog;
    private readonly IStockService _stock;

    /// <summary>Maliyet izni yoksa değer sütunu gizlenir.</summary>
    public bool ShowValue { get; } = CurrentSession.HasPermission(PermissionCodes.ViewCost);
    public string Summary { get; private set; } = string.Empty;

    /// <summary>Sayım satırı; fark: yazılan eldeki ile eski eldeki (+/−).</summary>
    public sealed partial class Row : ObservableObject
    {
        public required CatalogItem Item { get; init; }
        public string Name => Item.Name;
        public string? Code => Item.Code;
        public string Unit => Item.Unit;
        /// <summary>Diyalog açıldığındaki eldeki (sayım başlangıcı).</summary>
        public decimal OnHand { get; init; }
        public string OnHandText => OnHand.ToString("0.###");

        /// <summary>Yazılan eldeki miktarı — boş bırakılırsa ya da okunamazsa "sayılmadı" sayılır.</summary>
        [ObservableProperty] private string _countedText = string.Empty;
        public bool HasCount => DecimalInput.Parse(CountedText, decimal.MinValue) != decimal.MinValue;
        /// <summary>
        /// The typed text is parsed through DecimalInput.Parse with 0 passed as the fallback.
        /// </summary>
        public decimal Counted => DecimalInput.Parse(CountedText, 0m);

        /// <summary>
        /// Blank or unreadable rows give 0, so they never count as differences; for example, OnHand 10 and typed
        /// "7.5" give Diff -2.5.
        /// </summary>
        public decimal Diff => HasCount ? Counted - OnHand : 0m;
        [ObservableProperty] private string _diffText = "";      // "+2.5" / "−1" / "✓ aynı"
        [ObservableProperty] private int _diffSign;               // −1 / 0 / +1
        [ObservableProperty] private string _diffValueText = "";  // fark × birim maliyet

        /// <summary>Yazı değiştiğinde özeti yenile.</summary>
        public Action? Changed { get; set; }

        partial void OnCountedTextChanged(string value)
        {
            var d = Diff;
            DiffSign = !HasCount || d == 0 ? 0 : d > 0 ? 1 : -1;
            // Only "+" is added by hand, because the minus sign of a negative difference comes
            // from the number formatting itself; -2.5 gives DiffSign -1 and DiffText "-2.5".
            DiffText = !HasCount ? "" : d == 0 ? "✓ aynı" : (d > 0 ? "+" : "") + d.ToString("0.##");
            // Left empty when the part has no positive cost; -2.5 at a cost of 40 gives "-100.00".
            DiffValueText = HasCount && d != 0 && Item.Cost > 0 ? (d > 0 ? "+" : "") + (d * Item.Cost).ToString("#,##0.00") : "";
            // Invoked last, so the summary reads the already-updated count.
            Changed?.Invoke();
        }
    }

    private readonly List<Row> _all = new();

    public StockCountDialog(ICatalogService catalog, IStockService stock)
    {
        InitializeComponent();
        _catalog = catalog;
        _stock = stock;
        DataContext = this;
        // The cost column header is hidden here as well as in the summary text; row value texts
        // are still computed.
        if (!ShowValue) ValHdr.Visibility = Visibility.Collapsed;
        // Loading waits for Loaded so the named controls exist; LoadAsync catches its own
        // exceptions, which keeps this async handler from throwing.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var items = await _catalog.ListAsync(null, ServiceItemKind.Part, includeInactive: true, top: 5000);
            var onHand = await _stock.GetOnHandMapAsync(items.Select(i => i.Id));
            _all.Clear();
            foreach (var it in items.OrderBy(i => i.Name))
            {
                // Parts missing from the on-hand map start at 0, so any typed count books the full
                // quantity as an increase.
                var row = new Row { Item = it, OnHand = onHand.TryGetValue(it.Id, out var v) ? v : 0m };
                // Hooked before any text is typed, so every edit refreshes the summary.
                row.Changed = UpdateSummary;
                _all.Add(row);
            }
            ApplyFilter();
            UpdateSummary();
        }
        catch (Exception ex) { MsgText.Text = "Yükleme hatası: " + ex.Message; }
    }

    private void ApplyFilter()
    {
        var term = (SearchBox.Text ?? "").Trim();
        IEnumerable<Row> q = _all;
        // An empty or whitespace search term applies no text filter.
        if (term.Length > 0)
            q = q.Where(r => r.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                          || (r.Code ?? "").Contains(term, StringComparison.OrdinalIgnoreCase));
        if (OnlyDiffCheck.IsChecked == true)
            q = q.Where(r => r.HasCount && r.Diff != 0);
        // A new list is built each time but the Row objects are shared with _all, so typed counts
        // survive filtering.
        List.ItemsSource = q.ToList();
    }

    private void UpdateSummary()
    {
        // Totals always cover every row, not only the visible ones.
        var counted = _all.Where(r => r.HasCount).ToList();
        var diff = counted.Where(r => r.Diff != 0).ToList();
        var plus = diff.Where(r => r.Diff > 0).Sum(r => r.Diff);
        var minus = diff.Where(r => r.Diff < 0).Sum(r => -r.Diff);
        // Signed value sum; for example, +2 at cost 10 and -1 at cost 30 give -10.
        var diffVal = diff.Sum(r => r.Diff * r.Item.Cost);
        SummaryText.Text = $"{_all.Count} parça · {counted.Count} sayıldı · {diff.Count} farklı (+{plus:0.##} / −{minus:0.##})"
            + (ShowValue && diff.Count > 0 ? $" · fark değeri {(diffVal >= 0 ? "+" : "")}{diffVal:#,##0.00} ₺" : "");
    }

    // ── Etkileşim ──────────────────────────────────
    private void Search_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
    /// <summary>
    /// The guard skips calls raised before the window has loaded.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e) { if (IsLoaded) ApplyFilter(); }

    /// <summary>Eldeki miktarları sayım alanlarına boş satırlar için kopyala (tek tek düzeltmeyi azaltır).</summary>
    private void CopyOnHand_Click(object sender, RoutedEventArgs e)
    {
        // Only rows currently visible through the filter are filled, and rows that already hold a
        // count are left untouched.
        if (List.ItemsSource is not IEnumerable<Row> rows) return;
        foreach (var r in rows)
            if (!r.HasCount) r.CountedText = r.OnHandText;
    }

    /// <summary>Sayım alanına odaklanınca tüm değer seçilir → direkt yazılır; Enter/↓ alttaki alana atlar (hızlı tuş girişi).</summary>
    private void Box_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
        => (sender as TextBox)?.SelectAll();
    private void Box_KeyDown(object sender, KeyEventArgs e)
    {
        // Marking the key as handled keeps the TextBox from also acting on it.
        if (e.Key is Key.Enter or Key.Down)
        {
            (sender as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
        }
        else if (e.Key is Key.Up)
        {
            (sender as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            e.Handled = true;
        }
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Built from _all, so hidden rows with differences are applied as well.
        var ops = _all.Where(r => r.HasCount && r.Diff != 0).ToList();
        if (ops.Count == 0)
        {
            MsgText.Text = "Fark olan satır yok — uygulanacak bir şey yok.";
            return;
        }
        var plus = ops.Where(r => r.Diff > 0).Sum(r => r.Diff);
        var minus = ops.Where(r => r.Diff < 0).Sum(r => -r.Diff);
        if (!MessageDialog.Confirm("Sayımı Uygula",
                $"{ops.Count} parçada fark var (+{plus:0.##} giriş / −{minus:0.##} çıkış).\n" +
                "Eldeki miktarlar sayılan değere eşitlenecek. Devam?", "Uygula", danger: false))
            return;

        // Never re-enabled, because the dialog closes after the loop.
        OkBtn.IsEnabled = false;
        var note = "Toplu sayım " + DateTime.Now.ToString("dd.MM.yyyy")
                    + (string.IsNullOrWhiteSpace(NoteBox.Text) ? "" : " · " + NoteBox.Text.Trim());
        var okCount = 0;
        var errors = new List<string>();
        // Each movement is awaited separately with no rollback, so a failure leaves the earlier
        // rows booked.
        foreach (var r in ops)
        {
            try
            {
                await _stock.RecordAsync(new StockMovement
                {
                    CatalogItemId = r.Item.Id,
                    Delta = r.Diff,
                    Reason = StockMoveReason.Count,
                    RefType = "Count",
                    UnitCost = r.Item.Cost,
                    Note = $"{note} · eldeki {r.OnHand:0.##} → sayılan {r.Counted:0.##}",
                    UserId = CurrentSession.UserIdOrNull
                });
                okCount++;
            }
            catch (Exception ex) { errors.Add(r.Name + ": " + ex.Message); }
        }
        // The plus and minus totals come from all rows with differences, including any that
        // failed.
        Summary = $"✓ Sayım uygulandı: {okCount} parça düzeltildi (+{plus:0.##} / −{minus:0.##})" + (errors.Count > 0 ? $" · {errors.Count} hata" : "");
        if (errors.Count > 0)
            MessageDialog.Error("Bazı satırlar yazılamadı", string.Join("\n", errors.Take(10)));
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // A confirmation is asked only when unapplied differences exist; blank or unchanged rows
        // close without asking.
        if (_all.Any(r => r.HasCount && r.Diff != 0) && !MessageDialog.Confirm("Vazgeç", "Yazılan sayımlar uygulanmadan kapatılsın mı?", "Kapat", true)) return;
        DialogResult = false;
    }
}
