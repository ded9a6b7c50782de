using System;
using System.Collections.Generic;

namespace ZalbeTix.Core.Entities;

/// <summary>
/// Fatura kalem girdisi.
/// </summary>
public sealed class InvoiceLineInput
{
    public string Name { get; set; } = string.Empty;
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitPrice { get; set; }
    public decimal VatRate { get; set; } = 20m;
    public string Unit { get; set; } = "C62";
}

/// <summary>
/// Fatura (SATIS) ya da iade faturası (IADE) kesme isteği.
/// </summary>
public sealed class InvoiceIssueRequest
{
    public string InvoiceTypeCode { get; set; } = "SATIS"; // SATIS | IADE

    public int? ServiceTicketId { get; set; }

    public string CustomerTaxNo { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string? TaxOffice { get; set; }

    /// <summary>
    /// Fatura alıcısının adres + iletişim bilgileri.
    /// </summary>
    public string? City { get; set; }
    public string? District { get; set; }
    public string? Address { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Note { get; set; }

    public string? DestinationUrn { get; set; }

    public bool? ForceEfatura { get; set; }

    public List<InvoiceLineInput> Lines { get; set; } = new();

    // İade faturasında orijinal belgenin referansı.
    public string? ReturnOfUuid { get; set; }
    public string? ReturnOfInvoiceNo { get; set; }
    public DateTime? ReturnOfIssueDate { get; set; }

    public bool IsReturn => string.Equals(InvoiceTypeCode, "IADE", StringComparison.OrdinalIgnoreCase);
}
