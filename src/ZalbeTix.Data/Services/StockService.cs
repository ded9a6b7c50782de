/*
 * Keeps stock levels as a ledger of signed movements in dbo.StockMovements, so the quantity on
 * hand is the sum of Delta for an item. Every public operation first calls EnsureSchemaAsync,
 * which creates the table and its indexes once per service instance. The schema flag and semaphore
 * are the only shared state. ReceiveAsync and SellAsync turn quantities into positive or negative
 * movements and pass them to RecordAsync, which inserts them. Reads sum or list the movements for
 * an item.
 */
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Dapper;

namespace ZalbeTix.Data.Services;

/// <summary>Hareket defteri tabanlı stok hizmeti. Tablo yoksa oluşturur; sonrası eklenti.</summary>
public sealed class StockService : IStockService
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Set to 1 once the schema check has succeeded, and read with Volatile so that the fast path
    /// sees writes made by other threads.
    /// </summary>
    private int _schemaReady;
    private readonly SemaphoreSlim _schemaLock = new(1, 1);

    public StockService(IDbConnectionFactory factory) => _factory = factory;

    public async Task EnsureSchemaAsync()
    {
        // This is a double-checked pattern: a lock-free fast path, then a second check under the
        // semaphore so that only one caller runs the DDL. If ExecuteAsync throws, the flag stays 0
        // and the next call tries again.
        if (Volatile.Read(ref _schemaReady) == 1) return;
        await _schemaLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_schemaReady == 1) return;
            using var conn = _factory.Create();
            await conn.ExecuteAsync("""
            IF OBJECT_ID('dbo.StockMovements','U') IS NULL
            BEGIN
                CREATE TABLE dbo.StockMovements (
                    Id          BIGINT IDENTITY(1,1) PRIMARY KEY,
                    CatalogItemId INT NOT NULL,
                    Delta       DECIMAL(18,3) NOT NULL,
                    Reason      TINYINT NOT NULL,
                    RefType     NVARCHAR(32) NULL,
                    RefId       INT NULL,
                    RefUuid     NVARCHAR(64) NULL,
                    UnitCost    DECIMAL(18,4) NOT NULL CONSTRAINT DF_StockMovements_UnitCost DEFAULT(0),
                    Note        NVARCHAR(400) NULL,
                    UserId      INT NULL,
                    CreatedAt   DATETIME2 NOT NULL CONSTRAINT DF_StockMovements_CreatedAt DEFAULT(SYSUTCDATETIME())
                );
                CREATE INDEX IX_StockMovements_Item ON dbo.StockMovements(CatalogItemId);
                CREATE INDEX IX_StockMovements_Ref ON dbo.StockMovements(RefType, RefUuid);
            END
            """).ConfigureAwait(false);
            Volatile.Write(ref _schemaReady, 1);
        }
        finally { _schemaLock.Release(); }
    }

    /// <summary>
    /// Returns 0 for an item with no movements, because SUM over no rows gives NULL.
    /// </summary>
    public async Task<decimal> GetOnHandAsync(int catalogItemId)
    {
        await EnsureSchemaAsync().ConfigureAwait(false);
        using var conn = _factory.Create();
        var total = await conn.ExecuteScalarAsync<decimal?>(
            "SELECT SUM(Delta) FROM dbo.StockMovements WHERE CatalogItemId = @Id;",
            new { Id = catalogItemId }).ConfigureAwait(false);
        return total ?? 0m;
    }

    public async Task<IReadOnlyDictionary<int, decimal>> GetOnHandMapAsync(IEnumerable<int> catalogItemIds)
    {
        await EnsureSchemaAsync().ConfigureAwait(false);
        // A null argument is treated as empty, and duplicate ids are removed before Dapper expands
        // them into the IN list.
        var ids = (catalogItemIds ?? Array.Empty<int>()).Distinct().ToArray();
        if (ids.Length == 0) return new Dictionary<int, decimal>();
        using var conn = _factory.Create();
        var rows = await conn.QueryAsync<StockSumRow>(
            "SELECT CatalogItemId, SUM(Delta) AS OnHand FROM dbo.StockMovements WHERE CatalogItemId IN @Ids GROUP BY CatalogItemId;",
            new { Ids = ids }).ConfigureAwait(false);
        // Ids with no movements get no entry in the dictionary, so callers have to treat a missing
        // key as 0.
        return rows.ToDictionary(r => r.CatalogItemId, r => r.OnHand);
    }

    /// <summary>
    /// Returns the new identity Id through OUTPUT INSERTED.Id. CreatedAt is always set to the
    /// server's UTC time, and Reason is cast to byte to fit the TINYINT column.
    /// </summary>
    public async Task<long> RecordAsync(StockMovement m)
    {
        if (m.CatalogItemId <= 0) throw new ArgumentException("CatalogItemId zorunlu.", nameof(m));
        await EnsureSchemaAsync().ConfigureAwait(false);
        using var conn = _factory.Create();
        return await conn.ExecuteScalarAsync<long>("""
            INSERT INTO dbo.StockMovements (CatalogItemId, Delta, Reason, RefType, RefId, RefUuid, UnitCost, Note, UserId, CreatedAt)
            OUTPUT INSERTED.Id
            VALUES (@CatalogItemId, @Delta, @Reason, @RefType, @RefId, @RefUuid, @UnitCost, @Note, @UserId, SYSUTCDATETIME());
            """, new
        {
            m.CatalogItemId, m.Delta, Reason = (byte)m.Reason, m.RefType, m.RefId, m.RefUuid, m.UnitCost, m.Note, m.UserId
        }).ConfigureAwait(false);
    }

    public Task ReceiveAsync(int catalogItemId, decimal quantity, decimal unitCost, string? refType, string? refUuid, int? userId, string? note = null)
    {
        // A zero or negative quantity records nothing. An invalid catalogItemId is only rejected
        // inside RecordAsync, where it shows up as a faulted task.
        if (quantity <= 0) return Task.CompletedTask;
        return RecordAsync(new StockMovement
        {
            CatalogItemId = catalogItemId, Delta = Math.Abs(quantity), Reason = StockMoveReason.Receipt,
            RefType = refType, RefUuid = refUuid, UnitCost = unitCost, UserId = userId, Note = note
        });
    }

    /// <summary>
    /// Records usage as a negative Delta linked to the ticket. For example, selling 2 units writes
    /// Delta = -2, so the on-hand sum drops by 2. A zero or negative quantity records nothing.
    /// </summary>
    public Task SellAsync(int catalogItemId, decimal quantity, int? serviceTicketId, int? userId)
    {
        if (quantity <= 0) return Task.CompletedTask;
        return RecordAsync(new StockMovement
        {
            CatalogItemId = catalogItemId, Delta = -Math.Abs(quantity), Reason = StockMoveReason.ServiceUsage,
            RefType = "ServiceTicket", RefId = serviceTicketId, UserId = userId
        });
    }

    /// <summary>
    /// Returns at most top movements, newest first by Id.
    /// </summary>
    public async Task<IReadOnlyList<StockMovement>> HistoryAsync(int catalogItemId, int top = 100)
    {
        await EnsureSchemaAsync().ConfigureAwait(false);
        using var conn = _factory.Create();
        return (await conn.QueryAsync<StockMovement>(
            "SELECT TOP (@Top) * FROM dbo.StockMovements WHERE CatalogItemId = @Id ORDER BY Id DESC;",
            new { Id = catalogItemId, Top = top }).ConfigureAwait(false)).ToList();
    }

    /// <summary>
    /// Matches the CatalogItemId and OnHand aliases of the grouped sum query.
    /// </summary>
    private sealed class StockSumRow
    {
        public int CatalogItemId { get; set; }
        public decimal OnHand { get; set; }
    }
}
