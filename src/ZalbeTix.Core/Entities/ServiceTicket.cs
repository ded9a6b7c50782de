/*
 * Models a service work order with its line items and payments, its invoice and return-invoice
 * state, and joined list fields such as customer, assignee and paid amount. RecalculateTotals
 * derives Subtotal, VAT, Total and CostTotal from the items. Invoice eligibility, remaining
 * balance and profit are then read from those totals together with the joined PaidAmount and
 * ItemCount. Items carry sale and cost snapshots so profit can be computed per line, and payments
 * get labels for finance screens.
 */
namespace ZalbeTix.Core.Entities;

/// <summary>Servis fişi başlık: kalem detayı + tahsilat ServiceTicketPayment'tadır.</summary>
public class ServiceTicket
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }

    /// <summary>Okunaklı iş emri no.</summary>
    public int ServiceNo { get; set; }

    public int? CustomerId { get; set; }

    public string Plate { get; set; } = string.Empty;
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public int? ModelYear { get; set; }
    public int? Km { get; set; }
    public string? Vin { get; set; }
    public string? EngineNo { get; set; }
    public string? FuelType { get; set; }
    public string? Color { get; set; }

    public string? Complaint { get; set; }
    public string? Diagnosis { get; set; }

    public ServiceStatus Status { get; set; }
    public int? AssignedUserId { get; set; }

    public DateTime? PromisedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    /// <summary>Takip tarihi.</summary>
    public DateTime? FollowUpAt { get; set; }
    public string? Note { get; set; }

    public decimal Subtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal VatRate { get; set; } = 20m;
    public bool VatIncluded { get; set; }
    public decimal VatAmount { get; set; }
    public decimal Total { get; set; }

    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>e-Fatura durumu. UUID doluysa "kesildi" kabul edilir.</summary>
    public string? InvoiceUuid { get; set; }
    public string? InvoiceNo { get; set; }

    /// <summary>1=e-Fatura, 3=e-Arşiv. UUID doluysa dolu olmalı.</summary>
    public byte? InvoiceType { get; set; }

    public DateTime? InvoicedAt { get; set; }
    public DateTime? InvoiceCancelledAt { get; set; }
    public string? InvoiceCancelReason { get; set; }

    /// <summary>İade durumu: bu fişe kesilen iade faturası + iade edilen KDV'li tutar.</summary>
    public string? ReturnInvoiceUuid { get; set; }
    public string? ReturnInvoiceNo { get; set; }
    public DateTime? ReturnInvoicedAt { get; set; }
    public decimal ReturnedGross { get; set; }

    /// <summary>
    /// A return counts as present only when ReturnInvoiceUuid is non-blank; ReturnInvoiceNo alone
    /// does not set it.
    /// </summary>
    public bool HasReturnInvoice => !string.IsNullOrWhiteSpace(ReturnInvoiceUuid);

    /// <summary>UI rozeti.</summary>
    public string ReturnLabel => !HasReturnInvoice
        ? ""
        : "↩ İade " + ReturnInvoiceNo
          + (ReturnedGross > 0 ? $" · {ReturnedGross:#,##0.00} ₺" : "");

    /// <summary>
    /// As with HasReturnInvoice, a whitespace-only UUID counts as not invoiced.
    /// </summary>
    public bool HasInvoice => !string.IsNullOrWhiteSpace(InvoiceUuid);
    /// <summary>
    /// ItemCount is the joined count, not Items.Count, so it must be filled for this to be true.
    /// The 0.005 threshold keeps totals such as 0.004, which round to zero, from being invoiceable.
    /// </summary>
    public bool CanIssueInvoiceCandidate => !HasInvoice && Total > 0.005m && ItemCount > 0 && Status != ServiceStatus.Cancelled;
    /// <summary>
    /// Null and any value other than 1 or 3 fall back to the generic "Fatura" label.
    /// </summary>
    public string InvoiceTypeLabel => InvoiceType == 1 ? "e-Fatura" : InvoiceType == 3 ? "e-Arşiv" : "Fatura";

    // Liste/rapor için join ile doldurulur (bu tabloda yaşamaz).
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    /// <summary>Müşterinin vergi no'su (join).</summary>
    public string? CustomerTaxNo { get; set; }
    public string? AssignedUserName { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal CostTotal { get; set; }
    public int ItemCount { get; set; }
    public string? ItemsSummary { get; set; }

    /// <summary>
    /// Overpayment clamps to zero: Total 1000 with PaidAmount 1200 gives 0, not -200.
    /// </summary>
    public decimal RemainingAmount => Math.Max(0m, Total - PaidAmount);

    /// <summary>CostTotal satış maliyetidir; gerçek giderler SupplierTransaction'da hesaplanır.</summary>
    public decimal NetProfit => Total - VatAmount - CostTotal;

    /// <summary>
    /// Items must be fully loaded before RecalculateTotals, since it rebuilds every total from this
    /// list alone.
    /// </summary>
    public List<ServiceTicketItem> Items { get; set; } = new();
    public List<ServiceTicketPayment> Payments { get; set; } = new();

    /// <summary>Kalem satırlarını topla; KDV dahilse KDV'yi ayrıştır.</summary>
    public void RecalculateTotals()
    {
        // An empty list yields Subtotal 0, which then clamps DiscountAmount to 0 and sets Total to
        // 0.
        Subtotal = Math.Round(Items.Sum(i => i.LineTotal), 2);

        if (DiscountAmount < 0) DiscountAmount = 0;
        if (DiscountAmount > Subtotal) DiscountAmount = Subtotal; // ek koruma

        // Basis is never negative because of the clamps. With VAT included at 20, a 1000 subtotal
        // and a 100 discount give basis 900 and VatAmount 900 - 750 = 150.
        var basis = Subtotal - DiscountAmount;
        VatAmount = VatIncluded && VatRate > 0
            ? Math.Round(basis - (basis / (1m + VatRate / 100m)), 2)
            : 0m;

        // Total is the basis whether or not VAT is included, so NetProfit removes VAT only when it
        // was extracted here.
        Total = basis;

        // Satış maliyeti.
        CostTotal = Math.Round(Items.Sum(i => i.Cost * i.Quantity), 2);
    }
}

