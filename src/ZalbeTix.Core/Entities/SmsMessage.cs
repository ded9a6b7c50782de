/*
 * Records one SMS that was sent or attempted, with optional links to a customer, follow-up, ticket
 * or quote, the provider's reference or error, and a display label derived from Status.
 */
using System;

namespace ZalbeTix.Core.Entities;

/// <summary>Gönderilen / denenen SMS kaydı.</summary>
public sealed class SmsMessage
{
    public int Id { get; set; }
    public int? CustomerId { get; set; }
    public int? FollowUpId { get; set; }
    public int? ServiceTicketId { get; set; }
    public int? QuoteId { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public SmsStatus Status { get; set; }
    public string? ProviderRef { get; set; }
    public string? Error { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }

    // UI yardımcıları
    public string? CustomerName { get; set; }
    /// <summary>
    /// Any status other than Sent or TestLogged, failures included, shows the error label.
    /// </summary>
    public string StatusLabel => Status switch
    {
        SmsStatus.Sent => "✅ Gönderildi",
        SmsStatus.TestLogged => "📝 Test (gönderilmedi)",
        _ => "⚠ Hata"
    };
}
