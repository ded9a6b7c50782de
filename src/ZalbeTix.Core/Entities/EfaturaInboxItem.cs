/*
 * Holds the data used to take incoming e-invoices into stock. EfaturaInboxItem is a summary row
 * for the inbox list. ParsedInvoice carries the same header fields plus its Lines, and each
 * ParsedInvoiceLine can be given a catalog match. EfaturaImportLineDecision holds per-line choices
 * and has a LineId field, as parsed lines do. EfaturaImportResult reports counts, total stock in
 * and warnings.
 */
using System;
using System.Collections.Generic;

namespace ZalbeTix.Core.Entities;

/// <summary>Gelen e-Fatura liste satırı.</summary>
public sealed class EfaturaInboxItem
{
    public string Uuid { get; set; } = string.Empty;
    public int AppType { get; set; } = 1;
    public DateTime IssueDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string SupplierTaxNo { get; set; } = string.Empty;
    public decimal PayableAmount { get; set; }
    public decimal TaxTotal { get; set; }
    public string Currency { get; set; } = "TRY";

    /// <summary>Okundu mu?</summary>
    public bool IsRead { get; set; }
    /// <summary>Arşivlendi mi?</summary>
    public bool IsArchived { get; set; }
    /// <summary>Stoğa alınmış mı?</summary>
    public bool Imported { get; set; }
    public DateTime? ImportedAt { get; set; }
    /// <summary>
    /// Kept as a separate flag from Imported; nothing here ties the two together.
    /// </summary>
    public bool InLedger { get; set; }
}

/// <summary>Parse edilmiş UBL-TR belgesi (kalem satırları dahil).</summary>
public sealed class ParsedInvoice
{
    public string Uuid { get; set; } = string.Empty;
    public int AppType { get; set; } = 1;
    public DateTime IssueDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string SupplierTaxNo { get; set; } = string.Empty;
    public decimal PayableAmount { get; set; }
    public string Currency { get; set; } = "TRY";
    /// <summary>
    /// Starts as an empty list, never null, so callers can add lines without a null check.
    /// </summary>
    public List<ParsedInvoiceLine> Lines { get; set; } = new();
}

public sealed class ParsedInvoiceLine
{
    public int LineId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? SellerItemCode { get; set; }
    public string? BuyerItemCode { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public decimal Quantity { get; set; }
    public string? UnitCode { get; set; }
    public string UnitLabel { get; set; } = "Adet";
    /// <summary>
    /// Net unit price. UnitPriceInclVat multiplies it by 1 + VatPercent/100 and rounds to 4
    /// decimals. For example, 12.50 at 20% gives 12.50 × 1.20 = 15.0000.
    /// </summary>
    public decimal UnitPriceExclVat { get; set; }
    /// <summary>KDV dahil birim fiyat.</summary>
    public decimal UnitPriceInclVat =>
        Math.Round(UnitPriceExclVat * (1 + (VatPercent / 100m)), 4);
    public decimal LineDiscount { get; set; }
    public decimal VatPercent { get; set; }
    public decimal VatAmount { get; set; }
    /// <summary>
    /// Stored as given, not computed from Quantity, price or discount.
    /// </summary>
    public decimal LineTotalExclVat { get; set; }

    // === Katalog eşleşmesi ===
    public int? MatchedCatalogItemId { get; set; }
    public string? MatchedCatalogItemName { get; set; }
    public decimal? MatchedUnitPrice { get; set; }
    public string? MatchSource { get; set; }

    /// <summary>
    /// A null id or an id of zero or less counts as unmatched, so 0 cannot be used as a real
    /// catalog id.
    /// </summary>
    public bool IsMatched => (MatchedCatalogItemId ?? 0) > 0;
}

public sealed class EfaturaImportLineDecision
{
    public int LineId { get; set; }
    /// <summary>
    /// Defaults to true, so a line is imported unless it is switched off.
    /// </summary>
    public bool Import { get; set; } = true;
    public int? CatalogItemId { get; set; }
    /// <summary>
    /// Null leaves the sales price to the importer; it is not set here.
    /// </summary>
    public decimal? SalesPrice { get; set; }
    public string? OverrideName { get; set; }
}

public sealed class EfaturaImportResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int CreatedCount { get; set; }
    public int UpdatedCount { get; set; }
    public decimal TotalStockIn { get; set; }
    /// <summary>
    /// Get-only and created empty, so warnings are appended to this one list rather than replaced.
    /// </summary>
    public List<string> Warnings { get; } = new();
}
