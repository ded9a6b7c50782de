/*
 * Lets staff tick invoice lines to return, edit each quantity and see a running VAT-inclusive
 * total, then hands the checked rows, the trimmed reason and the restock flag back to the caller.
 * Each ReturnRow raises a change notice for LineGross when its tick or its quantity text changes,
 * and the dialog subscribes to every row, so any change recomputes the total. Selected, Reason and
 * ReturnToStock are set only after Ok_Click has checked every ticked row, just before DialogResult
 * becomes true.
 */
using System.Linq;
using ZalbeTix.WPF.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTix.WPF.Views.Dialogs;

public partial class InvoiceReturnDialog : DialogBase
{
    /// <summary>Bir faturadaki kalem — iade edilecek adet elle girilir/düzenlenir.</summary>
    public sealed partial class ReturnRow : ObservableObject
    {
        public int Index { get; }
        public string Name { get; }
        public decimal MaxQty { get; }
        public decimal UnitPrice { get; }
        public decimal VatRate { get; }
        public string Unit { get; }
        public int? CatalogItemId { get; }
        public bool IsPart { get; }

        [ObservableProperty] private bool _checked;
        [ObservableProperty] private string _returnQtyText;

        /// <summary>
        /// Commas are turned into dots before invariant parsing, so "1,5" reads as 1.5 and "1,000"
        /// as 1. Text that will not parse counts as 0, which Ok_Click rejects.
        /// </summary>
        public decimal ReturnQty => decimal.TryParse(ReturnQtyText.Replace(',', '.'),
            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
        /// <summary>
        /// Net is rounded to cents before VAT is applied, and the gross is rounded again: 2 ×
        /// 10.005 = 20.01, and 20.01 × 1.20 = 24.012 is shown as 24.01.
        /// </summary>
        public decimal LineGross => Checked ? Math.Round(Math.Round(ReturnQty * UnitPrice, 2) * (1 + VatRate / 100m), 2) : 0;

        public ReturnRow(int index, string name, decimal maxQty, decimal unitPrice, decimal vatRate, string unit, int? catalogItemId, bool isPart)
        {
            Index = index; Name = name; MaxQty = maxQty; UnitPrice = unitPrice;
            VatRate = vatRate; Unit = unit; CatalogItemId = catalogItemId; IsPart = isPart;
            // The quantity starts at the full invoiced amount, written with a dot and at most three
            // decimals.
            _returnQtyText = maxQty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        partial void OnCheckedChanged(bool value) => OnPropertyChanged(nameof(LineGross));
        partial void OnReturnQtyTextChanged(string value) => OnPropertyChanged(nameof(LineGross));
    }

    public IReadOnlyList<ReturnRow> Selected { get; private set; } = Array.Empty<ReturnRow>();
    public string Reason { get; private set; } = string.Empty;
    public bool ReturnToStock { get; private set; } = true;

    private readonly List<ReturnRow> _rows;

    public InvoiceReturnDialog(string title, string subtitle, List<ReturnRow> rows, string? stockLabel = null)
    {
        InitializeComponent();
        _rows = rows;
        TitleText.Text = title;
        SubText.Text = subtitle;
        if (stockLabel != null) StockCheck.Content = stockLabel;
        LineList.ItemsSource = rows;
        foreach (var r in rows)
            r.PropertyChanged += (_, _) => UpdateTotal();
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        var total = _rows.Where(r => r.Checked).Sum(r => r.LineGross);
        TotalText.Text = $"İade toplamı (KDV dahil): {total:#,##0.00} ₺";
    }

    private void SelectAll_Click(object sender, System.Windows.RoutedEventArgs e) { foreach (var r in _rows) r.Checked = true; }
    private void ClearAll_Click(object sender, System.Windows.RoutedEventArgs e) { foreach (var r in _rows) r.Checked = false; }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var sel = _rows.Where(r => r.Checked).ToList();
        if (sel.Count == 0) { ErrText.Text = "En az bir kalem seçin."; return; }
        foreach (var r in sel)
        {
            if (r.ReturnQty <= 0) { ErrText.Text = $"\"{r.Name}\" için iade adedi 0'dan büyük olmalı."; return; }
            // The small tolerance lets values up to 0.0001 over MaxQty pass.
            if (r.ReturnQty > r.MaxQty + 0.0001m) { ErrText.Text = $"\"{r.Name}\" için iade adedi faturadaki adeti ({r.MaxQty:0.##}) aşamaz."; return; }
        }
        Selected = sel;
        Reason = ReasonBox.Text.Trim();
        ReturnToStock = StockCheck.IsChecked == true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;
}
