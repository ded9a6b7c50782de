/*
 * Defines the SMS contracts. ISmsSender is the provider level: it sends one message using the
 * SmsConfig passed to each call and returns a success flag, an optional provider reference and an
 * optional error. ISmsService works above it: it loads the config, fills templates from
 * SmsTemplateData, normalizes phone numbers, checks the send window and lists stored SmsMessage
 * records. SmsRef links a send to a customer, follow-up, ticket or quote, and SmsSendResult
 * returns the outcome with an optional message id.
 */
using ZalbeTix.Core.Entities;

namespace ZalbeTix.Core.Abstractions;

/// <summary>SMS sağlayıcısı — tek mesaj gönderir.</summary>
public interface ISmsSender
{
    string Name { get; }
    Task<(bool ok, string? providerRef, string? error)> SendAsync(
        string phone, string text, SmsConfig cfg, CancellationToken ct = default);
}

/// <summary>
/// SMS ayarları + gönderim + şablon.
/// </summary>
public interface ISmsService
{
    Task<SmsConfig> GetConfigAsync();

    /// <summary>
    /// Şablonu verilen değerlerle doldurur.
    /// </summary>
    string Render(string template, SmsTemplateData data);

    /// <summary>Mesaj gönderir.</summary>
    Task<SmsSendResult> SendAsync(string phone, string text,
                                  SmsRef? reference = null, int? userId = null,
                                  CancellationToken ct = default);

    /// <summary>Telefonu normalleştirir; geçersizse null.</summary>
    string? NormalizePhone(string? phone);

    Task<IReadOnlyList<SmsMessage>> ListAsync(int top = 200, int? customerId = null);

    /// <summary>Gönderim penceresi içinde mi.</summary>
    bool IsInSendWindow(SmsConfig cfg, DateTime? nowLocal = null);
}

/// <summary>Gönderim sonucu.</summary>
public sealed record SmsSendResult(bool Ok, string Message, int? MessageId = null);

/// <summary>Gönderimin bağlı olduğu kayıtlar.</summary>
public sealed record SmsRef(
    int? CustomerId = null, int? FollowUpId = null,
    int? ServiceTicketId = null, int? QuoteId = null);

/// <summary>SMS ayarları.</summary>
public sealed class SmsConfig
{
    /// <summary>
    /// Defaults to "test", which IsConfigured accepts without credentials, so a new config only
    /// needs Enabled set to count as configured.
    /// </summary>
    public string Provider { get; set; } = "test";
    public bool Enabled { get; set; }

    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? Header { get; set; }
    public string? BusinessName { get; set; }

    /// <summary>Gönderim penceresi (saat).</summary>
    public int SendHourFrom { get; set; } = 9;
    public int SendHourTo { get; set; } = 20;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads Enabled and (test provider or both
    /// credentials non-blank); e.g. Enabled true, Provider "x", Username set, Password blank gives
    /// false.
    /// </summary>
    public bool IsConfigured => Enabled
        && (Provider == "test"
            || !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password));
}

/// <summary>SMS şablonu için değişkenler.</summary>
public sealed class SmsTemplateData
{
    public string? CustomerName { get; set; }
    public string? Plate { get; set; }
    public string? Vehicle { get; set; }
    public string? BusinessName { get; set; }
    public DateTime? Date { get; set; }
    public int? ServiceNo { get; set; }
    public string? QuoteNo { get; set; }
    public decimal? Amount { get; set; }
}
