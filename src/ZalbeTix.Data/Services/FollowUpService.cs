/*
 * Keeps customer follow-ups in dbo.CustomerFollowUps using Dapper, and reads them back with
 * customer, ticket, quote and creator details joined in. It also records status changes and SMS
 * results. Each write that can change which open follow-ups (status 0 or 1) point at a service
 * ticket then calls SyncTicketAsync, so ServiceTickets.FollowUpAt stays equal to the earliest due
 * date among that ticket's open rows. Each public method opens its own connection from the factory
 * and disposes it when it returns. EnsureForFinishedTicketAsync and BackfillAsync build reminder
 * follow-ups from finished tickets, take the month offset from GetFollowUpMonthsAsync, and store
 * them through SaveAsync.
 */
using System.Data;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Dapper;

namespace ZalbeTix.Data.Services;

public sealed class FollowUpService : IFollowUpService
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Read only for the follow-up month count and the delivered-ticket mode.
    /// </summary>
    private readonly IAppSettingsService _settings;

    public FollowUpService(IDbConnectionFactory factory, IAppSettingsService settings)
    {
        _factory = factory;
        _settings = settings;
    }

    /// <summary>
    /// Shared query for every read that returns full follow-ups. NULLIF turns an empty Phone into
    /// NULL so ISNULL falls back to AltPhone. Customers is inner-joined, so a follow-up without a
    /// matching customer row is never returned. Ticket, quote and user are LEFT joined and come
    /// back null when unlinked. Callers append their own WHERE, so this text must not contain one.
    /// </summary>
    private const string SelectBase = @"
SELECT f.*, c.Name AS CustomerName, ISNULL(NULLIF(c.Phone, N''), c.AltPhone) AS CustomerPhone,
       t.Plate, t.ServiceNo, q.QuoteNo, u.Name AS CreatedByUserName
