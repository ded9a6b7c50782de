namespace ZalbeTix.Core.Entities;

/// <summary>Tedarikçi (alış faturasıyla gelen firma).</summary>
public sealed class Supplier
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? TaxNo { get; set; }
    public string? TaxOffice { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>Liste JOIN alanları.</summary>
    public int InvoiceCount { get; set; }

    public decimal InvoiceTotal { get; set; }
    public decimal PaidTotal { get; set; }

    /// <summary>Bakiye = InvoiceTotal - PaidTotal (pozitif = biz borçluyuz).</summary>
    public decimal Balance { get; set; }

    public DateTime? LastInvoiceAt { get; set; }

    public bool HasDebt => Balance > 0.005m;

    public string DisplayTax
        => !string.IsNullOrWhiteSpace(TaxNo) ? "VKN " + TaxNo : "";
}

/// <summary>Tedarikçi hareket türü.</summary>
public enum SupplierTxKind
{
    Invoice = 1, // borç (alış faturası)
    Payment = 2, // ödeme (tahsilat ile aynı mantık, ters yön)
    Return = 3,  // iade (bakiye düşer)
}

/// <summary>Tedarikçi ekstresi hareket satırı.</summary>
public sealed class SupplierTransaction
{
    public int Id { get; set; }
    public int SupplierId { get; set; }
    public SupplierTxKind Kind { get; set; }
    public decimal Amount { get; set; }              // KDV dahil tutar
    public PaymentMethod? Method { get; set; }       // yalnız Payment için
    public string? DocNo { get; set; }               // belge/fatura no
    public string? DocUuid { get; set; }             // belge UUID
    public DateTime DocDate { get; set; }            // fatura/ödeme tarihi
    public string? Note { get; set; }
    public bool IsVoid { get; set; }
    public DateTime CreatedAt { get; set; }
    public int? CreatedByUserId { get; set; }

    // Liste JOIN.
    public string? CreatedByUserName { get; set; }

    /// <summary>Borç yönlü hareket (fatura) mi?</summary>
    public bool IsDebit => Kind == SupplierTxKind.Invoice;

    public string KindLabel => Kind switch
    {
        SupplierTxKind.Invoice => "🧾 Fatura",
        SupplierTxKind.Payment => "💸 Ödeme",
        SupplierTxKind.Return => "↩ İade",
        _ => "?",
    };

    public string MethodLabel => Method switch
    {
        PaymentMethod.Cash => "💵 Nakit",
        PaymentMethod.Card => "💳 Kart",
        PaymentMethod.Transfer => "🏦 Havale",
        PaymentMethod.Other => "✱ Diğer",
        _ => "",
    };
}
