using System;

namespace ZalbeTix.Core.Entities;

/// <summary>Servis parça / işçilik katalog satırı.</summary>
public class CatalogItem
{
    public int Id { get; set; }
    public ServiceItemKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string Unit { get; set; } = "Adet";
    public decimal UnitPrice { get; set; }
    /// <summary>Birim maliyet.</summary>
    public decimal Cost { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // UI yardımcıları
    public string KindLabel => Kind == ServiceItemKind.Labor ? "🛠 İşçilik" : "🔩 Parça";

    /// <summary>Stoktaki miktar (yalnız parça).</summary>
    public decimal? OnHand { get; set; }

    /// <summary>
    /// "Stok: 2" formatında okunur etiket.
    /// </summary>
    public string OnHandText =>
        Kind == ServiceItemKind.Part && OnHand.HasValue
            ? $"Stok: {OnHand.Value:0.##}"
            : string.Empty;

    /// <summary>Stok tükendi mi (≤ 0)?</summary>
    public bool IsOutOfStock => Kind == ServiceItemKind.Part && (OnHand ?? 0m) <= 0m;
}
