/*
 * Row shapes for the report screens, each holding aggregated figures for one period, person, item,
 * vehicle model, stock item or supplier. Profit, labels and stock value are derived from the row's
 * own figures only.
 */
namespace ZalbeTix.Core.Entities;

/// <summary>Günlük/aylık gelir satırı.</summary>
public sealed class ReportPeriodRow
{
    public DateTime Period { get; set; }
    public string PeriodLabel { get; set; } = string.Empty;
    public int TicketCount { get; set; }

    /// <summary>Teslim edilen fiş sayısı.</summary>
    public int DeliveredCount { get; set; }

    /// <summary>Toplam (KDV dahil).</summary>
    public decimal Revenue { get; set; }
    public decimal VatTotal { get; set; }
    public decimal CostTotal { get; set; }

    /// <summary>
    /// Revenue includes VAT, so both VAT and cost are removed: 1200 revenue, 200 VAT and 600 cost
    /// give 400.
    /// </summary>
    public decimal NetProfit => Revenue - VatTotal - CostTotal;

    /// <summary>Bu dönemde alınan ödemeler.</summary>
    public decimal Collected { get; set; }

    /// <summary>Ödeme yöntemi kırılımı.</summary>
    public decimal Cash { get; set; }
    public decimal Card { get; set; }
    public decimal Transfer { get; set; }
    public decimal Other { get; set; }
}

/// <summary>Kişi (usta) başına performans satırı.</summary>
public sealed class TechnicianReportRow
{
    public int? UserId { get; set; } // atanmamışlar için NULL
    public string UserName { get; set; } = string.Empty;
    public int TicketCount { get; set; }
    public int DeliveredCount { get; set; }
    public decimal LaborTotal { get; set; }
    public decimal PartsTotal { get; set; }
    public decimal Revenue { get; set; }
    public decimal CostTotal { get; set; }
    /// <summary>
    /// Unlike the period row, no VAT is subtracted here; profit is Revenue minus CostTotal only.
    /// </summary>
    public decimal NetProfit => Revenue - CostTotal;
}

/// <summary>En çok kullanılan parça / hizmet satırı.</summary>
public sealed class TopItemReportRow
{
    public string Description { get; set; } = string.Empty;
    public ServiceItemKind Kind { get; set; }
    public string KindLabel => Kind == ServiceItemKind.Labor ? "İşçilik" : "Parça";
    public int TicketCount { get; set; }
    public decimal Quantity { get; set; }
    public decimal Total { get; set; }
    public decimal CostTotal { get; set; }
    /// <summary>
    /// Profit is Total minus CostTotal, with no VAT deduction.
    /// </summary>
    public decimal Profit => Total - CostTotal;
}

/// <summary>Araç (Marka + Model) bazlı satır — "En sık hangi model geliyor?"</summary>
public sealed class VehicleReportRow
{
    public string Brand { get; set; } = string.Empty;
    public string? Model { get; set; }
    public int TicketCount { get; set; }
    public decimal Revenue { get; set; }

    /// <summary>
    /// A blank Model gives just the Brand; otherwise the label is "Brand Model" with one space.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Model) ? Brand : Brand + " " + Model;
}

/// <summary>Stok değer raporu satırı (maliyet bazlı).</summary>
public sealed class StockValueRow
{
    public int CatalogItemId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal OnHand { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// UnitCost, not UnitPrice, drives Value: 3.5 on hand at cost 12.345 gives 43.2075, rounded to
    /// 43.21.
    /// </summary>
    public decimal UnitPrice { get; set; }

    /// <summary>OnHand × UnitCost.</summary>
    public decimal Value => Math.Round(OnHand * UnitCost, 2);
    /// <summary>
    /// Zero and negative on-hand quantities both count as out of stock.
    /// </summary>
    public bool OutOfStock => OnHand <= 0;
}

/// <summary>Tedarikçi bazında alış (gelen) faturaları özeti.</summary>
public sealed class PurchaseReportRow
{
    public string? SupplierTaxNo { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public int InvoiceCount { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal PayableTotal { get; set; }
    public DateTime? LastIssueDate { get; set; }
}
