/*
 * Shows a received purchase invoice line by line and lets the user pick which lines to import,
 * link each line to a catalogue product and set its sale price, then passes those decisions to the
 * e-invoice service. Rows are built once in the constructor from the parsed invoice and bound
 * through DataContext. When a supplier service and the ManageSuppliers permission are both
 * present, a supplier panel shows either a preset supplier or a picker with a best guess. After a
 * successful import, and only when the ledger box is ticked, the payable amount is written as debt
 * to the preset or chosen supplier, or to one found or created from the invoice.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;
using ZalbeTix.WPF.Services;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>e-Fatura içe aktarma diyaloğu: satırlar eşleştirme/atlama kararıyla, sonra içe aktar.</summary>
public partial class EfaturaImportDialog : DialogBase
{
    private readonly IEfaturaService _efatura;
    private readonly ParsedInvoice _invoice;
    private readonly ICatalogService? _catalog;
    private readonly ISupplierService? _suppliers;
    /// <summary>
    /// When true, the supplier picker is never filled and _preset is used as it is; a null _preset
    /// means a supplier is found or created from the invoice at confirmation.
    /// </summary>
    private readonly bool _presetSupplier;
    private readonly Supplier? _preset;

    public ObservableCollection<ImportRow> Rows { get; } = new();
    public string SupplierName => _invoice.SupplierName;
    public string InvoiceNo => _invoice.InvoiceNo;
    public string IssueDateText => _invoice.IssueDate.ToString("dd.MM.yyyy");

    /// <summary>Onay sonrası cariye yazılan borç özeti (panel kapalıysa/atlanmışsa null).</summary>
    public string? LedgerSummary { get; private set; }

    /// <param name="presetSupplier">true iken önceden (e-faturadan) çözümlenmiş tedarikçi kullanılır, liste çekilmez.</param>
    public EfaturaImportDialog(IEfaturaService efatura, ParsedInvoice invoice, ICatalogService? catalog = null,
                               ISupplierService? suppliers = null, bool presetSupplier = false, Supplier? preset = null)
    {
        InitializeComponent();
        _efatura = efatura;
        _invoice = invoice;
        _catalog = catalog;
        _suppliers = suppliers;
        _presetSupplier = presetSupplier;
        _preset = preset;
        // Every line starts out selected. Its sale price is prefilled from the VAT-inclusive unit
        // cost, and its display name falls back to the seller item code and then to a fixed label.
        foreach (var l in invoice.Lines)
        {
            var row = new ImportRow
            {
                LineId = l.LineId,
                Line = l,
                ItemName = string.IsNullOrWhiteSpace(l.ItemName) ? (l.SellerItemCode ?? "Ürün") : l.ItemName,
                SubText = BuildSub(l),
                QtyText = DecimalInput.Format(l.Quantity) + " " + l.UnitLabel,
                CostText = DecimalInput.Format(l.UnitPriceInclVat) + " ₺",
                VatText = l.VatPercent > 0m ? "%" + DecimalInput.Format(l.VatPercent) : "-",
                SalesPriceText = DecimalInput.Format(l.UnitPriceInclVat),
                Import = true,
            };
            // Carries over any catalogue match the parsed line already has, along with its source
            // and price.
            row.SetMatch(l.MatchedCatalogItemId, l.MatchedCatalogItemName, l.MatchSource, l.MatchedUnitPrice);
            Rows.Add(row);
        }
        DataContext = this;

        // ── cari paneli ──
        bool canSuppliers = _suppliers is not null && CurrentSession.HasPermission(PermissionCodes.ManageSuppliers);
        SupplierPanel.Visibility = canSuppliers ? Visibility.Visible : Visibility.Collapsed;
        // The checkbox label shows the payable amount with thousands grouping and two decimals.
        LedgerCheck.Content = $"Carisine borç yaz ({_invoice.PayableAmount:#,##0.00} ₺)";
        if (canSuppliers && _presetSupplier)
        {
            // e-faturada tedarikçi zaten biliniyor → liste gösterilmez, bilgi kartı olarak çıkar.
            SupplierCombo.Visibility = Visibility.Collapsed;
            SupplierHint.Text = _preset is not null
                ? "✓ " + _preset.Name + (string.IsNullOrWhiteSpace(_preset.TaxNo) ? "" : " · VKN " + _preset.TaxNo)
                  + (_preset.HasDebt ? $" · mevcut borç {_preset.Balance:#,##0.00} ₺" : "")
                : "🆕 Yeni tedarikçi oluşturulacak: " + _invoice.SupplierName
                  + (string.IsNullOrWhiteSpace(_invoice.SupplierTaxNo) ? "" : " · VKN " + _invoice.SupplierTaxNo);
            SupplierHint.FontSize = 13;
        }
        else if (canSuppliers) Loaded += async (_, _) => await LoadSuppliersAsync();
    }

    /// <summary>
    /// Fills the picker with up to 2000 suppliers and preselects the invoice's supplier. It matches
    /// first by trimmed tax number, compared exactly, and only if that finds nothing, by trimmed
    /// name ignoring case. With no match, the first option, which creates a new supplier, stays
    /// selected. A load failure only shows a message and leaves the picker empty.
    /// </summary>
    private async System.Threading.Tasks.Task LoadSuppliersAsync()
    {
        try
        {
            var items = await _suppliers!.ListAsync(top: 2000);
            // Faturada kayıtlı tedarikçi varsa (VKN, yoksa ad eşleşmesi) varsayılan seçim o olsun.
            string vkn = (_invoice.SupplierTaxNo ?? "").Trim();
            string name = (_invoice.SupplierName ?? "").Trim();
            var byVkn  = vkn.Length > 0 ? items.FirstOrDefault(s => string.Equals((s.TaxNo ?? "").Trim(), vkn, System.StringComparison.Ordinal)) : null;
            var byName = byVkn is null && name.Length > 0
                ? items.FirstOrDefault(s => string.Equals(s.Name.Trim(), name, System.StringComparison.CurrentCultureIgnoreCase)) : null;
            var hit = byVkn ?? byName;

            // The option with a null supplier is always first; at confirmation it leads to
            // FindOrCreateAsync with the invoice's tax number and name.
            var options = new List<SupplierOption>
            {
                new(null, "➕ Yeni tedarikçi oluştur: " + name + (vkn.Length > 0 ? " (VKN " + vkn + ")" : "")),
            };
            options.AddRange(items.Select(s => new SupplierOption(
                s, s.Name + (string.IsNullOrWhiteSpace(s.TaxNo) ? "" : " · VKN " + s.TaxNo)
                   + (s.HasDebt ? $" · borç {s.Balance:#,##0.00} ₺" : ""))));
            SupplierCombo.ItemsSource = options;
            SupplierCombo.SelectedItem = hit is not null ? options.First(o => o.Supplier?.Id == hit.Id) : options[0];
            SupplierHint.Text = byVkn is not null ? "✓ VKN ile eşleşti: " + byVkn.Name
                : byName is not null ? "✓ Ada göre eşleşti: " + byName.Name + " (VKN kartta yok — kaydedilince eklenir)"
                : "Bu VKN/ad ile kayıtlı tedarikçi yok → onayda yeni tedarikçi kartı açılır (listeden mevcut bir kart da seçebilirsiniz).";
        }
        catch (System.Exception ex) { SupplierHint.Text = "Tedarikçi listesi alınamadı: " + ex.Message; }
    }

    /// <summary>
    /// Only a real supplier updates the hint, and the new-supplier option leaves the hint as it
    /// was. For a supplier with debt, the hint adds the balance after this invoice: a 1,000.00 debt
    /// plus a 250.00 invoice shows 1,250.00.
    /// </summary>
    private void SupplierCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SupplierCombo.SelectedItem is SupplierOption { Supplier: { } s } && s is not null)
            SupplierHint.Text = "Seçili: " + s.Name
                + (s.HasDebt ? $" · mevcut borç {s.Balance:#,##0.00} ₺ → fatura sonrası {s.Balance + _invoice.PayableAmount:#,##0.00} ₺" : "");
    }

    /// <summary>
    /// Joins whichever of the seller code, brand and model are present with a dot separator. A line
    /// with code A1, brand X and no model gives "Kod: A1  ·  X", and a line with none of them gives
    /// an empty string.
    /// </summary>
    private static string BuildSub(ParsedInvoiceLine l)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(l.SellerItemCode)) parts.Add("Kod: " + l.SellerItemCode);
        if (!string.IsNullOrWhiteSpace(l.Brand)) parts.Add(l.Brand!);
        if (!string.IsNullOrWhiteSpace(l.Model)) parts.Add(l.Model!);
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// Each row's buttons carry the row in Tag. The catalogue picker opens with the item name and
    /// its first space-separated word, and a picked product becomes a manual match whose unit price
    /// is kept only when above zero.
    /// </summary>
    private void Map_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not ImportRow row) return;
        if (_catalog is null) { ErrText.Text = "Ürün seçici kullanılamıyor."; return; }
        var dlg = new CatalogPickDialog(_catalog, row.ItemName,
            row.ItemName.Split(' ').FirstOrDefault()) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Picked is not null)
            row.SetMatch(dlg.Picked.Id, dlg.Picked.Name, "Elle", dlg.Picked.UnitPrice > 0 ? dlg.Picked.UnitPrice : null);
    }

    private void Unmap_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not ImportRow row) return;
        row.SetMatch(null, null, null, null);
    }

    /// <summary>
    /// Checks every ticked row for a sale price above zero before building any decision, so one bad
    /// price stops the whole import. Unticked rows send no decision at all.
    /// </summary>
    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        var selectedRows = Rows.Where(r => r.Import).ToList();
        if (selectedRows.Count == 0) { ErrText.Text = "En az bir satır seçin."; return; }
        foreach (var r in selectedRows)
            if (DecimalInput.Parse(r.SalesPriceText) <= 0)
            { ErrText.Text = $"'{r.ItemName}' için satış fiyatı girin (0'dan büyük)."; return; }

        var decisions = selectedRows.Select(r => new EfaturaImportLineDecision
        {
            LineId = r.LineId, Import = true, CatalogItemId = r.MatchedId,
            SalesPrice = DecimalInput.Parse(r.SalesPriceText),
        }).ToList();

        // The button stays disabled while the import runs and is enabled again only on an error,
        // so a second click cannot start a second import.
        OkBtn.IsEnabled = false; ErrText.Text = "İçe aktarılıyor…";
        try
        {
            var result = await _efatura.ImportAsync(_invoice, decisions, CurrentSession.UserIdOrNull);
            if (!result.Success)
            { ErrText.Text = "Hata: " + (result.Error ?? string.Join("\n• ", result.Warnings)); OkBtn.IsEnabled = true; return; }

            string msg = $"✓ {result.CreatedCount} yeni ürün, {result.UpdatedCount} mevcut ürün güncellendi · toplam stok girişi {DecimalInput.Format(result.TotalStockIn)}.";
            if (result.Warnings.Count > 0) msg += "\n\nUyarılar:\n• " + string.Join("\n• ", result.Warnings);

            // ── cari: işaretliyse tedarikçiyi bul/oluştur, fatura tutarını borç olarak yaz ──
            if (SupplierPanel.Visibility == Visibility.Visible && LedgerCheck.IsChecked == true
                && _suppliers is not null && _invoice.PayableAmount > 0m)
            {
                // A ledger failure is caught here, so the stock import, which has already
                // finished, is still reported and the dialog still closes with true.
                try
                {
                    // The preset path uses _preset even when it is null, and the picker path uses
                    // the option's supplier, which is null for the create option; in either case a
                    // null goes to FindOrCreateAsync.
                    var chosen = _presetSupplier ? _preset
                        : (SupplierCombo.SelectedItem as SupplierOption)?.Supplier;
                    var s = chosen ?? await _suppliers.FindOrCreateAsync(_invoice.SupplierTaxNo, _invoice.SupplierName);
                    // Seçilen mevcut tedarikçinin VKN'si boşsa ve faturada varsa → VKN karta yazılır.
                    if (chosen is not null && string.IsNullOrWhiteSpace(s.TaxNo) && !string.IsNullOrWhiteSpace(_invoice.SupplierTaxNo))
                    {
                        s.TaxNo = _invoice.SupplierTaxNo!.Trim();
                        await _suppliers.SaveAsync(s);
                    }
                    // A false result is reported to the user as the invoice already being on the
                    // supplier's account.
                    bool added = await _suppliers.AddInvoiceAsync(s.Id, _invoice.PayableAmount, _invoice.InvoiceNo, _invoice.Uuid,
                        _invoice.IssueDate, "e-Fatura " + _invoice.InvoiceNo, CurrentSession.UserIdOrNull);
                    LedgerSummary = added ? $"📒 {s.Name} carisine {_invoice.PayableAmount:#,##0.00} ₺ borç yazıldı"
                                          : $"📒 {s.Name}: bu fatura caride zaten vardı";
                    msg += "\n\n" + LedgerSummary;
                }
                catch (System.Exception ex) { msg += "\n\n⚠ Cariye yazılamadı: " + ex.Message; }
            }

            MessageDialog.Info("İçe aktarım tamam", msg);
            DialogResult = true;
        }
        catch (System.Exception ex) { ErrText.Text = "İçe aktarım hatası: " + ex.Message; OkBtn.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Tedarikçi seçim kutusundaki bir seçenek (null: yeni tedarikçi oluştur).</summary>
    private sealed record SupplierOption(Supplier? Supplier, string Label);
}
