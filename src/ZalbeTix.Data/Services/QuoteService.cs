/*
 * Stores quotes and orders (the Kind column) with their line items in SQL Server through Dapper.
 * Create and Save first recompute line and header totals in memory, then write the header and sync
 * the items inside one transaction. All reads build on SelectBase, which adds the customer's name
 * and phone, the linked ticket number, and an aggregate over QuoteItems giving total cost, item
 * count and a summary such as "2.00× Oil · Filter". Delete only clears IsActive; the lists and
 * counters filter on it. Conversion loads the quote, builds a ServiceTicket for
 * IServiceTicketService.CreateAsync, then links the quote to the new ticket.
 */
using System.Data;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Dapper;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.Data.Services;

/// <summary>
/// Teklif / sipariş (Quote) + kalemleri. Açık bir teklif <see cref="IServiceTicketService.CreateAsync"/> ile
/// iş emrine çevrilir; stok düşümü o iş emrinin kaydında yapılır.
/// </summary>
public sealed class QuoteService : IQuoteService
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Used only by ConvertToTicketAsync, which creates the ticket through this service.
    /// </summary>
    private readonly IServiceTicketService _tickets;
    private readonly ILogger<QuoteService> _logger;

    /// <summary>
    /// Liste/detay sorgularının paylaştığı JOIN + hesaplanan sütun bloğu (cari adı/telefonu, dönüştürülen iş emri no,
    /// kalem sayısı/özeti/maliyeti).
    /// </summary>
    private const string SelectBase = """

        SELECT q.*,
               c.Name      AS CustomerName,
               c.Phone     AS CustomerPhone,
               t.ServiceNo AS ServiceNo,
               ISNULL(i.CostTotal, 0) AS CostTotal,
               ISNULL(i.ItemCount, 0) AS ItemCount,
               i.ItemsSummary         AS ItemsSummary
        FROM dbo.Quotes q
        LEFT JOIN dbo.Customers      c ON c.Id = q.CustomerId
        LEFT JOIN dbo.ServiceTickets t ON t.Id = q.ServiceTicketId
        OUTER APPLY (SELECT SUM(qi.Cost * qi.Quantity) AS CostTotal, COUNT(*) AS ItemCount,
                            STRING_AGG(CASE WHEN qi.Quantity <> 1
                                            THEN CAST(CAST(qi.Quantity AS DECIMAL(18,2)) AS NVARCHAR(20)) + N'× ' + qi.Description
                                            ELSE qi.Description END, N' · ')
                                WITHIN GROUP (ORDER BY qi.SortOrder, qi.Id) AS ItemsSummary
                     FROM dbo.QuoteItems qi WHERE qi.QuoteId = q.Id) i
        """;

    public QuoteService(IDbConnectionFactory factory, IServiceTicketService tickets, ILogger<QuoteService> logger)
    {
        _factory = factory;
        _tickets = tickets;
        _logger = logger;
    }

    // ---------------- Yazma ----------------

    /// <summary>
    /// Yeni teklif/sipariş; QuoteNo bir sonraki boş numaradan atanır, kalemler aynı transaction'da yazılır.
    /// </summary>
    public async Task<int> CreateAsync(Quote q)
    {
        // Runs before any SQL so that HeaderParams sends the fresh Subtotal, VatAmount and Total.
        Recalculate(q);
        using IDbConnection conn = _factory.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();
        try
        {
            // The number is the largest numeric QuoteNo plus one, so an empty table starts at
            // 1001. UPDLOCK with HOLDLOCK keeps the read range locked until commit, so two
            // concurrent creates cannot take the same number. Status 1 (Sent) stamps SentAt, and
            // 2, 3 or 4 (Accepted, Rejected, Converted) stamps DecidedAt.
            q.Id = await conn.ExecuteScalarAsync<int>("""
                DECLARE @No INT = (SELECT ISNULL(MAX(CAST(QuoteNo AS INT)), 1000) + 1 FROM dbo.Quotes WITH (UPDLOCK, HOLDLOCK));
                INSERT INTO dbo.Quotes
                    (QuoteNo, Kind, CustomerId, CustomerNameSnapshot, CustomerPhoneSnapshot, Plate, Brand, Model, Title, Note,
                     ValidUntil, Status, Subtotal, DiscountAmount, VatIncluded, VatRate, VatAmount, Total,
                     SentAt, DecidedAt, IsActive, CreatedByUserId, CreatedAt)
                OUTPUT INSERTED.Id
                VALUES
                    (CAST(@No AS NVARCHAR(20)), @Kind, @CustomerId, @CustomerNameSnapshot, @CustomerPhoneSnapshot, @Plate, @Brand, @Model, @Title, @Note,
                     @ValidUntil, @Status, @Subtotal, @DiscountAmount, @VatIncluded, @VatRate, @VatAmount, @Total,
                     CASE WHEN @Status = 1 THEN SYSUTCDATETIME() ELSE NULL END,
                     CASE WHEN @Status IN (2,3,4) THEN SYSUTCDATETIME() ELSE NULL END,
                     1, @CreatedByUserId, SYSUTCDATETIME());
                """, HeaderParams(q), transaction: tx).ConfigureAwait(false);
            // The number is generated in SQL, so it is read back inside the same transaction to
            // fill the caller's object.
            q.QuoteNo = await conn.ExecuteScalarAsync<string>(
                "SELECT QuoteNo FROM dbo.Quotes WHERE Id = @Id;", new { q.Id }, transaction: tx).ConfigureAwait(false) ?? string.Empty;
            // Items are written after the header because they need the new q.Id.
            await UpsertItemsAsync(conn, tx, q).ConfigureAwait(false);
            tx.Commit();
        }
        catch
        {
            // A failing rollback is swallowed so that the original exception is the one rethrown.
            try { tx.Rollback(); } catch { /* bozuk bağlantı — yut, asıl hatayı kullan */ }
            throw;
        }
        return q.Id;
    }

    /// <summary>Mevcut teklifi günceller, listede olmayan kalemleri siler. QuoteNo ve oluşturan korunur.</summary>
    public async Task SaveAsync(Quote q)
    {
        // Updating requires an existing row; an Id of 0 would match nothing and would leave the
        // items written under QuoteId 0.
        if (q.Id <= 0) throw new ArgumentException("SaveAsync için Id>0 olmalı (yeni teklif için CreateAsync).", nameof(q));
        Recalculate(q);
        using IDbConnection conn = _factory.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();
        try
        {
            // QuoteNo, CreatedByUserId and CreatedAt are not in the SET list, so they keep their
            // insert values. SentAt and DecidedAt are stamped only the first time a matching
            // status is saved, never overwritten.
            await conn.ExecuteAsync("""
                UPDATE dbo.Quotes SET
                    Kind=@Kind, CustomerId=@CustomerId, CustomerNameSnapshot=@CustomerNameSnapshot,
                    CustomerPhoneSnapshot=@CustomerPhoneSnapshot, Plate=@Plate, Brand=@Brand, Model=@Model,
                    Title=@Title, Note=@Note, ValidUntil=@ValidUntil, Status=@Status,
                    SentAt = CASE WHEN @Status = 1 AND SentAt IS NULL THEN SYSUTCDATETIME() ELSE SentAt END,
                    DecidedAt = CASE WHEN @Status IN (2,3,4) AND DecidedAt IS NULL THEN SYSUTCDATETIME() ELSE DecidedAt END,
                    Subtotal=@Subtotal, DiscountAmount=@DiscountAmount, VatIncluded=@VatIncluded, VatRate=@VatRate,
                    VatAmount=@VatAmount, Total=@Total, UpdatedAt=SYSUTCDATETIME()
                WHERE Id=@Id;
                """, HeaderParams(q), transaction: tx).ConfigureAwait(false);

            await UpsertItemsAsync(conn, tx, q).ConfigureAwait(false);
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch { /* bozuk bağlantı — yut, asıl hatayı kullan */ }
            throw;
        }
    }

    // Satır tutarları önce, başlık toplamları sonra — RecalculateTotals satırların LineTotal'ını toplar.
    private static void Recalculate(Quote q)
    {
        // Line totals must exist before RecalculateTotals sums them into the header.
        foreach (QuoteItem item in q.Items) item.Recalc();
        q.RecalculateTotals();
    }

    /// <summary>
    /// The enums are cast to byte for the TINYINT columns. CreatedByUserId is read only by the
    /// INSERT; the UPDATE ignores it.
    /// </summary>
    private static object HeaderParams(Quote q) => new
    {
        q.Id, Kind = (byte)q.Kind, q.CustomerId, q.CustomerNameSnapshot, q.CustomerPhoneSnapshot, q.Plate, q.Brand, q.Model,
        q.Title, q.Note, q.ValidUntil, Status = (byte)q.Status, q.Subtotal, q.DiscountAmount, q.VatIncluded, q.VatRate,
        q.VatAmount, q.Total, q.CreatedByUserId,
    };

    // Teklifin kalemlerini ekle/güncelle; listede olmayanları sil.
    private static async Task UpsertItemsAsync(IDbConnection conn, IDbTransaction tx, Quote q)
    {
        // An item with Id > 0 already exists in the database. Example: stored items 5, 6, 7 and an
        // in-memory list {5, new} delete 6 and 7, update 5 and insert the new item. The empty case
        // gets its own DELETE so that no empty IN list is sent.
        int[] keepIds = q.Items.Where(i => i.Id > 0).Select(i => i.Id).ToArray();
        if (keepIds.Length == 0)
            await conn.ExecuteAsync("DELETE FROM dbo.QuoteItems WHERE QuoteId = @Q;", new { Q = q.Id }, transaction: tx).ConfigureAwait(false);
        else
            await conn.ExecuteAsync(
                "DELETE FROM dbo.QuoteItems WHERE QuoteId = @Q AND Id NOT IN @Keep;",
                new { Q = q.Id, Keep = keepIds }, transaction: tx).ConfigureAwait(false);

        // SortOrder is renumbered 0, 1, 2… from list position on every save, so the list order is
        // the order that is stored.
        int i = 0;
        foreach (QuoteItem item in q.Items)
        {
            item.QuoteId = q.Id;
            item.SortOrder = i++;

            var p = new
            {
                item.Id, item.QuoteId, item.CatalogItemId, Kind = (byte)item.Kind, Description = (item.Description ?? string.Empty).Trim(),
                item.Quantity, item.UnitPrice, item.LineTotal, item.Cost, item.SortOrder,
            };
            // The update also matches QuoteId, so an item Id that belongs to another quote changes
            // nothing.
            if (item.Id > 0)
                await conn.ExecuteAsync("""
                    UPDATE dbo.QuoteItems SET CatalogItemId=@CatalogItemId, Kind=@Kind, Description=@Description, Quantity=@Quantity,
                        UnitPrice=@UnitPrice, LineTotal=@LineTotal, Cost=@Cost, SortOrder=@SortOrder
                    WHERE Id=@Id AND QuoteId=@QuoteId;
                    """, p, transaction: tx).ConfigureAwait(false);
            else
                item.Id = await conn.ExecuteScalarAsync<int>("""
                    INSERT INTO dbo.QuoteItems (QuoteId, CatalogItemId, Kind, Description, Quantity, UnitPrice, LineTotal, Cost, SortOrder)
                    OUTPUT INSERTED.Id
                    VALUES (@QuoteId, @CatalogItemId, @Kind, @Description, @Quantity, @UnitPrice, @LineTotal, @Cost, @SortOrder);
                    """, p, transaction: tx).ConfigureAwait(false);
        }
    }

    // ---------------- Okuma ----------------

    public async Task<Quote?> GetByIdAsync(int id)
    {
        using IDbConnection conn = _factory.Create();
        // No IsActive filter is applied here, so soft-deleted quotes still load. Items use the
        // same SortOrder, Id order as the ItemsSummary aggregate.
        Quote? q = await conn.QueryFirstOrDefaultAsync<Quote>($"{SelectBase} WHERE q.Id = @Id;", new { Id = id }).ConfigureAwait(false);
        if (q == null) return null;
        IEnumerable<QuoteItem> items = await conn.QueryAsync<QuoteItem>(
            "SELECT * FROM dbo.QuoteItems WHERE QuoteId = @Id ORDER BY SortOrder, Id;", new { Id = id }).ConfigureAwait(false);
        q.Items = items.ToList();
        return q;
    }

    public async Task<IReadOnlyList<Quote>> ListAsync(QuoteKind? kind = null, QuoteStatus? status = null,
                                                      bool onlyOpen = false, string? term = null, int top = 300)
    {
        // Filters are combined with AND. With onlyOpen and a status both given, both conditions
        // must hold; for example, Rejected plus onlyOpen returns nothing.
        string where = " WHERE q.IsActive = 1";
        if (kind.HasValue) where += " AND q.Kind = @Kind";
        if (status.HasValue) where += " AND q.Status = @Status";
        if (onlyOpen) where += " AND q.Status IN (0,1,2)"; // taslak, iletildi, kabul
        // The term is matched against the live customer fields and the saved snapshots alike, so a
        // quote is still found after its customer is renamed or unlinked.
        if (!string.IsNullOrWhiteSpace(term))
            where += """
                 AND (q.QuoteNo LIKE N'%' + @T + N'%'
                   OR c.Name LIKE N'%' + @T + N'%' OR q.CustomerNameSnapshot LIKE N'%' + @T + N'%'
                   OR c.Phone LIKE N'%' + @T + N'%' OR q.CustomerPhoneSnapshot LIKE N'%' + @T + N'%'
                   OR q.Plate LIKE N'%' + @T + N'%' OR q.Title LIKE N'%' + @T + N'%')
                """;

        using IDbConnection conn = _factory.Create();
        // The newest rows come first, by descending Id. Kind and Status are always bound, as 0
        // when absent, but the SQL only reads them when their filter was added.
        IEnumerable<Quote> rows = await conn.QueryAsync<Quote>(
            $"{SelectBase}{where} ORDER BY q.Id DESC OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;",
            new
            {
                Kind = kind.HasValue ? (byte)kind.Value : (byte)0, Status = status.HasValue ? (byte)status.Value : (byte)0,
                T = (term ?? string.Empty).Trim(), Top = top,
            }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Uses the customer link only; snapshot names are not searched.
    /// </summary>
    public async Task<IReadOnlyList<Quote>> ListByCustomerAsync(int customerId, int top = 50)
    {
        using IDbConnection conn = _factory.Create();
        IEnumerable<Quote> rows = await conn.QueryAsync<Quote>(
            SelectBase + " WHERE q.CustomerId = @C AND q.IsActive = 1 ORDER BY q.Id DESC OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;",
            new { C = customerId, Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    // ---------------- Durum ----------------

    public async Task SetStatusAsync(int id, QuoteStatus status, int? userId)
    {
        using IDbConnection conn = _factory.Create();
        // Only the status and its timestamps change; items and totals stay as they are. The
        // timestamp rules match SaveAsync.
        await conn.ExecuteAsync("""
            UPDATE dbo.Quotes
            SET Status = @Status,
                SentAt = CASE WHEN @Status = 1 AND SentAt IS NULL THEN SYSUTCDATETIME() ELSE SentAt END,
                DecidedAt = CASE WHEN @Status IN (2,3,4) AND DecidedAt IS NULL THEN SYSUTCDATETIME() ELSE DecidedAt END,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
            """, new { Id = id, Status = (byte)status }).ConfigureAwait(false);
        _logger.LogInformation("Teklif #{Id} durumu {Status} — kullanıcı {User}", id, status, userId);
    }

    public async Task DeleteAsync(int id)
    {
        using IDbConnection conn = _factory.Create();
        // A soft delete: the row and its items stay, but ListAsync, ListByCustomerAsync and
        // GetCountsAsync no longer see it.
        await conn.ExecuteAsync("UPDATE dbo.Quotes SET IsActive = 0, UpdatedAt = SYSUTCDATETIME() WHERE Id = @Id;", new { Id = id }).ConfigureAwait(false);
        _logger.LogInformation("Teklif #{Id} silindi (soft)", id);
    }

    /// <summary>
    /// Açık ve henüz iş emri açılmamış teklifi yeni iş emrine çevirir (cari, araç, konu → şikâyet, not, iskonto/KDV,
    /// kalemler); teklif "İş emri açıldı" durumuna geçer ve iş emrine bağlanır.
    /// </summary>
    public async Task<int> ConvertToTicketAsync(int quoteId, int? userId)
    {
        // Reuses GetByIdAsync so the items come along; IsActive is checked here because
        // GetByIdAsync does not filter on it.
        Quote q = await GetByIdAsync(quoteId).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Teklif bulunamadı.");
        if (!q.IsActive || !q.CanConvert)
            throw new InvalidOperationException("Yalnızca açık ve henüz iş emrine çevrilmemiş teklif/sipariş iş emrine çevrilebilir.");

        // Title becomes the complaint, and a null plate becomes an empty string. Each item copies
        // its kind, quantity, price, line total and cost, and the quote's discount and VAT
        // settings carry over.
        var ticket = new ServiceTicket
        {
            CustomerId = q.CustomerId, Plate = q.Plate ?? string.Empty, Brand = q.Brand, Model = q.Model,
            Complaint = q.Title, Note = q.Note, Status = ServiceStatus.Open,
            DiscountAmount = q.DiscountAmount, VatIncluded = q.VatIncluded, VatRate = q.VatRate, CreatedByUserId = userId,
            Items = q.Items.Select(i => new ServiceTicketItem
            {
                CatalogItemId = i.CatalogItemId, Kind = i.Kind, Description = i.Description, Quantity = i.Quantity,
                UnitPrice = i.UnitPrice, LineTotal = i.LineTotal, Cost = i.Cost, CreatedByUserId = userId,
            }).ToList(),
        };
        // The ticket is created first because its Id is needed for the link. This call and the
        // quote update below do not share a transaction.
        int ticketId = await _tickets.CreateAsync(ticket).ConfigureAwait(false);

        using IDbConnection conn = _factory.Create();
        // The update opens its own connection. ISNULL keeps a DecidedAt that was set earlier, for
        // example when the quote was accepted.
        await conn.ExecuteAsync("""
            UPDATE dbo.Quotes
            SET ServiceTicketId = @T, Status = @Status,
                DecidedAt = ISNULL(DecidedAt, SYSUTCDATETIME()), UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
            """, new { Id = quoteId, T = ticketId, Status = (byte)QuoteStatus.Converted }).ConfigureAwait(false);
        _logger.LogInformation("Teklif {No} iş emrine çevrildi → iş emri #{Ticket} — kullanıcı {User}", q.QuoteNo, ticketId, userId);
        return ticketId;
    }

    /// <summary>Menü rozeti: açık (taslak/iletildi/kabul) teklif ve sipariş sayıları.</summary>
    public async Task<(int OpenQuotes, int OpenOrders)> GetCountsAsync()
    {
        using IDbConnection conn = _factory.Create();
        // SUM over zero rows gives NULL, so ISNULL turns an empty table into (0, 0). Dapper fills
        // the tuple by column position: quotes first, then orders.
        return await conn.QueryFirstAsync<(int OpenQuotes, int OpenOrders)>("""
            SELECT ISNULL(SUM(CASE WHEN Kind = @Quote THEN 1 ELSE 0 END), 0), ISNULL(SUM(CASE WHEN Kind = @Order THEN 1 ELSE 0 END), 0)
            FROM dbo.Quotes WHERE IsActive = 1 AND Status IN (0,1,2);
            """, new { Quote = (byte)QuoteKind.Quote, Order = (byte)QuoteKind.Order }).ConfigureAwait(false);
    }
}
