/*
 * The invoice steps the screens and dialogs start (implemented by InvoiceFlow). Each returns true
 * when the step went through.
 */
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Services;

/// <summary>Fatura kesme / iptal / iade akışları.</summary>
public interface IInvoiceFlow
{
    /// <summary>Oturumdaki kullanıcı fatura kesebilir mi.</summary>
    bool CanIssue { get; }

    Task<bool> IssueForTicketAsync(int ticketId);

    Task<bool> CancelForTicketAsync(int ticketId);

    Task<bool> CancelIssuedAsync(IssuedInvoice inv);

    Task<bool> ReturnForTicketAsync(int ticketId);

    Task<bool> ReturnToSupplierAsync(ParsedInvoice invoice, int? supplierId, string? supplierUrn = null);
}
