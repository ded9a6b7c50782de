/*
 * Holds one issued sale or return invoice as stored, along with the joined display fields
 * ServiceNo and Plate. It also exposes computed labels and action flags that the UI binds to.
 * InvoiceIssueResult carries the outcome of an issuing call: totals, identifiers, and the HTML and
 * raw responses.
 */
namespace ZalbeTix.Core.Entities;

public sealed class IssuedInvoice
{
    public int Id { get; set; }

    public IssuedInvoiceKind Kind { get; set; } = IssuedInvoiceKind.Sale;

    public int? ServiceTicketId { get; set; }
    public int? SupplierId { get; set; }

    public string CounterpartyName { get; set; } = string.Empty;
    public string? CounterpartyTaxNo { get; set; }

    public string Uuid { get; set; } = string.Empty;
    public string? InvoiceNo { get; set; }

    /// <summary>1=e-Fatura, 3=e-Arşiv</summary>
    public byte InvoiceType { get; set; } = 3;

    public decimal Net { get; set; }
    public decimal Vat { get; set; }
    public decimal Gross { get; set; }

    public IssuedInvoiceStatus Status { get; set; } = IssuedInvoiceStatus.Issued;

    public string? RefUuid { get; set; }
    public string? RefInvoiceNo { get; set; }

    public DateTime IssuedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
    public string? Note { get; set; }

    public int? CreatedByUserId { get; set; }

    // View / UI
    public int? ServiceNo { get; set; }
    public string? Plate { get; set; }

    public string KindLabel => Kind switch
    {
        IssuedInvoiceKind.CustomerReturn => "İade (müşteriye)",
        IssuedInvoiceKind.SupplierReturn => "İade (tedarikçiye)",
        _ => "Satış",
    };

    /// <summary>
    /// Any InvoiceType other than 1 is labelled e-Arşiv, including unexpected values.
    /// </summary>
    public string TypeLabel => InvoiceType == 1 ? "e-Fatura" : "e-Arşiv";

    /// <summary>
    /// Issued and any unlisted status fall through to the default "Kesildi" label.
    /// </summary>
    public string StatusLabel => Status switch
    {
        IssuedInvoiceStatus.Cancelled => "İPTAL",
        IssuedInvoiceStatus.Draft => "Taslak",
        _ => "Kesildi",
    };

    public bool IsCancelled => Status == IssuedInvoiceStatus.Cancelled;
    public bool IsReturn => Kind != IssuedInvoiceKind.Sale;

    public bool CanCancel => Status == IssuedInvoiceStatus.Issued;
    /// <summary>
    /// Only an issued sale tied to a service ticket can be returned; a sale with no ServiceTicketId
    /// yields false even when issued.
    /// </summary>
    public bool CanReturn => Kind == IssuedInvoiceKind.Sale
        && Status == IssuedInvoiceStatus.Issued
        && ServiceTicketId.HasValue;

    /// <summary>
    /// A ticket reference wins over a supplier: ServiceNo 120 with Plate "34 AB 12" gives "#120 ·
    /// 34 AB 12" and a blank plate gives "#120". With no ServiceNo, a SupplierId gives "Tedarikçi";
    /// otherwise the label is empty.
    /// </summary>
    public string RefLabel
        => ServiceNo.HasValue ? $"#{ServiceNo}" + (string.IsNullOrWhiteSpace(Plate) ? "" : " · " + Plate)
           : SupplierId.HasValue ? "Tedarikçi" : "";

    /// <summary>Orijinal faturanın numarası (iade türlerinde dolu).</summary>
    public string RefInvoiceLabel
        => !string.IsNullOrWhiteSpace(RefInvoiceNo) ? "↩ " + RefInvoiceNo : "";
}

/// <summary>Kesim sonucu.</summary>
public sealed class InvoiceIssueResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string? Uuid { get; set; }
    public string? InvoiceNo { get; set; }
    public string? Html { get; set; }
    public bool IsEfatura { get; set; }
    public decimal Net { get; set; }
    public decimal Vat { get; set; }
    public decimal Gross { get; set; }
    public string? Raw { get; set; }
}
