/*
 * Represents one follow-up task for a customer, optionally linked to a service ticket or a quote,
 * with a due time, a status and fields that record whether an SMS was sent and what came back.
 * Computed flags and labels are read from Status and DueAt only. Open means Pending or SmsSent,
 * and only open items can be overdue or due today.
 */
using System;

namespace ZalbeTix.Core.Entities;

/// <summary>
/// Müşteri takip kaydı.
/// </summary>
public sealed class CustomerFollowUp
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? ServiceTicketId { get; set; }
    /// <summary>Teklif/sipariş kaynaklı takip.</summary>
    public int? QuoteId { get; set; }
    public FollowUpKind Kind { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Note { get; set; }
    public DateTime DueAt { get; set; }
    public FollowUpStatus Status { get; set; }
    /// <summary>SMS gönderilsin mi?</summary>
    public bool SendSms { get; set; } = true;
    public string? SmsText { get; set; }
    public DateTime? SmsSentAt { get; set; }
    public string? SmsResult { get; set; }
    public DateTime? DoneAt { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // UI yardımcıları (listeyle birlikte dolar)
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? Plate { get; set; }
    public int? ServiceNo { get; set; }
    public string? QuoteNo { get; set; }
    public string? CreatedByUserName { get; set; }

    /// <summary>
    /// Done and any other status count as closed, so they never show as overdue or today.
    /// </summary>
    public bool IsOpen => Status is FollowUpStatus.Pending or FollowUpStatus.SmsSent;
    public bool IsPending => Status == FollowUpStatus.Pending;
    /// <summary>
    /// Compares DueAt with UtcNow, so DueAt is expected in UTC; an item due at 09:00 UTC is overdue
    /// from 09:00 UTC onward.
    /// </summary>
    public bool IsOverdue => IsOpen && DueAt < DateTime.UtcNow;
    /// <summary>
    /// Converts DueAt to local time before taking the date, so the day boundary follows the
    /// machine's local calendar, not UTC.
    /// </summary>
    public bool IsToday => IsOpen && DueAt.ToLocalTime().Date == DateTime.Today;

    /// <summary>
    /// Kinds not listed, including any added to FollowUpKind later, fall to the "Other" label.
    /// </summary>
    public string KindLabel => Kind switch
    {
        FollowUpKind.ServiceReminder => "🔧 Servis hatırlatma",
        FollowUpKind.Quote => "📝 Teklif takibi",
        FollowUpKind.Order => "📦 Sipariş takibi",
        FollowUpKind.Call => "📞 Arama",
        _ => "✱ Diğer"
    };

    /// <summary>
    /// Every status other than the three listed gets the cancelled label.
    /// </summary>
    public string StatusLabel => Status switch
    {
        FollowUpStatus.Pending => "⏳ Bekliyor",
        FollowUpStatus.SmsSent => "📨 SMS gönderildi",
        FollowUpStatus.Done => "✅ Tamamlandı",
        _ => "❌ İptal"
    };

    /// <summary>Kaynak belgeden kısa atıf ("#0042 · 34 ABC 123" ya da teklif no).</summary>
    public string RefLabel => ServiceNo.HasValue
        ? $"#{ServiceNo}{(string.IsNullOrWhiteSpace(Plate) ? "" : " · " + Plate)}"
        : (string.IsNullOrWhiteSpace(QuoteNo) ? "" : QuoteNo!);
}