FROM dbo.CustomerFollowUps f
JOIN dbo.Customers c ON c.Id = f.CustomerId
LEFT JOIN dbo.ServiceTickets t ON t.Id = f.ServiceTicketId
LEFT JOIN dbo.Quotes q ON q.Id = f.QuoteId
LEFT JOIN dbo.Users u ON u.Id = f.CreatedByUserId";

    // ------------------------------------------------------------- CRUD

    public async Task<int> SaveAsync(CustomerFollowUp f)
    {
        // Rejects the call before any database access. BackfillAsync relies on this throwing and
        // counts it as a skip.
        if (f.CustomerId <= 0)
            throw new ArgumentException("Müşteri zorunlu.", nameof(f));
        // Gives a blank title the kind's label, so Title.Trim() below never runs on null.
        if (string.IsNullOrWhiteSpace(f.Title))
            f.Title = f.KindLabel;

        // Enums are cast to byte to match the columns. Whitespace-only Note or SmsText becomes
        // NULL through the Trim helper.
        var p = new
        {
            f.Id, f.CustomerId, f.ServiceTicketId, f.QuoteId,
            Kind = (byte)f.Kind, Title = f.Title.Trim(), Note = Trim(f.Note),
            f.DueAt, Status = (byte)f.Status, f.SendSms, SmsText = Trim(f.SmsText),
            f.CreatedByUserId
        };

        using var conn = _factory.Create();
        // A positive Id means update the row in place. Otherwise a new row is inserted and its
        // identity is written back into f.Id.
        if (f.Id > 0)
        {
            // Reads the old ticket link before the update, so the previous ticket's cache is
            // recomputed too. For example, moving from ticket 5 to ticket 7 syncs 5 here and 7
            // after the branch.
            var oldTicketId = await conn.ExecuteScalarAsync<int?>(
                "SELECT ServiceTicketId FROM dbo.CustomerFollowUps WHERE Id=@Id;", new { f.Id }).ConfigureAwait(false);
            // CreatedByUserId and CreatedAt are not in the SET list, so the values from the insert
            // are kept.
            await conn.ExecuteAsync(@"
UPDATE dbo.CustomerFollowUps SET CustomerId=@CustomerId, ServiceTicketId=@ServiceTicketId, QuoteId=@QuoteId, Kind=@Kind, Title=@Title,
    Note=@Note, DueAt=@DueAt, Status=@Status, SendSms=@SendSms, SmsText=@SmsText, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@Id;", p).ConfigureAwait(false);
            if (oldTicketId != f.ServiceTicketId) await SyncTicketAsync(conn, oldTicketId).ConfigureAwait(false);
        }
        else
        {
            f.Id = await conn.ExecuteScalarAsync<int>(@"
INSERT INTO dbo.CustomerFollowUps (CustomerId, ServiceTicketId, QuoteId, Kind, Title, Note, DueAt, Status, SendSms, SmsText, CreatedByUserId, CreatedAt)
OUTPUT INSERTED.Id
VALUES (@CustomerId, @ServiceTicketId, @QuoteId, @Kind, @Title, @Note, @DueAt, @Status, @SendSms, @SmsText, @CreatedByUserId, SYSUTCDATETIME());", p).ConfigureAwait(false);
        }

        // Runs after both insert and update, because a new due date or status can change the
        // ticket's minimum. Does nothing when the follow-up has no ticket.
        await SyncTicketAsync(conn, f.ServiceTicketId).ConfigureAwait(false);
        return f.Id;
    }

    /// ServiceTickets.FollowUpAt cache'i = bu işin açık takiplerinin en yakın vadesi.
    private static async Task SyncTicketAsync(IDbConnection conn, int? ticketId)
    {
        // A follow-up without a ticket has no cache to refresh.
        if (ticketId is null) return;
        // MIN over no rows yields NULL, so a ticket whose follow-ups are all closed (2 or 3) gets
        // FollowUpAt cleared.
        await conn.ExecuteAsync(@"
UPDATE dbo.ServiceTickets SET FollowUpAt = (SELECT MIN(DueAt) FROM dbo.CustomerFollowUps WHERE ServiceTicketId = @T AND Status IN (0,1))
WHERE Id = @T;", new { T = ticketId.Value }).ConfigureAwait(false);
    }

    /// Takibin bağlı olduğu işi okuyup o işin cache'ini günceller.
    private static async Task SyncTicketOfFollowUpAsync(IDbConnection conn, int followUpId)
    {
        // Yields null for a missing or unlinked row, and the sync then does nothing.
        var ticketId = await conn.ExecuteScalarAsync<int?>(
            "SELECT ServiceTicketId FROM dbo.CustomerFollowUps WHERE Id=@Id;", new { Id = followUpId }).ConfigureAwait(false);
        await SyncTicketAsync(conn, ticketId).ConfigureAwait(false);
    }

    public async Task<CustomerFollowUp?> GetByIdAsync(int id)
    {
        using var conn = _factory.Create();
        // Null when no row has this id or when its customer row is missing.
        return await conn.QueryFirstOrDefaultAsync<CustomerFollowUp>(
            SelectBase + " WHERE f.Id = @Id;", new { Id = id }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CustomerFollowUp>> ListAsync(FollowUpFilter filter, string? term = null, int top = 500)
    {
        // Bugünün yerel gün sınırları UTC'ye çevrilir.
        var start = DateTime.Today;
        // Converts local midnight to UTC so the [S, E) window covers one local day in stored UTC
        // times. For example, at UTC+3, local 00:00 is 21:00 UTC on the previous day.
        var startUtc = start.ToUniversalTime();
        var endUtc = start.AddDays(1).ToUniversalTime();

        // Today and Overdue look only at open rows. Any filter value not listed matches all rows.
        var where = filter switch
        {
            FollowUpFilter.Today   => "f.Status IN (0,1) AND f.DueAt >= @S AND f.DueAt < @E",
            FollowUpFilter.Overdue => "f.Status IN (0,1) AND f.DueAt < @S",
            FollowUpFilter.Pending => "f.Status = 0",
            FollowUpFilter.SmsSent => "f.Status = 1",
            FollowUpFilter.Done  => "f.Status IN (2,3)",
            _ => "1=1"
        };
        // A row without a ticket has a null Plate, so only that branch of the OR fails.
        if (!string.IsNullOrWhiteSpace(term))
            where += " AND (c.Name LIKE @T OR c.Phone LIKE @T OR c.PhoneCore LIKE @T OR t.Plate LIKE @T OR f.Title LIKE @T OR f.Note LIKE @T)";

        // Done lists the most recently closed rows first. Every other filter lists the earliest
        // due date first.
        var order = filter == FollowUpFilter.Done ? "ORDER BY f.DoneAt DESC, f.DueAt DESC" : "ORDER BY f.DueAt ASC";

        using var conn = _factory.Create();
        // Wrapping SelectBase in derived table x lets TOP and ORDER BY act on the joined rows, and
        // the ORDER BY has to name x's columns, hence the f. to x. swap. T is always sent; for an
        // empty term it is "%%" but not referenced.
        var rows = await conn.QueryAsync<CustomerFollowUp>(
            $"SELECT TOP (@Top) * FROM ({SelectBase} WHERE {where}) x {order.Replace("f.", "x.")};",
            new { Top = top, S = startUtc, E = endUtc, T = "%" + (term ?? "").Trim() + "%" }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<CustomerFollowUp>> ListByCustomerAsync(int customerId, int top = 100)
    {
        using var conn = _factory.Create();
        // Newest due date first, capped at top rows.
        var rows = await conn.QueryAsync<CustomerFollowUp>(
            "SELECT TOP (@Top) * FROM (" + SelectBase + " WHERE f.CustomerId = @Cid) x ORDER BY x.DueAt DESC;",
            new { Top = top, Cid = customerId }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<CustomerFollowUp>> ListDueForSmsAsync(DateTime utcNow, int top = 50)
    {
        using var conn = _factory.Create();
        // Selects pending (status 0) SMS-enabled rows due at or before utcNow, which must be UTC
        // like DueAt, oldest first. A successful MarkSmsAsync moves a row to status 1, which
        // removes it from this list.
        var rows = await conn.QueryAsync<CustomerFollowUp>(
            "SELECT TOP (@Top) * FROM (" + SelectBase + @" WHERE f.Status = 0 AND f.SendSms = 1 AND f.DueAt <= @Now) x ORDER BY x.DueAt;", new { Top = top, Now = utcNow }).ConfigureAwait(false);
        return rows.ToList();
    }

    // -------------------------------------------------------- durum & dönüş

    public async Task SetStatusAsync(int id, FollowUpStatus status, int? userId)
    {
        using var conn = _factory.Create();
        // Statuses 2 and 3 stamp DoneAt with the current UTC time. Any other status clears DoneAt,
        // so a reopened follow-up loses its closed time.
        await conn.ExecuteAsync(@"
UPDATE dbo.CustomerFollowUps SET Status=@S,
    DoneAt = CASE WHEN @S IN (2,3) THEN SYSUTCDATETIME() ELSE NULL END,
    UpdatedAt=SYSUTCDATETIME()
WHERE Id=@Id;", new { Id = id, S = (byte)status }).ConfigureAwait(false);
        // Closing or reopening changes the ticket's open set, so its cache is recomputed.
        await SyncTicketOfFollowUpAsync(conn, id).ConfigureAwait(false);
    }

    public async Task MarkSmsAsync(int id, bool ok, string? result)
    {
        using var conn = _factory.Create();
        // Success promotes only pending (0) rows to 1, so a closed row keeps its status. Failure
        // leaves Status and SmsSentAt alone but still stores the result text. Results over 400
        // characters are cut: a 1,000-character reply keeps its first 400.
        await conn.ExecuteAsync(@"
UPDATE dbo.CustomerFollowUps SET
    Status = CASE WHEN @Ok = 1 AND Status = 0 THEN 1 ELSE Status END,
    SmsSentAt = CASE WHEN @Ok = 1 THEN SYSUTCDATETIME() ELSE SmsSentAt END,
    SmsResult = @R, UpdatedAt = SYSUTCDATETIME()
WHERE Id=@Id;", new { Id = id, Ok = ok, R = result is { Length: > 400 } ? result[..400] : result }).ConfigureAwait(false);
    }

    public async Task<(int Today, int Overdue)> GetCountsAsync()
    {
        var startUtc = DateTime.Today.ToUniversalTime();
        var endUtc = DateTime.Today.AddDays(1).ToUniversalTime();
        using var conn = _factory.Create();
        // Counts open rows due within today's local day and those due before it. Rows due later
        // count in neither. ISNULL turns the NULL that SUM gives over no rows into 0.
        return await conn.QueryFirstAsync<(int Today, int Overdue)>(@"
SELECT ISNULL(SUM(CASE WHEN DueAt >= @S AND DueAt < @E THEN 1 ELSE 0 END), 0), ISNULL(SUM(CASE WHEN DueAt < @S THEN 1 ELSE 0 END), 0)
FROM dbo.CustomerFollowUps WHERE Status IN (0,1);", new { S = startUtc, E = endUtc }).ConfigureAwait(false);
    }

    public async Task<bool> HasOpenForTicketAsync(int serviceTicketId)
    {
        using var conn = _factory.Create();
        // True when at least one open follow-up links to the ticket.
        var n = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM dbo.CustomerFollowUps WHERE ServiceTicketId=@Id AND Status IN (0,1);", new { Id = serviceTicketId }).ConfigureAwait(false);
        return n > 0;
    }

    public async Task<CustomerFollowUp?> GetOpenForTicketAsync(int serviceTicketId)
    {
        using var conn = _factory.Create();
        // The open follow-up with the earliest due date, or null when there is none.
        return await conn.QueryFirstOrDefaultAsync<CustomerFollowUp>(
            "SELECT TOP 1 * FROM (" + SelectBase + " WHERE f.ServiceTicketId = @Id AND f.Status IN (0,1)) x ORDER BY x.DueAt;",
            new { Id = serviceTicketId }).ConfigureAwait(false);
    }

    // ------------------------------------------------------- otomatik adımlar

    /// Takvim ay sayısı. Sms.FollowUpMonths ayarından; yoksa eski
    /// Sms.FollowUpDays (gün) değeri ≈30'a bölünür, o da yoksa 6.
    public async Task<int> GetFollowUpMonthsAsync()
    {
        // The cast truncates decimals, so a setting of 2.9 gives 2.
        var months = (int)await _settings.GetDecimalAsync("Sms.FollowUpMonths", 0).ConfigureAwait(false);
        if (months <= 0)
        {
            var legacyDays = (int)await _settings.GetDecimalAsync("Sms.FollowUpDays", 0).ConfigureAwait(false);
            // A legacy setting of 45 days gives 1.5, which rounds to even, 2. A setting of 10 days
            // rounds to 0 and Max lifts it to 1.
            months = legacyDays > 0 ? Math.Max(1, (int)Math.Round(legacyDays / 30d)) : 6;
        }
        // Out-of-range values are pulled into 1 to 60, so 120 becomes 60.
        return Math.Clamp(months, 1, 60);
    }

    private async Task<string> GetModeAsync()
    {
        // A missing value is treated as empty. The comparison ignores case and surrounding spaces.
        var m = (await _settings.GetAsync("Sms.DeliveredFollowUpMode").ConfigureAwait(false) ?? "").Trim().ToLowerInvariant();
        if (m == "auto" || m == "ask" || m == "off") return m;
        // Eski anahtar (true/false) geriye dönük uyum
        var legacy = await _settings.GetAsync("Sms.PromptOnDelivered").ConfigureAwait(false);
        // Only a legacy value that parses as false gives "off". A missing or unparseable value
        // means "auto", and "ask" can come only from the new key.
        return bool.TryParse(legacy, out var on) && !on ? "off" : "auto";
    }

    /// Teslim edilmiş bir iş için — mod "auto" ise ve takip yoksa — otomatik takip üretir (idempotent).
    public async Task<int?> EnsureForFinishedTicketAsync(int serviceTicketId)
    {
        // Both "ask" and "off" skip creation here.
        if (await GetModeAsync().ConfigureAwait(false) != "auto") return null;

        using var conn = _factory.Create();
        var t = await conn.QueryFirstOrDefaultAsync<FinishedRow>(
            "SELECT Id, CustomerId, Plate, DeliveredAt, UpdatedAt, CreatedAt, Status, ServiceNo FROM dbo.ServiceTickets WHERE Id=@Id AND IsActive=1;",
            new { Id = serviceTicketId }).ConfigureAwait(false);
        // A missing or inactive ticket, a ticket without a customer, or any other status returns
        // null without writing anything.
        if (t is null || t.CustomerId is null || t.Status is not ((byte)ServiceStatus.Completed or (byte)ServiceStatus.Delivered)) return null; // yalnız Teslim Edildi/Arşiv

        // Zaten herhangi bir (açık veya kapalı) takip varsa bir kez daha üretme.
        var existing = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM dbo.CustomerFollowUps WHERE ServiceTicketId=@Id;", new { Id = serviceTicketId }).ConfigureAwait(false);
        // FollowUpAt is still resynced, so the cache is right even when nothing is created.
        if (existing > 0)
        {
            await SyncTicketAsync(conn, serviceTicketId).ConfigureAwait(false);
            return null;
        }

        var months = await GetFollowUpMonthsAsync().ConfigureAwait(false);
        // DeliveredAt is treated as UTC. When it is missing, the current time is used, so the due
        // date counts from today.
        var deliveredUtc = t.DeliveredAt ?? DateTime.UtcNow;
        var deliveredLocal = deliveredUtc.ToLocalTime();   // UTC → yerel
        // Teslim günü + N ay (takvim ayı), sabah 10:00
        var due = deliveredLocal.Date.AddMonths(months).AddHours(10);

        // AddMonths clamps to month length: delivery on the 31st plus one month lands on the last
        // day of a shorter month. The result is 10:00 local time and is stored as UTC.
        var f = new CustomerFollowUp
        {
            CustomerId = t.CustomerId.Value,
            ServiceTicketId = t.Id,
            Kind = FollowUpKind.ServiceReminder,
            Title = $"Bakım hatırlatma {t.Plate} (#{t.ServiceNo})",
            DueAt = due.ToUniversalTime(),
            SendSms = true,
            Note = $"Otomatik: iş bitti ({deliveredLocal:dd.MM.yyyy}) + {months} ay"
        };

        // Id is 0, so SaveAsync inserts, returns the new id and refreshes the ticket's FollowUpAt.
        return await SaveAsync(f).ConfigureAwait(false);
    }

    /// Mevcut "Teslim Edildi" işleri tarar, bu özellikten önce bitmiş olanlara geçmişe dönük takip üretir.
    /// (created, skipped) döndürür — skipped: kaydedilirken hata veren işler.
    public async Task<(int Created, int Skipped)> BackfillAsync()
    {
        // The month count is read once for the whole run.
        var months = await GetFollowUpMonthsAsync().ConfigureAwait(false);
        using var conn = _factory.Create();
        // NOT EXISTS skips tickets that already have any follow-up, so a second run creates
        // nothing for tickets handled before.
        var rows = (await conn.QueryAsync<FinishedRow>(@"
SELECT t.Id, t.CustomerId, t.Plate, t.DeliveredAt, t.UpdatedAt, t.CreatedAt, t.Status, t.ServiceNo
FROM dbo.ServiceTickets t
WHERE t.IsActive = 1 AND t.Status IN (3,4) AND t.CustomerId IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM dbo.CustomerFollowUps f WHERE f.ServiceTicketId = t.Id)
ORDER BY t.Id;").ConfigureAwait(false)).ToList();

        int created = 0, skipped = 0;
        // Computed once before the loop: tomorrow at 10:00 local time.
        var tomorrow = DateTime.Today.AddDays(1).AddHours(10);
        foreach (var t in rows)
        {
            try
            {
                // Takes the first non-null of DeliveredAt, UpdatedAt and CreatedAt, which is
                // always set.
                var dUtc = t.DeliveredAt ?? t.UpdatedAt ?? t.CreatedAt;
                var dLocal = dUtc.ToLocalTime();
                var due = dLocal.Date.AddMonths(months).AddHours(10);
                // Compares local times. For example, with 6 months and a ticket finished 8 months
                // ago, the due date is 2 months past, so the row is moved to tomorrow.
                var pastDue = due < DateTime.Now;

                var f = new CustomerFollowUp
                {
                    CustomerId = t.CustomerId!.Value,
                    ServiceTicketId = t.Id,
                    Kind = FollowUpKind.ServiceReminder,
                    Title = $"Bakım hatırlatma {t.Plate} (#{t.ServiceNo})",
                    DueAt = (pastDue ? tomorrow : due).ToUniversalTime(),   // süresi geçmişse "yarın"a çek
                    SendSms = !pastDue,   // süresi geçmişse SMS yok, aranacak
                    Note = $"Geriye dönük tarama: iş bitti {dLocal:dd.MM.yyyy} + {months} ay" + (pastDue ? " (süresi geçmişti → arama)" : "")
                };
                // Each save opens its own connection, so a failure affects only this ticket.
                await SaveAsync(f).ConfigureAwait(false);
                created++;
            }
            catch
            {
                // Every exception, including SaveAsync's customer check, counts as one skip and
                // the loop moves on. The exception itself is discarded.
                skipped++;
            }
        }
        return (created, skipped);
    }

    /// <summary>
    /// Null or whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Ticket columns read by both automatic paths. CreatedAt is non-nullable because it is the
    /// last date fallback.
    /// </summary>
    private sealed class FinishedRow
    {
        public int Id { get; set; }
        public int? CustomerId { get; set; }
        public string Plate { get; set; } = "";
        public DateTime? DeliveredAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public byte Status { get; set; }
        public int ServiceNo { get; set; }
    }
}
