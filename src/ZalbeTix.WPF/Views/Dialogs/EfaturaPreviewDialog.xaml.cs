/*
 * Shows a parsed e-invoice for review before import and writes nothing itself. The constructor
 * fills the header, the numbered line rows and the totals straight away. The supplier lookup runs
 * afterwards from the Loaded event. SuggestSupplierAsync and ChangeSupplier_Click both set the
 * choice and then call ShowSupplier to refresh the panel. When the dialog closes, the caller reads
 * DialogResult, ChosenSupplier and SupplierDecided.
 */
using System.Windows;
using ZalbeTix.WPF.Services;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.Views.Dialogs;

// e-Fatura önizleme — XML parse edildikten sonra envantere GİRMEDEN önce kontrol edilir:
// hangi satırlar yeni ürün, hangileri mevcut bir karta eşlendi, toplam tutar.
// Tamam → içeri aktar; İptal → hiçbir şey yazılmaz. Burada yazma yok.
public partial class EfaturaPreviewDialog : DialogBase
{
    public EfaturaPreviewDialog(ParsedInvoice inv, bool alreadyImported, ISupplierService? suppliers = null,
        bool inLedger = false)
    {
        InitializeComponent();
        _inv = inv; _suppliers = suppliers; _inLedger = inLedger;
        // Tedarikçi kartı: yalnız yetkili + sağlayıcı geçilmişse.
        bool canSuppliers = suppliers is not null && CurrentSession.HasPermission(PermissionCodes.ManageSuppliers);
        SupplierPanel.Visibility = canSuppliers ? Visibility.Visible : Visibility.Collapsed;
        // Waiting for Loaded lets the window appear before the supplier list arrives. The
        // null-forgiving use of _suppliers in SuggestSupplierAsync relies on this handler being
        // attached only when canSuppliers is true.
        if (canSuppliers) Loaded += async (_, _) => await SuggestSupplierAsync(inLedger);
        TitleText.Text = "🧾 " + (string.IsNullOrWhiteSpace(inv.SupplierName) ? "Tedarikçi" : inv.SupplierName);
        // Blank parts are filtered out before joining, so a missing invoice number, tax number or
        // date leaves no stray separator. The currency is shown only when it is not TRY.
        SubText.Text = string.Join("  ·  ", new[]
        {
            string.IsNullOrWhiteSpace(inv.InvoiceNo)   ? null : "Fatura " + inv.InvoiceNo,
            string.IsNullOrWhiteSpace(inv.SupplierTaxNo) ? null : "VKN " + inv.SupplierTaxNo,
            inv.IssueDate == default ? null : inv.IssueDate.ToString("dd.MM.yyyy"),
            inv.Currency == "TRY" ? null : inv.Currency,
            inv.Lines.Count + " satır"
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        if (alreadyImported)
        {
            ImportedText.Text = "✓ Bu fatura daha önce içe aktarılmış (tekrar aktarım stok GİRMEZ).";
            ImportedText.Visibility = Visibility.Visible;
            // Only the button text changes here; Import_Click still returns true, so the caller
            // decides what a repeat import does.
            ImportBtn.Content = "📥 Yine de Aç";
        }

        // The counter is bumped inside the Select lambda, so ToList is what fixes the numbers at
        // 1..n. Enumerating the lazy query again would keep counting upward.
        int i = 0;
        List.ItemsSource = inv.Lines.Select(l => new Row(
            No:    (++i).ToString(),
            Name:  l.ItemName,
            Sub:   string.Join("  ·  ", new[]
                   {
                       string.IsNullOrEmpty(l.SellerItemCode) ? null : "Kod " + l.SellerItemCode,
                       l.Brand, l.Model,
                       l.LineDiscount > 0 ? $"İskonto {l.LineDiscount:#,##0.00}" : null,
                       l.IsMatched ? $"↔ mevcut ürün: {l.MatchedCatalogItemName} ({l.MatchSource})" : "🆕 envanterde yok",
                   }.Where(s => !string.IsNullOrWhiteSpace(s))),
            Qty:   $"{l.Quantity:#,##0.##} {l.UnitLabel}",
            Unit:  $"{l.UnitPriceExclVat:#,##0.00} / {l.UnitPriceInclVat:#,##0.00}",
            Vat:   $"%{l.VatPercent:0.#}",
            Total: $"{l.LineTotalExclVat:#,##0.00}")).ToList();

        // Toplam: satır matrahları + KDV; faturada ödenecek tutar varsa o gösterilir.
        decimal net = inv.Lines.Sum(l => l.LineTotalExclVat);
        decimal vat = inv.Lines.Sum(l => l.VatAmount);
        NetText.Text = $"{net:#,##0.00} ₺";
        VatText.Text = $"{vat:#,##0.00} ₺";
        // A positive payable amount from the invoice wins; otherwise net plus VAT is shown, e.g.
        // net 1000 and VAT 200 with no payable amount gives 1200.
        GrossText.Text = $"{(inv.PayableAmount > 0 ? inv.PayableAmount : net + vat):#,##0.00} ₺";
    }

    // ---- tedarikçi eşleme (e-Fatura → mevcut kart, yoksa yeni kart) ----
    private readonly ParsedInvoice _inv;
    private readonly ISupplierService? _suppliers;
    private readonly bool _inLedger;
    // null = yeni kart oluşturulacak; doluysa mevcut kart.
    public Supplier? ChosenSupplier { get; private set; }
    /// <summary>
    /// Becomes true only after a suggestion completes or the user picks a supplier. It stays false
    /// if the supplier list fails to load or the panel is hidden.
    /// </summary>
    public bool SupplierDecided { get; private set; }

    // Açılışta VKN (sonra ad) ile eşleşen bir kart var mı bak; yoksa "yeni kart" öner.
    private async Task SuggestSupplierAsync(bool inLedger)
    {
        try
        {
            var all = await _suppliers!.ListAsync(null, 2000);
            string vkn = (_inv.SupplierTaxNo ?? "").Trim();
            string name = (_inv.SupplierName ?? "").Trim();
            // Tax numbers must match exactly after trimming, and the first hit wins if several
            // cards share one.
            var byVkn = vkn.Length > 0
                ? all.FirstOrDefault(s => string.Equals((s.TaxNo ?? "").Trim(), vkn, StringComparison.Ordinal))
                : null;
            // The name is tried only when there is no tax-number hit, and it is compared
            // case-insensitively under the current culture.
            var byName = byVkn is null && name.Length > 0
                ? all.FirstOrDefault(s => string.Equals(s.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase))
                : null;
            ChosenSupplier = byVkn ?? byName;
            // Set even when nothing matched, so a null ChosenSupplier here is a deliberate
            // proposal to create a new card.
            SupplierDecided = true;
            ShowSupplier(byVkn is not null ? "VKN ile eşleşti"
                    : byName is not null ? "ada göre eşleşti (VKN karta içe aktarımda işlenir)"
                    : null, inLedger);
        }
        catch (Exception ex)
        {
            SupplierText.Text = "Tedarikçi listesi alınamadı";
            SupplierHint.Text = ex.Message;
        }
    }

    private void ShowSupplier(string? how, bool inLedger = false)
    {
        string vkn = (_inv.SupplierTaxNo ?? "").Trim();
        if (ChosenSupplier is { } s)
        {
            SupplierText.Text = "✓ " + s.Name + (string.IsNullOrWhiteSpace(s.TaxNo) ? "" : "  ·  VKN " + s.TaxNo);
            // The projected debt adds PayableAmount to the balance, e.g. a balance of 500 and a
            // payable of 1200 shows 1700.
            SupplierHint.Text = (how is null ? "" : how + " · ")
                + (s.HasDebt ? $"mevcut borç {s.Balance:#,##0.00} ₺ → fatura sonrası {s.Balance + _inv.PayableAmount:#,##0.00} ₺" : "mevcut borç yok");
        }
        else
        {
            SupplierText.Text = "🆕 Yeni tedarikçi oluşturulacak: " + _inv.SupplierName + (vkn.Length > 0 ? "  ·  VKN " + vkn : "");
            SupplierHint.Text = "Bu VKN/ad ile kayıtlı kart yok. İçe aktarımda kart açılır ve fatura tutarı borç yazılır. "
                + "Mevcut bir kartla eşlemek için ✎ Değiştir.";
        }
        if (inLedger)
            SupplierHint.Text = "📒 Bu fatura cariye daha önce kaydedilmiş (tekrar yazılmaz). " + SupplierHint.Text;
    }

    private void ChangeSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (_suppliers is null) return;
        var pick = new SupplierPickDialog(_suppliers, _inv.SupplierName, _inv.SupplierTaxNo) { Owner = this };
        if (pick.ShowDialog() != true) return;
        ChosenSupplier = pick.CreateNew ? null : pick.Picked;
        SupplierDecided = true;
        ShowSupplier(pick.CreateNew ? null : "elle seçildi", _inLedger);
    }

    /// <summary>
    /// Setting DialogResult closes the modal window and becomes the value ShowDialog returns.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private sealed record Row(string No, string Name, string Sub, string Qty, string Unit, string Vat, string Total);
}
