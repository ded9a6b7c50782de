using System;

namespace ZalbeTix.Core.Entities;

/// <summary>Müşteri.</summary>
public class Customer
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? PhoneCore { get; set; }
    public string? AltPhone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }
    public string? CompanyTitle { get; set; }
    public string? TaxNo { get; set; }
    public string? TaxOffice { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>Müşterinin servis kayıt sayısı.</summary>
    public int TicketCount { get; set; }

    /// <summary>Son kayıtta kullandığı plaka.</summary>
    public string? LastPlate { get; set; }

    /// <summary>Net bakiye. Pozitif = müşteri borçlu; negatif = avans.</summary>
    public decimal Balance { get; set; }

    /// <summary>Son servis kaydı tarihi.</summary>
    public DateTime? LastTicketAt { get; set; }

    /// <summary>Borçta mı (Bakiye > 0,005 TL)?</summary>
    public bool HasDebt => Balance > 0.005m;

    /// <summary>Faturalanmış iş emri sayısı.</summary>
    public int InvoicedCount { get; set; }

    /// <summary>Faturalanmamış iş emri sayısı.</summary>
    public int UninvoicedCount { get; set; }

    /// <summary>Faturalanmamış iş emri var mı?</summary>
    public bool HasUninvoiced => UninvoicedCount > 0;

    /// <summary>Müşteri listesi özet metni.</summary>
    public string InvoiceSummary =>
        InvoicedCount == 0 && UninvoicedCount == 0
            ? ""
            : $"🧾 {InvoicedCount} faturalı" + (UninvoicedCount > 0 ? $" · {UninvoicedCount} faturasız" : "");

    /// <summary>Listede gösterilecek ana telefon (boşsa alternatif).</summary>
    public string DisplayPhone => !string.IsNullOrWhiteSpace(Phone) ? Phone! : (AltPhone ?? string.Empty);
}
