/*
 * Stores service tickets, their labour and part lines and their payments in SQL Server through
 * Dapper, and keeps a stock ledger and customer follow-ups in step with ticket changes. Create,
 * save and status change write the ticket row first (create and save in one transaction with the
 * items), and delete soft-deletes it. Each of these then calls ReconcileStockAsync, which compares
 * the part lines against the ticket's StockMovements rows and writes only the difference; create,
 * save and status change also call AutoFollowUpAsync. Both follow-up steps run after the ticket
 * write and catch and log their own errors, so they never undo it. Read methods share the
 * SelectBase query, which adds customer, user, paid, cost and item-summary columns to each ticket
 * row.
 */
using System.Data;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Services;
using Dapper;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.Data.Services;

/// <summary>
/// İş emri (ServiceTicket) + işçilik/malzeme kalemleri + tahsilatlar.
/// Stok düşümü için CatalogItem ile bağlı kalemler <see cref="IStockService.SellAsync"/> ile
/// <c>StockMovements</c> defterine iş emri referansıyla geçirilir.
/// </summary>
public sealed class ServiceTicketService : IServiceTicketService
{
    /// <summary>Stok hareketinin <c>RefType</c> değeri — defterde "İş Emri #123" gibi etiketlenmesi için.</summary>
    private const string StockRefType = "ServiceTicket";

    /// <summary>
    /// Gives a fresh connection for every method call; no connection is held between calls.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Used only by ReconcileStockAsync, to prepare the ledger, record sales against a ticket and
    /// write return movements.
    /// </summary>
    private readonly IStockService _stock;
    /// <summary>
    /// Used only by AutoFollowUpAsync, once a ticket reaches Completed or Delivered.
    /// </summary>
    private readonly IFollowUpService _followUps;
    private readonly ILogger<ServiceTicketService> _logger;

    /// <summary>
    /// Tüm fiş listeleme/arama sorgularının paylaştığı JOIN + hesaplanan sütun bloğu.
    ///
    /// <c>ItemsSummary</c> kalemlerin açıklamalarını sıralarına göre " · " ile birleştirir;
    /// <c>Quantity ≠ 1</c> durumunda "2× " ön eki eklenir.
    /// </summary>
    private const string SelectBase = """

        SELECT t.*,
               c.Name   AS CustomerName,
               c.Phone  AS CustomerPhone,
               c.TaxNo  AS CustomerTaxNo,
               u.Name   AS AssignedUserName,
               ISNULL(p.Paid, 0)      AS PaidAmount,
               ISNULL(i.CostTotal, 0) AS CostTotal,
               ISNULL(i.ItemCount, 0) AS ItemCount,
               i.ItemsSummary         AS ItemsSummary
        FROM dbo.ServiceTickets t
        LEFT JOIN dbo.Customers c ON c.Id = t.CustomerId
        LEFT JOIN dbo.Users     u ON u.Id = t.AssignedUserId
        OUTER APPLY (SELECT SUM(Amount) AS Paid FROM dbo.ServiceTicketPayments sp
                     WHERE sp.ServiceTicketId = t.Id AND sp.IsVoid = 0) p
        OUTER APPLY (SELECT SUM(si.Cost * si.Quantity) AS CostTotal, COUNT(*) AS ItemCount,
                            STRING_AGG(CASE WHEN si.Quantity <> 1
                                            THEN CAST(CAST(si.Quantity AS DECIMAL(18,2)) AS NVARCHAR(20)) + N'× ' + si.Description
                                            ELSE si.Description END, N' · ')
                                WITHIN GROUP (ORDER BY si.SortOrder, si.Id) AS ItemsSummary
                     FROM dbo.ServiceTicketItems si WHERE si.ServiceTicketId = t.Id) i
        """;

    public ServiceTicketService(IDbConnectionFactory factory, IStockService stock, IFollowUpService followUps,
        ILogger<ServiceTicketService> logger)
    {
        _factory = factory;
        _stock = stock;
        _followUps = followUps;
        _logger = logger;
    }