/// <summary>Servis fişi kalemi (satış + maliyet anlık görüntüsü tutulur).</summary>
public class ServiceTicketItem
{
    public int Id { get; set; }
    public int ServiceTicketId { get; set; }
    public int? CatalogItemId { get; set; }

    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; } = 1m;
    public ServiceItemKind Kind { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal Cost { get; set; }
    public int SortOrder { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Cost is per unit while LineTotal covers the whole line: 2 units at 150 with cost 100 give
    /// 300 - 200 = 100.
    /// </summary>
    public decimal Profit => LineTotal - (Cost * Quantity);
}

/// <summary>Fiş tahsilatı: ödenen/kalan yalnızca DB payments toplamından.</summary>
public class ServiceTicketPayment
{
    public int Id { get; set; }
    public int ServiceTicketId { get; set; }
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
    public string? Note { get; set; }
    public bool IsVoid { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }

    // Ödeme/finans ekranı için join.
    public string? CreatedByUserName { get; set; }
    public int ServiceNo { get; set; }
    public string? Plate { get; set; }

    /// <summary>
    /// ServiceNo stays 0 when the join is not filled, and the label is then empty. Otherwise it is
    /// "#ServiceNo", followed by " · Plate" when a plate exists.
    /// </summary>
    public string TicketLabel => ServiceNo <= 0 ? "" : $"#{ServiceNo}" + (string.IsNullOrWhiteSpace(Plate) ? "" : " · " + Plate);

    public string MethodLabel => Method switch
    {
        PaymentMethod.Cash => "💵 Nakit",
        PaymentMethod.Card => "💳 Kart",
        PaymentMethod.Transfer => "🏦 Havale",
        _ => "✱ Diğer",
    };
}

/// <summary>Kalem satırı için geçmiş kullanım önerisi.</summary>
public class ServiceLineSuggestion
{
    public decimal LastUnitPrice { get; set; }
    public decimal LastCost { get; set; }
    /// <summary>
    /// Kind is a raw byte here rather than ServiceItemKind.
    /// </summary>
    public byte Kind { get; set; }
    public int UseCount { get; set; }
    public string Description { get; set; } = string.Empty;
}
