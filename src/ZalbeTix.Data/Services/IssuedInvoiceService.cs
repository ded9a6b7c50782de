/*
 * Stores and queries issued invoice records in the IssuedInvoices table through Dapper, opening a
 * fresh connection from the factory for each call. RecordAsync upserts by Uuid. The read methods
 * share SelectBase, which adds the linked service ticket's number and plate. MarkCancelledAsync
 * and GetReturnedGrossAsync work on the Status column, and the sum counts only rows with status 1
 * that point back to a given Uuid.
 */
using System;
using Dapper;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.Data.Services;

public sealed class IssuedInvoiceService : IIssuedInvoiceService
{
    private readonly IDbConnectionFactory _factory;
    public IssuedInvoiceService(IDbConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// LEFT JOIN keeps invoices that have no service ticket; for them ServiceNo and Plate come back
    /// null, and Dapper maps the columns onto IssuedInvoice by name.
    /// </summary>
    const string SelectBase = @"
SELECT i.*, t.ServiceNo, t.Plate
FROM dbo.IssuedInvoices i
LEFT JOIN dbo.ServiceTickets t ON t.Id = i.ServiceTicketId";

    /// <summary>
    /// Uuid is the upsert key, so a blank one is rejected before any connection is opened.
    /// </summary>
    public async Task<int> RecordAsync(IssuedInvoice inv)
    {
        if (string.IsNullOrWhiteSpace(inv.Uuid)) throw new ArgumentException("Uuid zorunlu.", nameof(inv));
        using var conn = _factory.Create();
        // On an existing Uuid only InvoiceNo, Status and amounts change, and a null InvoiceNo
        // keeps the stored one. OUTPUT INSERTED.Id returns the row's Id for the update branch as
        // well as the insert branch.
        const string sql = @"
MERGE dbo.IssuedInvoices AS t
USING (SELECT @Uuid AS Uuid) AS s ON t.Uuid = s.Uuid
WHEN MATCHED THEN UPDATE SET InvoiceNo = ISNULL(@InvoiceNo, t.InvoiceNo), Status = @Status, Net = @Net, Vat = @Vat, Gross = @Gross
WHEN NOT MATCHED THEN INSERT (Kind, ServiceTicketId, SupplierId, CounterpartyName, CounterpartyTaxNo, Uuid, InvoiceNo, InvoiceType, Net, Vat, Gross, RefUuid, RefInvoiceNo, Status, IssuedAt, Note, CreatedByUserId)
    VALUES (@Kind, @ServiceTicketId, @SupplierId, @CounterpartyName, @CounterpartyTaxNo, @Uuid, @InvoiceNo, @InvoiceType, @Net, @Vat, @Gross, @RefUuid, @RefInvoiceNo, @Status, SYSUTCDATETIME(), @Note, @CreatedByUserId)
OUTPUT INSERTED.Id;";
        return await conn.ExecuteScalarAsync<int>(sql, new
        {
            Kind = (byte)inv.Kind, inv.ServiceTicketId, inv.SupplierId,
            CounterpartyName = (inv.CounterpartyName ?? "").Trim(),
            CounterpartyTaxNo = Trim(inv.CounterpartyTaxNo),
            Uuid = inv.Uuid.Trim(), InvoiceNo = Trim(inv.InvoiceNo), inv.InvoiceType,
            inv.Net, inv.Vat, inv.Gross, RefUuid = Trim(inv.RefUuid), RefInvoiceNo = Trim(inv.RefInvoiceNo),
            Status = (byte)inv.Status, Note = Trim(inv.Note), inv.CreatedByUserId
        }).ConfigureAwait(false);
    }

    public async Task<IssuedInvoice?> GetByUuidAsync(string uuid)
    {
        using var conn = _factory.Create();
        return await conn.QueryFirstOrDefaultAsync<IssuedInvoice>($"{SelectBase} WHERE i.Uuid = @U;", new { U = uuid }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<IssuedInvoice>> ListByTicketAsync(int serviceTicketId)
    {
        using var conn = _factory.Create();
        return (await conn.QueryAsync<IssuedInvoice>($"{SelectBase} WHERE i.ServiceTicketId = @Id ORDER BY i.IssuedAt DESC;", new { Id = serviceTicketId }).ConfigureAwait(false)).AsList();
    }

    public async Task<IReadOnlyList<IssuedInvoice>> ListRecentAsync(string? term, int top = 300)
    {
        using var conn = _factory.Create();
        // A blank term gives a null @T, which matches every row; otherwise "abc" becomes "%abc%"
        // and is tested against each text column.
        string? like = string.IsNullOrWhiteSpace(term) ? null : "%" + term.Trim() + "%";
        // ServiceNo is cast to text so LIKE can match on its digits. TOP applies after sorting, so
        // the newest rows are kept.
        const string sql = @"SELECT TOP (@Top) * FROM (" + SelectBase + @") x
WHERE @T IS NULL OR x.CounterpartyName LIKE @T OR x.InvoiceNo LIKE @T OR x.Plate LIKE @T OR x.RefInvoiceNo LIKE @T OR CAST(x.ServiceNo AS NVARCHAR(20)) LIKE @T
ORDER BY x.IssuedAt DESC;";
        return (await conn.QueryAsync<IssuedInvoice>(sql, new { Top = top, T = like }).ConfigureAwait(false)).AsList();
    }

    public async Task MarkCancelledAsync(string uuid, string? reason, int? userId)
    {
        using var conn = _factory.Create();
        // Sets status 2 whatever the current status is. An unknown Uuid updates no rows and raises
        // no error.
        await conn.ExecuteAsync(@"UPDATE dbo.IssuedInvoices SET Status = 2, CancelledAt = SYSUTCDATETIME(), CancelReason = @R WHERE Uuid = @U;", new { U = uuid, R = Trim(reason) }).ConfigureAwait(false);
    }

    public async Task<decimal> GetReturnedGrossAsync(string refUuid)
    {
        using var conn = _factory.Create();
        // ISNULL turns an empty SUM into 0, so a Uuid with no referencing rows returns 0. Rows
        // cancelled through MarkCancelledAsync have status 2 and drop out of the total.
        return await conn.ExecuteScalarAsync<decimal>(@"SELECT ISNULL(SUM(Gross), 0) FROM dbo.IssuedInvoices WHERE RefUuid = @U AND Status = 1;", new { U = refUuid }).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps null, empty or whitespace-only input to null, and trims anything else.
    /// </summary>
    static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
