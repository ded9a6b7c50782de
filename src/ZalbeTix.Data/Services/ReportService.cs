/*
 * Builds read-only management reports by running Dapper SQL against the ticket, item, payment,
 * catalog and e-invoice tables, and maps the results onto report row types. Each dated report
 * except purchases first turns the local calendar range into a half-open UTC window through Range,
 * then opens its own connection from the factory. The summary and period breakdown send several
 * SELECTs in one batch and read them back in the order they are written. The stock and purchase
 * reports first check whether their source table exists and fall back when it does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.Data.Services;

/// <summary>
/// Yönetici raporları. Hepsi yerel takvim aralığı [fromLocal, toLocal]
/// (toLocal o günün SONU gibi davranır → bir gün daha eklenir) alır.
/// </summary>
public sealed class ReportService : IReportService
{
    /// <summary>
    /// Supplies a new connection for each call; every method disposes its own connection through
    /// using, so no connection is shared between reports.
    /// </summary>
    private readonly IDbConnectionFactory _factory;

    public ReportService(IDbConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// Drops the time of day from both ends, treats them as local whatever their Kind, and converts
    /// them to UTC; the end gets one extra day so the whole last local day is included, and the
    /// queries compare against it with &lt;. Example at UTC+3: a range from day 1 10:00 to day 3
    /// becomes the previous day's 21:00 UTC up to day 3 21:00 UTC, exclusive.
    /// </summary>
    private static (DateTime fromUtc, DateTime toUtcExclusive) Range(DateTime fromLocal, DateTime toLocal)
    {
        var f = DateTime.SpecifyKind(fromLocal.Date, DateTimeKind.Local).ToUniversalTime();
        var t = (DateTime.SpecifyKind(toLocal.Date, DateTimeKind.Local)).AddDays(1).ToUniversalTime();
        return (f, t);
    }

    public async Task<ServiceReportSummary> GetSummaryAsync(DateTime fromLocal, DateTime toLocal)
    {
        var (fromUtc, toUtcExclusive) = Range(fromLocal, toLocal);
        using var conn = _factory.Create();

        // All three statements use the same ticket filter (active, Status not 5, CreatedAt inside
        // the window), so the counts, item totals and payment totals describe the same set of
        // tickets. The first statement maps by column name onto ServiceReportSummary; the other
        // two are read positionally into tuples, so their column order must stay as written.
        const string sql = @"
SELECT
    COUNT(*)                                             AS TicketCount,
    SUM(CASE WHEN Status = 4 THEN 1 ELSE 0 END)          AS DeliveredCount,
    SUM(CASE WHEN Status IN (0,1,2,3) THEN 1 ELSE 0 END) AS OpenCount,
    ISNULL(SUM(Total), 0)                                AS Revenue,
    ISNULL(SUM(VatAmount), 0)                            AS VatTotal
FROM dbo.ServiceTickets WHERE IsActive = 1 AND Status <> 5 AND CreatedAt >= @F AND CreatedAt < @T;

SELECT ISNULL(SUM(si.Cost * si.Quantity / CASE WHEN t.VatIncluded = 1 AND t.VatRate > 0 THEN 1 + t.VatRate / 100.0 ELSE 1 END), 0) AS CostTotal, -- maliyet KDV dahil tutulur → KDV hariç
       ISNULL(SUM(CASE WHEN si.Kind = 0 THEN si.LineTotal ELSE 0 END), 0) AS PartsTotal,
       ISNULL(SUM(CASE WHEN si.Kind = 1 THEN si.LineTotal ELSE 0 END), 0) AS LaborTotal
FROM dbo.ServiceTicketItems si INNER JOIN dbo.ServiceTickets t ON t.Id = si.ServiceTicketId
WHERE t.IsActive = 1 AND t.Status <> 5 AND t.CreatedAt >= @F AND t.CreatedAt < @T;

SELECT ISNULL(SUM(p.Amount), 0) AS PaidTotal,
       ISNULL(SUM(CASE WHEN p.Method = 0 THEN p.Amount ELSE 0 END), 0) AS CashTotal,
       ISNULL(SUM(CASE WHEN p.Method = 1 THEN p.Amount ELSE 0 END), 0) AS CardTotal,
       ISNULL(SUM(CASE WHEN p.Method = 2 THEN p.Amount ELSE 0 END), 0) AS TransferTotal,
       ISNULL(SUM(CASE WHEN p.Method = 3 THEN p.Amount ELSE 0 END), 0) AS OtherTotal
FROM dbo.ServiceTicketPayments p INNER JOIN dbo.ServiceTickets t ON t.Id = p.ServiceTicketId
WHERE p.IsVoid = 0 AND t.IsActive = 1 AND t.Status <> 5 AND t.CreatedAt >= @F AND t.CreatedAt < @T;";

        // Each statement aggregates without GROUP BY, so it returns exactly one row even when no
        // ticket matches, which keeps ReadFirstAsync from failing; the reads must follow statement
        // order.
        using var multi = await conn.QueryMultipleAsync(sql, new { F = fromUtc, T = toUtcExclusive }).ConfigureAwait(false);
        var s = await multi.ReadFirstAsync<ServiceReportSummary>().ConfigureAwait(false);
        // Cost is taken out of VAT only for tickets with VatIncluded set and a positive rate: a
        // cost of 118 × quantity 2 at rate 18 becomes 236 / 1.18 = 200.
        var agg = await multi.ReadFirstAsync<(decimal Cost, decimal Parts, decimal Labor)>().ConfigureAwait(false);
        var pay = await multi.ReadFirstAsync<(decimal Paid, decimal Cash, decimal Card, decimal Transfer, decimal Other)>().ConfigureAwait(false);
        // These totals come from the second and third result sets, so they are copied onto the
        // object mapped from the first.
        s.CostTotal = agg.Cost;
        s.PartsTotal = agg.Parts;
        s.LaborTotal = agg.Labor;
        s.PaidTotal = pay.Paid;
        s.CashTotal = pay.Cash;
        s.CardTotal = pay.Card;
        s.TransferTotal = pay.Transfer;
        s.OtherTotal = pay.Other;
        return s;
    }

    public async Task<IReadOnlyList<ServiceTicket>> GetTicketsAsync(DateTime fromLocal, DateTime toLocal, int top = 1000)
    {
        var (fromUtc, toUtcExclusive) = Range(fromLocal, toLocal);
        using var conn = _factory.Create();
        // Returns at most top tickets, highest Id first. Paid amount (non-void payments) and item
        // cost (plain Cost × Quantity) are computed per ticket by OUTER APPLY, and ISNULL turns a
        // ticket with no payments or items into zeros. The LEFT JOINs keep tickets that have no
        // customer or user, leaving those names null.
        const string sql = @"
SELECT t.*, c.Name AS CustomerName, c.Phone AS CustomerPhone, u.Name AS AssignedUserName,
       ISNULL(p.Paid, 0) AS PaidAmount, ISNULL(i.CostTotal, 0) AS CostTotal, ISNULL(i.ItemCount, 0) AS ItemCount
FROM dbo.ServiceTickets t
LEFT JOIN dbo.Customers c ON c.Id = t.CustomerId
LEFT JOIN dbo.Users u ON u.Id = t.AssignedUserId
OUTER APPLY (SELECT SUM(Amount) AS Paid FROM dbo.ServiceTicketPayments sp WHERE sp.ServiceTicketId = t.Id AND sp.IsVoid = 0) p
OUTER APPLY (SELECT SUM(si.Cost * si.Quantity) AS CostTotal, COUNT(*) AS ItemCount FROM dbo.ServiceTicketItems si WHERE si.ServiceTicketId = t.Id) i
WHERE t.IsActive = 1 AND t.Status <> 5 AND t.CreatedAt >= @F AND t.CreatedAt < @T
ORDER BY t.Id DESC OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;";
        var rows = await conn.QueryAsync<ServiceTicket>(sql, new { F = fromUtc, T = toUtcExclusive, Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<ReportPeriodRow>> GetPeriodBreakdownAsync(DateTime fromLocal, DateTime toLocal, bool monthly = false)
    {
        var (fromUtc, toUtcExclusive) = Range(fromLocal, toLocal);
        using var conn = _factory.Create();
        // Offset of the machine's local zone at the current moment, in minutes, e.g. 180 for
        // UTC+3. The SQL adds it to the UTC CreatedAt before casting to DATE, so a ticket at 22:30
        // UTC lands on the next local day. This one offset is applied to every row in the range.
        var offMin = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes; // CreatedAt UTC; dönemi yerel takvime göre grupla (gece yarısı sınırındakiler doğru dönemde sayılsın)
        // The first statement groups tickets by local creation day, using a VAT-netted cost per
        // ticket. The second groups non-void payments by their own local payment day rather than
        // the ticket's day, and its filter has no Status condition. Both are read positionally
        // into tuples, so column order must match.
        const string sql = @"
SELECT CAST(DATEADD(MINUTE, @Off, CreatedAt) AS DATE) AS D,
       COUNT(*) AS TicketCount,
       SUM(CASE WHEN Status = 4 THEN 1 ELSE 0 END) AS DeliveredCount,
       ISNULL(SUM(Total), 0) AS Revenue,
       ISNULL(SUM(VatAmount), 0) AS VatTotal,
       ISNULL(SUM(ISNULL(c.CostTotal, 0)), 0) AS CostTotal
FROM dbo.ServiceTickets t
OUTER APPLY (SELECT SUM(si.Cost * si.Quantity / CASE WHEN t.VatIncluded = 1 AND t.VatRate > 0 THEN 1 + t.VatRate / 100.0 ELSE 1 END) AS CostTotal FROM dbo.ServiceTicketItems si WHERE si.ServiceTicketId = t.Id) c
WHERE t.IsActive = 1 AND t.Status <> 5 AND t.CreatedAt >= @F AND t.CreatedAt < @T
GROUP BY CAST(DATEADD(MINUTE, @Off, CreatedAt) AS DATE);

SELECT CAST(DATEADD(MINUTE, @Off, p.CreatedAt) AS DATE) AS D,
       ISNULL(SUM(p.Amount), 0) AS Collected,
       ISNULL(SUM(CASE WHEN p.Method = 0 THEN p.Amount ELSE 0 END), 0) AS Cash,
       ISNULL(SUM(CASE WHEN p.Method = 1 THEN p.Amount ELSE 0 END), 0) AS Card,
       ISNULL(SUM(CASE WHEN p.Method = 2 THEN p.Amount ELSE 0 END), 0) AS Transfer,
       ISNULL(SUM(CASE WHEN p.Method = 3 THEN p.Amount ELSE 0 END), 0) AS Other
FROM dbo.ServiceTicketPayments p INNER JOIN dbo.ServiceTickets t ON t.Id = p.ServiceTicketId
WHERE p.IsVoid = 0 AND t.IsActive = 1 AND p.CreatedAt >= @F AND p.CreatedAt < @T
GROUP BY CAST(DATEADD(MINUTE, @Off, p.CreatedAt) AS DATE);";

        using var multi = await conn.QueryMultipleAsync(sql, new { F = fromUtc, T = toUtcExclusive, Off = offMin }).ConfigureAwait(false);
        var tickets = (await multi.ReadAsync<(DateTime D, int TicketCount, int DeliveredCount, decimal Revenue, decimal VatTotal, decimal CostTotal)>().ConfigureAwait(false)).ToList();
        var payments = (await multi.ReadAsync<(DateTime D, decimal Collected, decimal Cash, decimal Card, decimal Transfer, decimal Other)>().ConfigureAwait(false)).ToList();

        // Kept sorted by period start so it can be reversed to newest first. Ticket and payment
        // rows for the same period merge into one entry; a period found in only one result set
        // still gets an entry, with the other set's fields untouched.
        var map = new SortedDictionary<DateTime, ReportPeriodRow>(); // dakikalık gelse bile dönem başına göre birleşir (gün: dd.MM.yyyy; ay: MMMM yyyy)
        // In monthly mode, day 17 of a month maps to day 1 of that month; otherwise only the date
        // is kept.
        DateTime PKey(DateTime d) => monthly ? new DateTime(d.Year, d.Month, 1) : d.Date;
        ReportPeriodRow At(DateTime d)
        {
            var k = PKey(d);
            // ToString uses the current culture, so month and weekday names follow the thread's
            // culture.
            if (!map.TryGetValue(k, out var r)) { r = new ReportPeriodRow { Period = k, PeriodLabel = monthly ? k.ToString("MMMM yyyy") : k.ToString("dd.MM.yyyy ddd") }; map[k] = r; }
            return r;
        }
        foreach (var d in tickets) { var r = At(d.D); r.TicketCount += d.TicketCount; r.DeliveredCount += d.DeliveredCount; r.Revenue += d.Revenue; r.VatTotal += d.VatTotal; r.CostTotal += d.CostTotal; }
        foreach (var d in payments) { var r = At(d.D); r.Collected += d.Collected; r.Cash += d.Cash; r.Card += d.Card; r.Transfer += d.Transfer; r.Other += d.Other; }
        return map.Values.Reverse().ToList();
    }

    public async Task<IReadOnlyList<TechnicianReportRow>> GetTechnicianPerformanceAsync(DateTime fromLocal, DateTime toLocal)
    {
        var (fromUtc, toUtcExclusive) = Range(fromLocal, toLocal);
        using var conn = _factory.Create();
        // Groups by assigned user id and name; a ticket with no assigned user gets a null name,
        // which shows as '(Atanmamış)'. Labor and parts are split by item Kind 1 and Kind 0, cost
        // is plain Cost × Quantity, and rows are ordered by revenue, highest first.
        const string sql = @"
SELECT t.AssignedUserId AS UserId,
       ISNULL(u.Name, N'(Atanmamış)') AS UserName,
       COUNT(*) AS TicketCount,
       SUM(CASE WHEN t.Status = 4 THEN 1 ELSE 0 END) AS DeliveredCount,
       ISNULL(SUM(i.LaborTotal), 0) AS LaborTotal,
       ISNULL(SUM(i.PartsTotal), 0) AS PartsTotal,
       ISNULL(SUM(t.Total), 0) AS Revenue,
       ISNULL(SUM(i.CostTotal), 0) AS CostTotal
FROM dbo.ServiceTickets t
LEFT JOIN dbo.Users u ON u.Id = t.AssignedUserId
OUTER APPLY (SELECT SUM(CASE WHEN si.Kind = 1 THEN si.LineTotal ELSE 0 END) AS LaborTotal,
                    SUM(CASE WHEN si.Kind = 0 THEN si.LineTotal ELSE 0 END) AS PartsTotal,
                    SUM(si.Cost * si.Quantity) AS CostTotal
             FROM dbo.ServiceTicketItems si WHERE si.ServiceTicketId = t.Id) i
WHERE t.IsActive = 1 AND t.Status <> 5 AND t.CreatedAt >= @F AND t.CreatedAt < @T
GROUP BY t.AssignedUserId, u.Name
ORDER BY SUM(t.Total) DESC;";
        var rows = await conn.QueryAsync<TechnicianReportRow>(sql, new { F = fromUtc, T = toUtcExclusive }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<TopItemReportRow>> GetTopItemsAsync(DateTime fromLocal, DateTime toLocal, ServiceItemKind? kind = null, int top = 50)
    {
        var (fromUtc, toUtcExclusive) = Range(fromLocal, toLocal);
        using var conn = _factory.Create();
        // Items are grouped by exact Description text, so lines of different kinds with the same
        // description merge, and MIN(Kind) reports the lowest kind. TicketCount counts distinct
        // tickets, not lines. A null @Kind turns off the kind filter.
        const string sql = @"
SELECT TOP (@Top)
       si.Description, MIN(si.Kind) AS Kind,
       COUNT(DISTINCT si.ServiceTicketId) AS TicketCount,
       SUM(si.Quantity) AS Quantity,
       SUM(si.LineTotal) AS Total,
       SUM(si.Cost * si.Quantity) AS CostTotal
FROM dbo.ServiceTicketItems si INNER JOIN dbo.ServiceTickets t ON t.Id = si.ServiceTicketId
WHERE t.IsActive = 1 AND t.Status <> 5 AND t.CreatedAt >= @F AND t.CreatedAt < @T
  AND (@Kind IS NULL OR si.Kind = @Kind)
GROUP BY si.Description
ORDER BY SUM(si.LineTotal) DESC;";
        // The enum is sent as a nullable byte, so no kind becomes SQL NULL and the IS NULL branch
        // lets every item through.
        var rows = await conn.QueryAsync<TopItemReportRow>(sql, new { F = fromUtc, T = toUtcExclusive, Kind = kind.HasValue ? (byte?)kind.Value : null, Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<VehicleReportRow>> GetVehicleDistributionAsync(DateTime fromLocal, DateTime toLocal, bool byModel = false)
    {
        var (fromUtc, toUtcExclusive) = Range(fromLocal, toLocal);
        using var conn = _factory.Create();
        // Brand and model are trimmed, and blank values become null. A blank brand shows as
        // '(Belirsiz)', while a blank model stays null. GROUP BY repeats the same expressions, so
        // a brand stored with surrounding spaces and the same brand without them fall into one
        // row.
        const string modelSql = @"
SELECT ISNULL(NULLIF(LTRIM(RTRIM(t.Brand)), N''), N'(Belirsiz)') AS Brand, NULLIF(LTRIM(RTRIM(t.Model)), N'') AS Model,
       COUNT(*) AS TicketCount, ISNULL(SUM(t.Total), 0) AS Revenue
FROM dbo.ServiceTickets t
WHERE t.IsActive = 1 AND t.Status <> 5 AND t.CreatedAt >= @F AND t.CreatedAt < @T
GROUP BY ISNULL(NULLIF(LTRIM(RTRIM(t.Brand)), N''), N'(Belirsiz)'), NULLIF(LTRIM(RTRIM(t.Model)), N'')
ORDER BY COUNT(*) DESC;";
        // This brand-only variant returns a NULL Model, so both queries map onto the same row
        // type.
        const string brandSql = @"
SELECT ISNULL(NULLIF(LTRIM(RTRIM(t.Brand)), N''), N'(Belirsiz)') AS Brand, NULL AS Model,
       COUNT(*) AS TicketCount, ISNULL(SUM(t.Total), 0) AS Revenue
FROM dbo.ServiceTickets t
WHERE t.IsActive = 1 AND t.Status <> 5 AND t.CreatedAt >= @F AND t.CreatedAt < @T
GROUP BY ISNULL(NULLIF(LTRIM(RTRIM(t.Brand)), N''), N'(Belirsiz)')
ORDER BY COUNT(*) DESC;";
        var rows = await conn.QueryAsync<VehicleReportRow>(byModel ? modelSql : brandSql, new { F = fromUtc, T = toUtcExclusive }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Stock on hand is the sum of every Delta for the item, over all movement history with no date
    /// limit. Only active items of Kind 0 are listed, ordered by stock value (OnHand × Cost) and
    /// then by name.
    /// </summary>
    public async Task<IReadOnlyList<StockValueRow>> GetStockValueAsync()
    {
        using var conn = _factory.Create();
        const string sql = @"
SELECT ci.Id AS CatalogItemId, ci.Name, ci.Code, ISNULL(m.OnHand, 0) AS OnHand, ci.Cost AS UnitCost, ci.UnitPrice
FROM dbo.CatalogItems ci
OUTER APPLY (SELECT SUM(Delta) AS OnHand FROM dbo.StockMovements sm WHERE sm.CatalogItemId = ci.Id) m
WHERE ci.IsActive = 1 AND ci.Kind = 0
ORDER BY ISNULL(m.OnHand, 0) * ci.Cost DESC, ci.Name;";
        // Used when the movement table is absent. It has the same columns and types, with on hand
        // fixed at 0, and is ordered by name only.
        const string sqlNoMove = @"
SELECT ci.Id AS CatalogItemId, ci.Name, ci.Code, CAST(0 AS DECIMAL(18,3)) AS OnHand, ci.Cost AS UnitCost, ci.UnitPrice
FROM dbo.CatalogItems ci WHERE ci.IsActive = 1 AND ci.Kind = 0 ORDER BY ci.Name;";
        // StockMovements migration'ı eski kurulumlarda yoksa sorguyu patlatmak yerine stoku 0 kabul ederek listele.
        var has = await conn.ExecuteScalarAsync<int>("SELECT CASE WHEN OBJECT_ID(N'dbo.StockMovements', N'U') IS NULL THEN 0 ELSE 1 END;").ConfigureAwait(false);
        var rows = await conn.QueryAsync<StockValueRow>(has == 1 ? sql : sqlNoMove).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<PurchaseReportRow>> GetPurchasesAsync(DateTime fromLocal, DateTime toLocal)
    {
        using var conn = _factory.Create();
        // OBJECT_ID with type 'U' checks for a user table. Without that table the report returns
        // an empty list instead of querying.
        var has = await conn.ExecuteScalarAsync<int>("SELECT CASE WHEN OBJECT_ID(N'dbo.EfaturaDocuments', N'U') IS NULL THEN 0 ELSE 1 END;").ConfigureAwait(false);
        if (has != 1) return Array.Empty<PurchaseReportRow>();
        // Unlike the other reports, this one filters IssueDate directly against local dates,
        // inclusive at both ends, with no UTC conversion. Only documents with ImportedAt set
        // count. Blank supplier names group under '(Tedarikçi yok)', and one supplier name is
        // split across rows by tax number.
        const string sql = @"
SELECT ISNULL(NULLIF(SupplierName, N''), N'(Tedarikçi yok)') AS SupplierName, SupplierTaxNo,
       COUNT(*) AS InvoiceCount, ISNULL(SUM(TaxTotal), 0) AS TaxTotal, ISNULL(SUM(PayableAmount), 0) AS PayableTotal,
       MAX(IssueDate) AS LastIssueDate
FROM dbo.EfaturaDocuments
WHERE ImportedAt IS NOT NULL AND IssueDate >= @F AND IssueDate <= @T
GROUP BY ISNULL(NULLIF(SupplierName, N''), N'(Tedarikçi yok)'), SupplierTaxNo
ORDER BY SUM(PayableAmount) DESC;";
        // The time of day is stripped from both ends before binding.
        var rows = await conn.QueryAsync<PurchaseReportRow>(sql, new { F = fromLocal.Date, T = toLocal.Date }).ConfigureAwait(false);
        return rows.ToList();
    }
}
