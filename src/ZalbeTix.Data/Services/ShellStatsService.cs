/*
 * Builds the dashboard statistics in one database round trip: a single batch returns three result
 * sets, which GetAsync reads in order on one connection. The first gives ticket counts per status,
 * which are folded into ticket totals. The second gives today's totals and the overall record
 * counts. The third gives the out-of-stock part count, and it falls back to 0 when the
 * stock-movement table has not been created yet.
 */
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Dapper;

namespace ZalbeTix.Data.Services;

/// <summary>
/// Ana kontrol paneli (ShellView) istatistik kartlarını tek gidiş-dönüşte (3 sorgu, tek bağlantı) hesaplar.
/// </summary>
public sealed class ShellStatsService : IShellStatsService
{
    private readonly IDbConnectionFactory _factory;

    public ShellStatsService(IDbConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// The three SELECTs must stay in the same order as the ReadAsync and ReadFirstAsync calls
    /// below, because Dapper reads result sets one after another. Parts with no stock movements at
    /// all count as out of stock, because ISNULL turns their missing sum into 0, and 0 &lt;= 0
    /// holds.
    /// </summary>
    private const string Sql = """
        SELECT Status, COUNT(*) AS Cnt FROM dbo.ServiceTickets WHERE IsActive = 1 GROUP BY Status;
        SELECT
          (SELECT COUNT(*) FROM dbo.ServiceTickets WHERE IsActive = 1 AND CreatedAt >= @TodayUtc)                             AS TodayAccepted,
          (SELECT COUNT(*) FROM dbo.ServiceTickets WHERE IsActive = 1 AND Status = 4 AND DeliveredAt >= @TodayUtc)            AS TodayDelivered,
          (SELECT ISNULL(SUM(Amount),0) FROM dbo.ServiceTicketPayments WHERE IsVoid = 0 AND CreatedAt >= @TodayUtc)           AS TodayCollected,
          (SELECT COUNT(*) FROM dbo.Customers WHERE IsActive = 1)                                                              AS CustomerCount,
          (SELECT COUNT(*) FROM dbo.CatalogItems WHERE IsActive = 1 AND Kind = 0)                                              AS PartCount,
          (SELECT COUNT(*) FROM dbo.Users WHERE IsActive = 1)                                                                  AS UserCount;
        IF OBJECT_ID(N'dbo.StockMovements', N'U') IS NOT NULL
            SELECT COUNT(*) FROM dbo.CatalogItems c
            WHERE c.IsActive = 1 AND c.Kind = 0
              AND ISNULL((SELECT SUM(m.Delta) FROM dbo.StockMovements m WHERE m.CatalogItemId = c.Id), 0) <= 0;
        ELSE
            SELECT 0;
        """;

    public async Task<ShellStats> GetAsync(CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        // TodayUtc is local midnight expressed in UTC. For example, at an offset of +03:00 it
        // falls at 21:00 UTC on the previous day, which matches UTC CreatedAt and DeliveredAt
        // values.
        using var multi = await conn.QueryMultipleAsync(
            new CommandDefinition(Sql, new { TodayUtc = DateTime.Today.ToUniversalTime() }, cancellationToken: ct))
            .ConfigureAwait(false);

        var s = new ShellStats();
        foreach (var r in await multi.ReadAsync<StatusRow>().ConfigureAwait(false))
        {
            // GROUP BY returns at most one row per status, so plain assignment is enough for
            // InProgress and AwaitingDelivery. Statuses not listed here are ignored.
            switch (r.Status)
            {
                case (byte)ServiceStatus.Open:
                // Open, Waiting and InProgress together make up OpenTickets. For example, counts
                // of 3, 2 and 5 give OpenTickets = 10 and InProgress = 5.
                case (byte)ServiceStatus.Waiting:
                    s.OpenTickets += r.Cnt;
                    break;
                case (byte)ServiceStatus.InProgress:
                    s.OpenTickets += r.Cnt;
                    s.InProgress = r.Cnt;
                    break;
                case (byte)ServiceStatus.Completed:
                    s.AwaitingDelivery = r.Cnt;
                    break;
            }
        }

        var today = await multi.ReadFirstAsync<TodayRow>().ConfigureAwait(false);
        s.TodayAccepted = today.TodayAccepted;
        s.TodayDelivered = today.TodayDelivered;
        s.TodayCollected = today.TodayCollected;
        s.CustomerCount = today.CustomerCount;
        s.PartCount = today.PartCount;
        s.UserCount = today.UserCount;
        s.OutOfStockParts = await multi.ReadFirstAsync<int>().ConfigureAwait(false);

        return s;
    }

    /// <summary>
    /// Holds one row of the first result set. Status is a byte so that it can be compared with the
    /// byte-cast enum cases.
    /// </summary>
    private sealed class StatusRow
    {
        public byte Status { get; set; }
        public int Cnt { get; set; }
    }

    /// <summary>
    /// Holds the single row of the second result set. Property names match the column aliases in
    /// Sql.
    /// </summary>
    private sealed class TodayRow
    {
        public int TodayAccepted { get; set; }
        public int TodayDelivered { get; set; }
        public decimal TodayCollected { get; set; }
        public int CustomerCount { get; set; }
        public int PartCount { get; set; }
        public int UserCount { get; set; }
    }
}
