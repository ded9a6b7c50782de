namespace ZalbeTix.Core.Entities;

/// <summary>Bir stok defteri kaydı.</summary>
public sealed class StockMovement
{
    public long Id { get; set; }
    public int CatalogItemId { get; set; }

    /// <summary>Pozitif = giriş (alış faturası), negatif = çıkış (servis/satış).</summary>
    public decimal Delta { get; set; }

    public StockMoveReason Reason { get; set; }

    /// <summary>Kaynak türü.</summary>
    public string? RefType { get; set; }
    public int? RefId { get; set; }

    /// <summary>Kaynak belge UUID'si.</summary>
    public string? RefUuid { get; set; }

    /// <summary>Bu hareketin birim maliyeti.</summary>
    public decimal UnitCost { get; set; }
    public string? Note { get; set; }
    public int? UserId { get; set; }
    public DateTime CreatedAt { get; set; }
}
