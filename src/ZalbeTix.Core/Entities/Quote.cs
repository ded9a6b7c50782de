/*
 * Models a quote or order header with its line items. It keeps customer snapshots taken when the
 * quote was made alongside joined current values, and derives labels, open/expired/convertible
 * flags and totals. RecalculateTotals sums each QuoteItem's stored LineTotal, so each item's
 * Recalc must run before the header is recalculated, or stale line totals are summed.
 */
namespace ZalbeTix.Core.Entities;

/// <summary>Teklif başlık (kalem satırları QuoteItem).</summary>
public sealed class Quote
{
    public int Id { get; set; }

    public string QuoteNo { get; set; } = string.Empty;

    public int? CustomerId { get; set; }

    // Teklif anındaki bilgi anlık görüntüsü. Sonraki müşteri/araç düzenlemeleri
    // geçmiş operatif/finansal belgeyi değiştirmemeli.
    public string? CustomerNameSnapshot { get; set; }
    public string? CustomerPhoneSnapshot { get; set; }

    public string? Plate { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }

    public string? Title { get; set; }
    public string? Note { get; set; }

    public DateTime? ValidUntil { get; set; }

    public QuoteKind Kind { get; set; } = QuoteKind.Quote;

    public QuoteStatus Status { get; set; }

    public decimal Subtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal VatRate { get; set; } = 20m;
    public bool VatIncluded { get; set; }
    public decimal VatAmount { get; set; }
    public decimal Total { get; set; }

    /// <summary>Dönüştürülen iş emri.</summary>
    public int? ServiceTicketId { get; set; }

    public DateTime? SentAt { get; set; }
    public DateTime? DecidedAt { get; set; }

    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public bool IsActive { get; set; } = true;

    // Liste/view join alanları.
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public int? ServiceNo { get; set; }

    public int ItemCount { get; set; }
    public string? ItemsSummary { get; set; }

    /// <summary>Teklif/sipariş maliyeti (kalem maliyeti × miktar).</summary>
    public decimal CostTotal { get; set; }

    public List<QuoteItem> Items { get; set; } = new();

    /// <summary>
    /// Prefers the joined current name when it is non-blank, then the snapshot, then an empty
    /// string; DisplayPhone follows the same order.
    /// </summary>
    public string DisplayCustomer => string.IsNullOrWhiteSpace(CustomerName) ? CustomerNameSnapshot ?? "" : CustomerName;

    public string DisplayPhone => string.IsNullOrWhiteSpace(CustomerPhone) ? CustomerPhoneSnapshot ?? "" : CustomerPhone;

    public string KindLabel => Kind == QuoteKind.Order ? "📦 Sipariş" : "📝 Teklif";

    public string StatusLabel => Status switch
    {
        QuoteStatus.Draft => "✏ Taslak",
        QuoteStatus.Sent => "📤 İletildi",
        QuoteStatus.Accepted => "✅ Kabul",
        QuoteStatus.Rejected => "❌ Red",
        QuoteStatus.Converted => "🔧 İş emri açıldı",
        _ => "🚫 İptal", // Cancelled ve geleceğe dayanıklı bilinmeyen değer
    };

    /// <summary>
    /// Only Draft, Sent and Accepted count as open; every other status blocks both conversion and
    /// expiry.
    /// </summary>
    public bool IsOpen => Status is QuoteStatus.Draft or QuoteStatus.Sent or QuoteStatus.Accepted;

    public bool CanConvert => IsOpen && !ServiceTicketId.HasValue;

    /// <summary>Geçerlilik sadece Teklif ve açık durumda; Sipariş asla expired üretmez.</summary>
    public bool IsExpired => IsOpen && Kind == QuoteKind.Quote && ValidUntil.HasValue
        && ValidUntil.Value.ToLocalTime().Date < DateTime.Today;

    /// <summary>
    /// ValidUntil is converted to local time before formatting, matching the local-date comparison
    /// in IsExpired: a quote valid until the 10th is expired only from the 11th.
    /// </summary>
    public string ValidUntilText => ValidUntil.HasValue ? ValidUntil.Value.ToLocalTime().ToString("dd.MM.yyyy") : "";

    /// <summary>
    /// Joins only non-blank parts with single spaces, so a missing Brand gives "Plate Model"
    /// without a double space, and all-blank parts yield an empty string.
    /// </summary>
    public string VehicleLabel => string.Join(" ", new[] { Plate, Brand, Model }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Alt toplamı satırlardan üretir; iskontoyu sınırlar, dahil KDV'yi ayrıştırır.</summary>
    public void RecalculateTotals()
    {
        // Sums stored LineTotal values; an empty Items list gives 0, and the clamps below then
        // reset DiscountAmount and Total to 0.
        Subtotal = Math.Round(Items.Sum(i => i.LineTotal), 2);

        // The discount is clamped into 0..Subtotal: a negative value becomes 0, and 1500 against a
        // 1200 subtotal becomes 1200, so basis is never negative.
        if (DiscountAmount < 0) DiscountAmount = 0;
        if (DiscountAmount > Subtotal) DiscountAmount = Subtotal;

        var basis = Subtotal - DiscountAmount;
        // With VAT included, the VAT part is extracted from the basis rather than added: basis
        // 1200 at rate 20 gives 1200 / 1.2 = 1000, so VatAmount is 200. Otherwise VatAmount is 0.
        VatAmount = VatIncluded && VatRate > 0
            ? Math.Round(basis - (basis / (1m + VatRate / 100m)), 2)
            : 0m;

        // Total is always the discounted basis; VatAmount never changes it.
        Total = basis;

        // Maliyet, satış maliyetini gösterir.
        CostTotal = Math.Round(Items.Sum(i => i.Cost * i.Quantity), 2);
    }
}

/// <summary>Teklif kalemi. Parça ve işçilik tek tabloda.</summary>
public sealed class QuoteItem
{
    public int Id { get; set; }
    public int QuoteId { get; set; }
    public int? CatalogItemId { get; set; }

    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1, so a new line's LineTotal equals UnitPrice once Recalc runs.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;

    /// <summary>Servis fişindeki Parça/İşçilik kırılımı ile aynı sınıflandırma.</summary>
    public ServiceItemKind Kind { get; set; }

    public decimal UnitPrice { get; set; }

    /// <summary>Qty × UnitPrice; iskonto teklif/sipariş başlığındadır.</summary>
    public decimal LineTotal { get; set; }

    /// <summary>Alış maliyeti — satır başına kâr analizi.</summary>
    public decimal Cost { get; set; }
    public int SortOrder { get; set; }

    public string KindLabel => Kind == ServiceItemKind.Labor ? "🛠" : "🔩";

    /// <summary>Yalnızca Quantity ve UnitPrice'tan hesaplanır.</summary>
    public void Recalc() => LineTotal = Math.Round(Quantity * UnitPrice, 2);
}