    /// <summary>
    /// Fiş hazır/teslim durumuna geçtiğinde "Müşteri Takipleri"nde otomatik bir takip planla — kullanıcı ayrıca
    /// aksiyon almasa bile takip kaçmasın. Takip servisinin hatası fişin kendi kaydını geri almaz — sadece loglanır.
    /// </summary>
    private async Task AutoFollowUpAsync(int ticketId, ServiceStatus status)
    {
        // Any other status returns at once, so saves of tickets still in progress never reach the
        // follow-up service.
        if (status is not (ServiceStatus.Completed or ServiceStatus.Delivered)) return;
        try
        {
            // Only a returned id is logged; a null result leaves no log line.
            var id = await _followUps.EnsureForFinishedTicketAsync(ticketId).ConfigureAwait(false);
            if (id.HasValue) _logger.LogInformation("Fiş {Id} bitti → müşteri takibi #{F} otomatik planlandı", ticketId, id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Otomatik müşteri takibi oluşturulamadı (fiş {Id})", ticketId);
        }
    }

    // ---------------- Yazma ----------------

    /// <summary>
    /// Yeni iş emri oluşturur; ServiceNo bir sonraki boş numaradan atanır, kalemler aynı transaction'da yazılır.
    /// </summary>
    public async Task<int> CreateAsync(ServiceTicket t)
    {
        // Totals are recomputed on the entity first, because HeaderParams reads Subtotal,
        // DiscountAmount, VatAmount and Total straight from it.
        t.RecalculateTotals();
        using IDbConnection conn = _factory.Create();
        // Opened explicitly because a transaction cannot be started on a closed connection.
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();
        try
        {
            // UPDLOCK with HOLDLOCK keeps the range read by MAX locked until commit, so two
            // creates running at once cannot take the same number. The first ticket ever gets 1001
            // (ISNULL supplies 1000), and when the highest number is 1042 the next is 1043. OUTPUT
            // INSERTED.Id returns the new key.
            int newId = await conn.ExecuteScalarAsync<int>("""
                DECLARE @No INT = (SELECT ISNULL(MAX(ServiceNo), 1000) + 1 FROM dbo.ServiceTickets WITH (UPDLOCK, HOLDLOCK));
                INSERT INTO dbo.ServiceTickets
                    (ServiceNo, CustomerId, Plate, Brand, Model, ModelYear, Km, Vin, EngineNo, FuelType, Color,
                     Complaint, Diagnosis, Status, AssignedUserId, PromisedAt, DeliveredAt, Note,
                     Subtotal, DiscountAmount, VatIncluded, VatRate, VatAmount, Total, IsActive, CreatedByUserId, CreatedAt)
                OUTPUT INSERTED.Id
                VALUES
                    (@No, @CustomerId, @Plate, @Brand, @Model, @ModelYear, @Km, @Vin, @EngineNo, @FuelType, @Color,
                     @Complaint, @Diagnosis, @Status, @AssignedUserId, @PromisedAt, @DeliveredAt, @Note,
                     @Subtotal, @DiscountAmount, @VatIncluded, @VatRate, @VatAmount, @Total, 1, @CreatedByUserId, SYSUTCDATETIME());
                """, HeaderParams(t), transaction: tx).ConfigureAwait(false);
            // The id must be set before UpsertItemsAsync, which copies it into every item's
            // ServiceTicketId.
            t.Id = newId;
            await UpsertItemsAsync(conn, tx, t).ConfigureAwait(false);
            // Header and items become visible together; on any failure neither is kept.
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch { /* bozuk bağlantı — yut, asıl hatayı kullan */ }
            throw;
        }

        // Stok defteri fiş kaydından sonra ayrı bir geçişle uzlaştırılır — oradaki bir hata fiş kaydını geri almaz.
        await ReconcileStockAsync(t.Id, t.CreatedByUserId).ConfigureAwait(false);
        // Runs after stock reconciliation and only acts for Completed or Delivered; the id
        // returned is the one assigned inside the transaction.
        await AutoFollowUpAsync(t.Id, t.Status).ConfigureAwait(false);
        return t.Id;
    }

    /// <summary>Mevcut bir fişi günceller, listede olmayan kalemleri siler.</summary>
    public async Task SaveAsync(ServiceTicket t)
    {
        // An Id of zero or less means the ticket was never stored; that path belongs to
        // CreateAsync, which also assigns ServiceNo.
        if (t.Id <= 0) throw new ArgumentException("SaveAsync için Id>0 olmalı (yeni fiş için CreateAsync).", nameof(t));
        t.RecalculateTotals();
        using IDbConnection conn = _factory.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();
        try
        {
            // ServiceNo, IsActive, CreatedByUserId and CreatedAt are not in the SET list, so they
            // keep their stored values. DeliveredAt gets the current UTC time only when the status
            // byte is 4 and the column is still empty; otherwise the caller's DeliveredAt is
            // written as given, null included.
            await conn.ExecuteAsync("""
                UPDATE dbo.ServiceTickets SET
                    CustomerId=@CustomerId, Plate=@Plate, Brand=@Brand, Model=@Model, ModelYear=@ModelYear,
                    Km=@Km, Vin=@Vin, EngineNo=@EngineNo, FuelType=@FuelType, Color=@Color,
                    Complaint=@Complaint, Diagnosis=@Diagnosis, Status=@Status, AssignedUserId=@AssignedUserId,
                    PromisedAt=@PromisedAt,
                    DeliveredAt = CASE WHEN @Status = 4 AND DeliveredAt IS NULL THEN SYSUTCDATETIME() ELSE @DeliveredAt END,
                    Note=@Note,
                    Subtotal=@Subtotal, DiscountAmount=@DiscountAmount, VatIncluded=@VatIncluded, VatRate=@VatRate,
                    VatAmount=@VatAmount, Total=@Total, UpdatedAt=SYSUTCDATETIME()
                WHERE Id=@Id;
                """, HeaderParams(t), transaction: tx).ConfigureAwait(false);

            // Lines removed from t.Items are deleted here, in the same transaction as the header
            // update.
            await UpsertItemsAsync(conn, tx, t).ConfigureAwait(false);
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch { /* bozuk bağlantı — yut, asıl hatayı kullan */ }
            throw;
        }

        // Reconciliation reads the committed item lines, so it must run after Commit; a changed
        // part quantity yields just the difference as a sale or a return.
        await ReconcileStockAsync(t.Id, t.CreatedByUserId).ConfigureAwait(false);
        await AutoFollowUpAsync(t.Id, t.Status).ConfigureAwait(false);
    }

    /// <summary>
    /// Fişin stok defterini kalemlerle EŞİTLER — <b>fark hareketiyle</b>, geri alıp yeniden düşmeyle değil:
    /// hedef miktar fazlaysa fark kadar düşüm (satış), azsa fark kadar iade yazılır.
    /// Silinmiş veya iade edilmiş fişte hedef boştur, önceki düşümlerin tamamı iade edilir.
    /// Fark sıfırsa hareket yazılmaz.
    /// </summary>
    private async Task ReconcileStockAsync(int ticketId, int? userId = null)
    {
        // Everything below is wrapped so a ledger failure only produces a warning; the ticket
        // change has already been stored when this runs.
        try
        {
            await _stock.EnsureSchemaAsync().ConfigureAwait(false);

            (byte statusValue, bool isActive) ticket;
            IEnumerable<(int itemId, decimal quantity)> movements;
            // A new connection, separate from the caller's write connection, whose transaction has
            // already committed.
            using (IDbConnection conn = _factory.Create())
            {
                // An unknown id yields the default tuple (0, false); isActive is then false, the
                // target stays empty and any movements recorded under that id are returned.
                ticket = await conn.QueryFirstOrDefaultAsync<(byte, bool)>(
                    "SELECT Status, IsActive FROM dbo.ServiceTickets WHERE Id = @Id;", new { Id = ticketId }).ConfigureAwait(false);

                // Hedef: fiş AKTİFse ve İade (5) değilse, stok bağlı her kalemin toplam miktarı — satış.
                // Silindiyse/iade edildiyse hedef boş: bekleyen her şey iade edilsin.
                var target = new Dictionary<int, decimal>();
                // Only active tickets outside the Cancelled status get a target; soft-deleted or
                // cancelled tickets fall through with an empty one.
                if (ticket.isActive && ticket.statusValue != (byte)ServiceStatus.Cancelled)
                {
                    // Only Part lines linked to a catalog item count; lines of other kinds or
                    // without a catalog item never touch stock. Several lines for one item are
                    // summed: lines of 1 and 2 for item 7 give a target of 3.
                    IEnumerable<(int catalogItemId, decimal qty)> rows = await conn.QueryAsync<(int, decimal)>("""
                        SELECT CatalogItemId, SUM(Quantity)
                        FROM dbo.ServiceTicketItems
                        WHERE ServiceTicketId = @Id AND Kind = @Kind AND CatalogItemId IS NOT NULL
                        GROUP BY CatalogItemId;
                        """, new { Id = ticketId, Kind = (byte)ServiceItemKind.Part }).ConfigureAwait(false);
                    foreach ((int item, decimal qty) in rows) target[item] = qty;
                }
                // Net mevcut stok etkisi (düşüm −Qty + varsa iade +Qty).
                movements = await conn.QueryAsync<(int itemId, decimal qty)>("""
                    SELECT CatalogItemId, -SUM(Delta)
                    FROM dbo.StockMovements
                    WHERE RefType = @Ref AND RefId = @Id
                    GROUP BY CatalogItemId;
                    """, new { Ref = StockRefType, Id = ticketId }).ConfigureAwait(false);

                // current holds the negated sum of Delta per catalog item for this ticket, so a
                // return written below with Delta = −delta lowers it by exactly that amount.
                var current = movements.ToDictionary(m => m.itemId, m => m.quantity);
                // Her iki taraftaki kalemleri gez — hedefte olmayan mevcut düşümler iade edilir.
                foreach (int item in target.Keys.Union(current.Keys).ToArray())
                {
                    // An item missing on one side counts as zero. Target 3 with current 1 gives
                    // delta 2 and a sale of 2; target 0 after deletion with current 3 gives delta
                    // −3 and a return movement with Delta 3.
                    decimal delta = target.GetValueOrDefault(item) - current.GetValueOrDefault(item);
                    // Differences under 0.0005 are treated as equal, so items already in balance
                    // get no new movement.
                    if (Math.Abs(delta) < 0.0005m) continue;
                    // SellAsync gets the ticket id as its reference; returns go through
                    // RecordAsync with explicit RefType and RefId so the movements query above
                    // still groups them under this ticket.
                    if (delta > 0) await _stock.SellAsync(item, delta, ticketId, userId).ConfigureAwait(false);
                    else await _stock.RecordAsync(new StockMovement
                    {
                        CatalogItemId = item, Delta = -delta, Reason = StockMoveReason.Adjustment,
                        RefType = StockRefType, RefId = ticketId, UserId = userId, Note = "İş emri düzeltme/iptal — stok iadesi",
                    }).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            // Stok defteri fiş kaydının yan etkisi — o taraftaki bir sorun fişi (zaten kaydedildi) geri almasın.
            _logger.LogWarning(ex, "Stok mutabakatı başarısız (iş emri #{Id})", ticketId);
        }
    }

    /// <summary>
    /// Header parameters shared by CreateAsync and SaveAsync. Plate is trimmed and a null plate is
    /// stored as an empty string; Status is sent as its byte value to match the column and the
    /// numeric literals in the SQL.
    /// </summary>
    private static object HeaderParams(ServiceTicket t) => new
    {
        t.Id, t.CustomerId, Plate = (t.Plate ?? string.Empty).Trim(), t.Brand, t.Model, t.ModelYear, t.Km, t.Vin, t.EngineNo,
        t.FuelType, t.Color, t.Complaint, t.Diagnosis, Status = (byte)t.Status, t.AssignedUserId, t.PromisedAt, t.DeliveredAt,
        t.Note, t.Subtotal, t.DiscountAmount, t.VatIncluded, t.VatRate, t.VatAmount, t.Total, t.CreatedByUserId,
    };

    // Fişin kalemlerini ekle/güncelle; listede olmayanları sil.
    private static async Task UpsertItemsAsync(IDbConnection conn, IDbTransaction tx, ServiceTicket t)
    {
        // Ids above zero mark lines already stored; lines without one are inserted below.
        int[] keepIds = t.Items.Where(i => i.Id > 0).Select(i => i.Id).ToArray();
        // Deletion runs before the upserts, so a list holding only new lines first clears every
        // stored line of the ticket and then inserts the new ones.
        if (keepIds.Length == 0)
            await conn.ExecuteAsync("DELETE FROM dbo.ServiceTicketItems WHERE ServiceTicketId = @T;", new { T = t.Id }, transaction: tx).ConfigureAwait(false);
        else
            await conn.ExecuteAsync(
                "DELETE FROM dbo.ServiceTicketItems WHERE ServiceTicketId = @T AND Id NOT IN @Keep;",
                new { T = t.Id, Keep = keepIds }, transaction: tx).ConfigureAwait(false);

        int i = 0;
        foreach (ServiceTicketItem item in t.Items)
        {
            item.ServiceTicketId = t.Id;
            // SortOrder is rewritten from list position (0, 1, 2, ...), the order GetByIdAsync and
            // ItemsSummary read back.
            item.SortOrder = i++;
            // LineTotal is recomputed rather than taken from the caller, rounded to two decimals:
            // 3 × 1.333 gives 3.999, stored as 4.00.
            item.LineTotal = Math.Round(item.UnitPrice * item.Quantity, 2);

            // Description is trimmed and a null becomes empty; Kind is sent as a byte.
            var p = new
            {
                item.Id, item.ServiceTicketId, item.CatalogItemId, Kind = (byte)item.Kind, Description = (item.Description ?? string.Empty).Trim(),
                item.Quantity, item.UnitPrice, item.LineTotal, item.Cost, item.SortOrder, item.CreatedByUserId,
            };
            // The UPDATE also matches ServiceTicketId, so a line id from another ticket changes
            // nothing, and it never changes CreatedByUserId. An inserted line gets its new key
            // written back into item.Id, so a later SaveAsync with the same object updates it
            // instead of inserting it again.
            if (item.Id > 0)
                await conn.ExecuteAsync("""
                    UPDATE dbo.ServiceTicketItems SET CatalogItemId=@CatalogItemId, Kind=@Kind, Description=@Description, Quantity=@Quantity,
                        UnitPrice=@UnitPrice, LineTotal=@LineTotal, Cost=@Cost, SortOrder=@SortOrder
                    WHERE Id=@Id AND ServiceTicketId=@ServiceTicketId;
                    """, p, transaction: tx).ConfigureAwait(false);
            else
                item.Id = await conn.ExecuteScalarAsync<int>("""
                    INSERT INTO dbo.ServiceTicketItems (ServiceTicketId, CatalogItemId, Kind, Description, Quantity, UnitPrice, LineTotal, Cost, SortOrder, CreatedByUserId, CreatedAt)
                    OUTPUT INSERTED.Id
                    VALUES (@ServiceTicketId, @CatalogItemId, @Kind, @Description, @Quantity, @UnitPrice, @LineTotal, @Cost, @SortOrder, @CreatedByUserId, SYSUTCDATETIME());
                    """, p, transaction: tx).ConfigureAwait(false);
        }
    }

    // ---------------- Okuma ----------------

    public async Task<ServiceTicket?> GetByIdAsync(int id)
    {
        using IDbConnection conn = _factory.Create();
        // Header with the SelectBase computed columns; a missing id returns null before the item
        // and payment queries run. IsActive is not filtered, so soft-deleted tickets still load
        // here.
        ServiceTicket? t = await conn.QueryFirstOrDefaultAsync<ServiceTicket>($"{SelectBase} WHERE t.Id = @Id;", new { Id = id }).ConfigureAwait(false);
        if (t == null) return null;
        // Items come back in the SortOrder, Id order they were written in.
        IEnumerable<ServiceTicketItem> items = await conn.QueryAsync<ServiceTicketItem>(
            "SELECT * FROM dbo.ServiceTicketItems WHERE ServiceTicketId = @Id ORDER BY SortOrder, Id;", new { Id = id }).ConfigureAwait(false);
        t.Items = items.ToList();
        // GetPaymentsAsync opens its own connection and, unlike PaidAmount, includes voided
        // payments.
        t.Payments = (await GetPaymentsAsync(id).ConfigureAwait(false)).ToList();
        return t;
    }

    /// <summary>
    /// Lists only active tickets, newest id first. A statusFilter takes precedence and ignores
    /// includeClosed; without one, status bytes 4 and 5 are hidden unless includeClosed is true. A
    /// top of zero or less drops the OFFSET/FETCH clause and returns every match.
    /// </summary>
    public async Task<IReadOnlyList<ServiceTicket>> ListAsync(ServiceStatus? statusFilter = null, bool includeClosed = false, int top = 200)
    {
        using IDbConnection conn = _factory.Create();
        string where = " WHERE t.IsActive = 1";
        if (statusFilter.HasValue) where += " AND t.Status = @Status";
        else if (!includeClosed) where += " AND t.Status NOT IN (4,5)"; // açıkken teslim/iade fişlerini gösterme

        string sql = $"{SelectBase}{where} ORDER BY t.Id DESC{(top > 0 ? " OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY" : "")};";
        IEnumerable<ServiceTicket> rows = await conn.QueryAsync<ServiceTicket>(sql, new { Status = statusFilter.HasValue ? (byte)statusFilter.Value : (byte)0, Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Matches one term against the normalized plate, the customer's phone core, the customer name,
    /// brand plus model, and the service number, returning at most maxResults active tickets,
    /// newest first.
    /// </summary>
    public async Task<IReadOnlyList<ServiceTicket>> SearchAsync(string term, int maxResults = 50)
    {
        // A blank term returns an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(term)) return [];
        string raw = term.Trim();
        // If normalization leaves an empty string, the SQL's <> N'' guard switches that branch off
        // instead of letting LIKE '%%' match every ticket.
        string plateTerm = PlateNormalizer.Normalize(raw);
        string phoneTerm = PlateNormalizer.PhoneCore(raw);
        // Leading '#' and spaces are trimmed and all remaining digits are joined, so "#1043" gives
        // 1043; a term with no digits fails to parse, leaves 0, and the ServiceNo > 0 guard
        // disables that branch.
        int.TryParse(new string(raw.TrimStart('#', ' ').Where(char.IsDigit).ToArray()), out int serviceNoTerm);

        // Plaka / telefon / müşteri adı / marka+model / iş emri no.
        const string SearchWhere = """
             WHERE t.IsActive = 1 AND (
                  (@PlateNorm <> N'' AND t.PlateNorm LIKE N'%' + @PlateNorm + N'%')
               OR (@PhoneCore <> N'' AND c.PhoneCore LIKE N'%' + @PhoneCore + N'%')
               OR (c.Name LIKE N'%' + @Term + N'%')
               OR (t.Brand + N' ' + t.Model LIKE N'%' + @Term + N'%')
               OR (@ServiceNo > 0 AND t.ServiceNo = @ServiceNo)
            )
            """;

        using IDbConnection conn = _factory.Create();
        // Name and brand/model compare against the raw trimmed term, plate and phone against the
        // normalized forms, all as substring matches.
        IEnumerable<ServiceTicket> rows = await conn.QueryAsync<ServiceTicket>(SelectBase + SearchWhere + """
             ORDER BY t.Id DESC
             OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;
            """, new { PlateNorm = plateTerm, PhoneCore = phoneTerm, Term = raw, ServiceNo = serviceNoTerm, Top = maxResults }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Exact match on the stored normalized plate, unlike SearchAsync's substring match; active
    /// tickets only, newest first.
    /// </summary>
    public async Task<IReadOnlyList<ServiceTicket>> GetByPlateAsync(string plate, int top = 20)
    {
        string norm = PlateNormalizer.Normalize(plate);
        // Plates that normalize to fewer than two characters return an empty list without a query.
        if (norm.Length < 2) return Array.Empty<ServiceTicket>();
        using IDbConnection conn = _factory.Create();
        IEnumerable<ServiceTicket> rows = await conn.QueryAsync<ServiceTicket>(
            SelectBase + " WHERE t.PlateNorm = @P AND t.IsActive = 1 ORDER BY t.Id DESC OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;",
            new { P = norm, Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<ServiceTicket?> GetLastByPlateAsync(string plate)
    {
        // A top of 1 with the newest-first order yields the most recent active ticket for the
        // plate, or null.
        IReadOnlyList<ServiceTicket> rows = await GetByPlateAsync(plate, 1).ConfigureAwait(false);
        return rows.Count > 0 ? rows[0] : null;
    }

    public async Task<IReadOnlyList<ServiceTicket>> GetByCustomerAsync(int customerId, int top = 50)
    {
        using IDbConnection conn = _factory.Create();
        IEnumerable<ServiceTicket> rows = await conn.QueryAsync<ServiceTicket>(
            SelectBase + " WHERE t.CustomerId = @C AND t.IsActive = 1 ORDER BY t.Id DESC OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;",
            new { C = customerId, Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Changes only Status, DeliveredAt and UpdatedAt, without a transaction, then reconciles stock
    /// and plans a follow-up as the save paths do.
    /// </summary>
    public async Task UpdateStatusAsync(int id, ServiceStatus status, int? userId)
    {
        using IDbConnection conn = _factory.Create();
        // DeliveredAt is stamped once, the first time the status byte is 4; later changes keep the
        // stored value, including a move away from 4.
        await conn.ExecuteAsync("""
            UPDATE dbo.ServiceTickets
            SET Status = @Status,
                DeliveredAt = CASE WHEN @Status = 4 AND DeliveredAt IS NULL THEN SYSUTCDATETIME() ELSE DeliveredAt END,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
            """, new { Id = id, Status = (byte)status }).ConfigureAwait(false);
        // Durum değişince stok etkisi yeniden uzlaştırılır (iade → düşümler geri alınır).
        await ReconcileStockAsync(id, userId).ConfigureAwait(false);
        await AutoFollowUpAsync(id, status).ConfigureAwait(false);
    }

    /// <summary>
    /// Soft delete: returns false and changes nothing while non-void payments total more than
    /// 0.005, otherwise sets IsActive to 0 and returns true. Voided payments do not block deletion.
    /// </summary>
    public async Task<bool> DeleteAsync(int id, int? userId)
    {
        using IDbConnection conn = _factory.Create();
        decimal paid = await conn.ExecuteScalarAsync<decimal>(
            "SELECT ISNULL(SUM(Amount),0) FROM dbo.ServiceTicketPayments WHERE ServiceTicketId = @Id AND IsVoid = 0;", new { Id = id }).ConfigureAwait(false);
        if (paid > 0.005m) return false; // tahsilat bağlıyken sessizce silinmez
        // The row stays in the table with its items and payments; list, search, plate, customer
        // and count queries filter on IsActive = 1, while GetByIdAsync still returns it.
        await conn.ExecuteAsync("UPDATE dbo.ServiceTickets SET IsActive = 0, UpdatedAt = SYSUTCDATETIME() WHERE Id = @Id;", new { Id = id }).ConfigureAwait(false);
        _logger.LogInformation("İş emri #{Id} silindi (soft) — kullanıcı {User}", id, userId);

        // Soft-delete'te fiş IsActive=0 oluyor — ReconcileStockAsync hedefi boş görüp önceki düşümleri iade eder.
        await ReconcileStockAsync(id, userId).ConfigureAwait(false);
        // True is returned even when no row had that id, since the UPDATE's row count is not
        // checked.
        return true;
    }

    /// <summary>Aktif fişlerin durumlarına göre sayıları.</summary>
    public async Task<IReadOnlyDictionary<ServiceStatus, int>> GetStatusCountsAsync()
    {
        using IDbConnection conn = _factory.Create();
        // Only active tickets are counted; a status with no tickets is absent from the dictionary
        // rather than present with 0.
        IEnumerable<(byte Status, int Cnt)> rows = await conn.QueryAsync<(byte, int)>(
            "SELECT Status, COUNT(*) AS Cnt FROM dbo.ServiceTickets WHERE IsActive = 1 GROUP BY Status;").ConfigureAwait(false);
        var dict = new Dictionary<ServiceStatus, int>();
        // Each status byte is cast back to ServiceStatus; a byte with no matching enum member is
        // still added under that numeric value.
        foreach (var (status, cnt) in rows) dict[(ServiceStatus)status] = cnt;
        return dict;
    }

    // ---------------- Tahsilat ----------------

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ServiceTicketPayment>> GetPaymentsAsync(int ticketId)
    {
        using IDbConnection conn = _factory.Create();
        // Every payment of the ticket in insertion order, voided ones included, with the recording
        // user's name when that user exists.
        IEnumerable<ServiceTicketPayment> rows = await conn.QueryAsync<ServiceTicketPayment>("""
            SELECT p.*, u.Name AS CreatedByUserName
            FROM dbo.ServiceTicketPayments p
            LEFT JOIN dbo.Users u ON u.Id = p.CreatedByUserId
            WHERE p.ServiceTicketId = @T ORDER BY p.Id;
            """, new { T = ticketId }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <inheritdoc/>
    public async Task<int> AddPaymentAsync(ServiceTicketPayment p)
    {
        // Zero and negative amounts are rejected before any connection is made; the ticket id
        // itself is not checked.
        if (p.Amount <= 0) throw new ArgumentException("Ödeme tutarı 0'dan büyük olmalı.", nameof(p));
        using IDbConnection conn = _factory.Create();
        return await conn.ExecuteScalarAsync<int>("""
            INSERT INTO dbo.ServiceTicketPayments (ServiceTicketId, Amount, Method, Note, CreatedByUserId, CreatedAt)
            OUTPUT INSERTED.Id
            VALUES (@ServiceTicketId, @Amount, @Method, @Note, @CreatedByUserId, SYSUTCDATETIME());
            """, new { p.ServiceTicketId, p.Amount, Method = (byte)p.Method, p.Note, p.CreatedByUserId }).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task VoidPaymentAsync(int paymentId, int? userId)
    {
        using IDbConnection conn = _factory.Create();
        // IsVoid = 0 in the WHERE makes repeat calls no-ops, so the first voiding user and time
        // are kept. Voided rows stay stored but drop out of PaidAmount, DeleteAsync's check and
        // customer balances.
        await conn.ExecuteAsync("UPDATE dbo.ServiceTicketPayments SET IsVoid = 1, VoidedByUserId = @U, VoidedAt = SYSUTCDATETIME() WHERE Id = @Id AND IsVoid = 0;",
            new { Id = paymentId, U = userId }).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ServiceTicketPayment>> GetPaymentsByCustomerAsync(int customerId, int top = 200)
    {
        using IDbConnection conn = _factory.Create();
        // The INNER JOIN drops payments whose ticket is missing and the IsActive filter hides
        // those on soft-deleted tickets; voided payments are included, newest first.
        IEnumerable<ServiceTicketPayment> rows = await conn.QueryAsync<ServiceTicketPayment>("""
            SELECT p.*, u.Name AS CreatedByUserName, t.ServiceNo, t.Plate
            FROM dbo.ServiceTicketPayments p
            INNER JOIN dbo.ServiceTickets t ON t.Id = p.ServiceTicketId
            LEFT JOIN dbo.Users u ON u.Id = p.CreatedByUserId
            WHERE t.CustomerId = @C AND t.IsActive = 1
            ORDER BY p.Id DESC
            OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;
            """, new { C = customerId, Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<(int TicketId, int ServiceNo, decimal Amount)>> AddCustomerPaymentAsync(
        int customerId, decimal amount, PaymentMethod method, string? note, int? userId)
    {
        // Spreads one customer payment over that customer's open tickets, oldest first, in a
        // single transaction, and returns each part that was applied.
        if (amount <= 0) throw new ArgumentException("Tahsilat tutarı 0'dan büyük olmalı.", nameof(amount));
        using IDbConnection conn = _factory.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();
        // Holds only the parts actually inserted; returned after commit.
        var applied = new List<(int TicketId, int ServiceNo, decimal Amount)>();
        try
        {
            // Hesabı açık fişler, eskiden yeniye — kalan = Total − geçerli tahsilatlar.
            var rows = (await conn.QueryAsync<(int Id, int ServiceNo, decimal Remaining)>("""
                SELECT t.Id, t.ServiceNo, t.Total - ISNULL(p.Paid, 0) AS Remaining
                FROM dbo.ServiceTickets t
                OUTER APPLY (SELECT SUM(Amount) AS Paid FROM dbo.ServiceTicketPayments sp WHERE sp.ServiceTicketId = t.Id AND sp.IsVoid = 0) p
                WHERE t.CustomerId = @C AND t.IsActive = 1 AND t.Status <> 5
                ORDER BY t.Id;
                """, new { C = customerId }, transaction: tx).ConfigureAwait(false)).ToList();

            // Tickets with status byte 5 and soft-deleted tickets are not in rows, so they never
            // receive a share; left is the part of the payment still to assign.
            decimal left = amount;

            // Tickets with 0.005 or less remaining count as settled, and an overpaid ticket has a
            // negative remaining, so both are skipped.
            var debts = rows.Where(o => o.Remaining > 0.005m).ToList();
            if (debts.Count == 0)
            {
                // Hiç bakiyeli fiş yok: tutarın tamamı en son fişe yazılır.
                (int Id, int ServiceNo, decimal) last = rows.LastOrDefault();
                // A default tuple (Id 0) means the customer has no qualifying ticket, so the
                // payment has nowhere to go and the transaction rolls back.
                if (last.Id == 0) throw new InvalidOperationException("Müşterinin fişi yok; tahsilat bir iş emrine bağlanmalı.");
                // The newest ticket, last in Id order, takes the whole amount as its balance.
                debts.Add((last.Id, last.ServiceNo, left));
            }

            // The loop stops once 0.005 or less is left, so later debts stay untouched.
            for (int index = 0; index < debts.Count && left > 0.005m; index++)
            {
                (int ticketId, int ticketNo, decimal bal) = debts[index];
                bool isLast = index == debts.Count - 1;
                // Earlier debts get at most their balance; the last debt takes everything left, so
                // any overpayment lands there. Balances 100 and 50 with a payment of 200 give 100
                // and 100; a payment of 120 gives 100 and 20; a payment of 80 gives 80 to the
                // first and ends the loop.
                decimal applyAmount = isLast ? left : Math.Min(left, bal);
                // Rounded to two decimals before the insert and before subtracting, so left
                // follows the amounts actually stored.
                applyAmount = Math.Round(applyAmount, 2);
                if (applyAmount <= 0) continue;

                // The note is 'Cari tahsilat', with the caller's trimmed note appended after ' · '
                // when one is given.
                await conn.ExecuteAsync("""
                    INSERT INTO dbo.ServiceTicketPayments (ServiceTicketId, Amount, Method, Note, CreatedByUserId, CreatedAt)
                    VALUES (@T, @A, @M, @N, @U, SYSUTCDATETIME());
                    """, new
                {
                    T = ticketId, A = applyAmount, M = (byte)method,
                    N = string.IsNullOrWhiteSpace(note) ? "Cari tahsilat" : "Cari tahsilat · " + note.Trim(),
                    U = userId,
                }, transaction: tx).ConfigureAwait(false);
                applied.Add((ticketId, ticketNo, applyAmount));
                left -= applyAmount;
            }

            // All parts commit together; a failure on any insert rolls back the ones before it.
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch { }
            throw;
        }
        return applied;
    }

    /// <inheritdoc/>
    public async Task<bool> SetInvoiceInfoAsync(int ticketId, string uuid, string? invoiceNo, byte? invoiceType)
    {
        using IDbConnection conn = _factory.Create();
        // A blank uuid becomes null and turns the call into a clear: InvoiceUuid and InvoicedAt
        // become null, while InvoiceNo and InvoiceType still take whatever the caller passed.
        string? u = string.IsNullOrWhiteSpace(uuid) ? null : uuid.Trim();
        // Fiş zaten faturalıysa yeni uuid yazılmaz — ilk kesilen fatura korunur. Boş uuid alanları temizler.
        int rows = await conn.ExecuteAsync("""
            UPDATE dbo.ServiceTickets
            SET InvoiceUuid = @U, InvoiceNo = @N, InvoiceType = @Ty,
                InvoicedAt = CASE WHEN @U IS NULL THEN NULL ELSE SYSUTCDATETIME() END,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id AND (@U IS NULL OR InvoiceUuid IS NULL);
            """, new { Id = ticketId, U = u, N = string.IsNullOrWhiteSpace(invoiceNo) ? null : invoiceNo!.Trim(), Ty = invoiceType }).ConfigureAwait(false);
        // rows is 0 when the ticket already has a uuid or when the id does not exist, and the
        // warning is logged in both cases if a uuid was given. The result is true only when a row
        // was updated.
        if (rows == 0 && u != null) _logger.LogWarning("İş emri #{Id} için fatura zaten var; yeni uuid {Uuid} YAZILMADI", ticketId, u);
        return rows > 0;
    }

    /// <inheritdoc/>
    public async Task ClearInvoiceAsync(int ticketId, string? cancelReason)
    {
        using IDbConnection conn = _factory.Create();
        // Clears the invoice fields whether or not any were set and records the cancellation time;
        // a blank reason is stored as NULL. Return-invoice columns are left as they are.
        await conn.ExecuteAsync("""
            UPDATE dbo.ServiceTickets
            SET InvoiceUuid = NULL, InvoiceNo = NULL, InvoiceType = NULL, InvoicedAt = NULL,
                InvoiceCancelledAt = SYSUTCDATETIME(), InvoiceCancelReason = @R, UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
            """, new { Id = ticketId, R = string.IsNullOrWhiteSpace(cancelReason) ? null : cancelReason!.Trim() }).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task SetReturnInvoiceAsync(int ticketId, string uuid, string? invoiceNo, decimal gross)
    {
        using IDbConnection conn = _factory.Create();
        // ReturnedGross accumulates: returns of 100 and then 50 raise it by 150 in total, while
        // the return uuid, number and time keep only the latest call. uuid must not be null, as it
        // is trimmed directly.
        await conn.ExecuteAsync("""
            UPDATE dbo.ServiceTickets
            SET ReturnInvoiceUuid = @U, ReturnInvoiceNo = @N, ReturnInvoicedAt = SYSUTCDATETIME(), ReturnedGross = ReturnedGross + @G, UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
            """, new { Id = ticketId, U = uuid.Trim(), N = string.IsNullOrWhiteSpace(invoiceNo) ? null : invoiceNo!.Trim(), G = gross }).ConfigureAwait(false);
    }

    /// <summary>
    /// Suggests line descriptions from past items across all tickets, most used first, with the
    /// unit price and cost of the newest line carrying that description.
    /// </summary>
    public async Task<IReadOnlyList<ServiceLineSuggestion>> GetLineSuggestionsAsync(string? term = null, int maxResults = 30)
    {
        using IDbConnection conn = _factory.Create();
        // Groups on the stored description text; blank descriptions are excluded and an empty term
        // matches all. Kind is the smallest kind byte seen for the description, and ties in usage
        // go to the description used most recently.
        IEnumerable<ServiceLineSuggestion> rows = await conn.QueryAsync<ServiceLineSuggestion>("""
            SELECT TOP (@Top)
                   si.Description,
                   COUNT(*)            AS UseCount,
                   (SELECT TOP 1 l.UnitPrice FROM dbo.ServiceTicketItems l WHERE l.Description = si.Description ORDER BY l.Id DESC) AS LastUnitPrice,
                   (SELECT TOP 1 l.Cost FROM dbo.ServiceTicketItems l WHERE l.Description = si.Description ORDER BY l.Id DESC) AS LastCost,
                   MIN(si.Kind)        AS Kind
            FROM dbo.ServiceTicketItems si
            WHERE LTRIM(RTRIM(si.Description)) <> N''
              AND (@T = N'' OR si.Description LIKE N'%' + @T + N'%')
            GROUP BY si.Description
            ORDER BY COUNT(*) DESC, MAX(si.Id) DESC;
            """, new { Top = maxResults, T = (term ?? string.Empty).Trim() }).ConfigureAwait(false);
        return rows.ToList();
    }
}
