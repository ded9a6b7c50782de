/*
 * Lists incoming e-invoices from the client and flags those whose local document row already has
 * an import time. Opening an invoice fetches it and pre-matches each line to a catalog item,
 * trying a learned rule first, then the seller item code, then the normalized name. Importing
 * creates or updates catalog items, saves learned rules and receives stock. It marks the document
 * imported only when no line failed, so a retry skips lines already received. Every path that
 * touches the two service tables first runs the lazy, once-per-instance schema check.
 */
using System.Data;
using Dapper;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.Data.Services.Efatura;

/// <summary>
/// Entegratör üzerinden gelen faturaları listeler ve kabul-stoğa-yaz işlemini yürütür. MatchLines,
/// fatura açılırken çağrılır: kalemleri tedarikçinin önceki eşleşme kayıtlarıyla, ürün koduyla veya
/// ürün adıyla otomatik eşler.
/// </summary>
public sealed class EfaturaService : IEfaturaService
{
    private readonly IHizliEfaturaClient _client;
    private readonly ICatalogService _catalog;
    private readonly IStockService _stock;
    private readonly IDbConnectionFactory _factory;
    private readonly ILogger<EfaturaService> _logger;
    /// <summary>
    /// Stays 0 until the schema batch has succeeded on this instance, then becomes 1. It is read
    /// with Volatile so the fast path can skip the semaphore.
    /// </summary>
    private int _schemaReady;
    /// <summary>
    /// A single permit, so at most one caller runs the DDL batch at a time.
    /// </summary>
    private readonly SemaphoreSlim _schemaLock = new(1, 1);

    public EfaturaService(
        IHizliEfaturaClient client,
        ICatalogService catalog,
        IStockService stock,
        IDbConnectionFactory factory,
        ILogger<EfaturaService> logger)
    {
        _client = client; _catalog = catalog; _stock = stock; _factory = factory; _logger = logger;
    }

    /// <summary>
    /// Both members pass straight through to the client; no state is kept here.
    /// </summary>
    public bool IsConfigured => _client.IsConfigured;
    public string? LastError => _client.LastError;

    /// <summary>
    /// Double-checked creation: the lock-free read returns early once ready, and the re-check under
    /// the lock covers a caller that finished while this one waited. The flag is set only after
    /// ExecuteAsync returns, so a failed batch leaves it 0 and the next call retries. The lock is
    /// released in finally.
    /// </summary>
    private async Task EnsureSchemaAsync()
    {
        if (Volatile.Read(ref _schemaReady) == 1) return;
        await _schemaLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_schemaReady == 1) return;
            using var conn = _factory.Create();
            // Each table is created only when OBJECT_ID finds it missing, so running the batch
            // again changes nothing. The unique index on Uuid keeps one document row per invoice.
            // The unique (SupplierTaxNo, ItemKey) index keeps one rule per supplier and key, which
            // the MERGE in SaveItemMapAsync matches on.
            const string sql = """
IF OBJECT_ID('dbo.EfaturaDocuments','U') IS NULL
BEGIN
    CREATE TABLE dbo.EfaturaDocuments (
        Id              INT IDENTITY(1,1) PRIMARY KEY,
        Uuid            NVARCHAR(64) NOT NULL,
        AppType         INT NOT NULL CONSTRAINT DF_EfaturaDocuments_AppType DEFAULT(1),
        InvoiceNo       NVARCHAR(64) NULL,
        SupplierName    NVARCHAR(256) NULL,
        SupplierTaxNo   NVARCHAR(32) NULL,
        IssueDate       DATE NULL,
        PayableAmount   DECIMAL(18,2) NOT NULL CONSTRAINT DF_EfaturaDocuments_Pay DEFAULT(0),
        TaxTotal        DECIMAL(18,2) NOT NULL CONSTRAINT DF_EfaturaDocuments_Tax DEFAULT(0),
        ImportedAt      DATETIME2 NULL,
        ImportedByUserId INT NULL,
        CreatedAt       DATETIME2 NOT NULL CONSTRAINT DF_EfaturaDocuments_Created DEFAULT(SYSUTCDATETIME())
    );
    CREATE UNIQUE INDEX UQ_EfaturaDocuments_Uuid ON dbo.EfaturaDocuments(Uuid);
END;
-- Kalem → ürün eşleme kuralları (tedarikçi VKN + normalize ad). Aynı ürün ikinci faturada tekrar OLUŞTURULMAZ.
IF OBJECT_ID('dbo.EfaturaItemMaps','U') IS NULL
BEGIN
    CREATE TABLE dbo.EfaturaItemMaps (
        Id              INT IDENTITY(1,1) PRIMARY KEY,
        SupplierTaxNo   NVARCHAR(32) NOT NULL CONSTRAINT DF_EfaturaItemMaps_Tax DEFAULT(''),
        ItemKey         NVARCHAR(300) NOT NULL,
        SellerItemCode  NVARCHAR(100) NULL,
        CatalogItemId   INT NOT NULL,
        CreatedAt       DATETIME2 NOT NULL CONSTRAINT DF_EfaturaItemMaps_Created DEFAULT(SYSUTCDATETIME()),
        UpdatedAt       DATETIME2 NULL
    );
    CREATE UNIQUE INDEX UQ_EfaturaItemMaps_Key ON dbo.EfaturaItemMaps(SupplierTaxNo, ItemKey);
END
""";
            await conn.ExecuteAsync(sql).ConfigureAwait(false);
            Volatile.Write(ref _schemaReady, 1);
        }
        finally { _schemaLock.Release(); }
    }

    /// <summary>
    /// Splitting with a null separator splits on any whitespace, so runs of spaces, tabs or
    /// newlines collapse to one space. The text is then upper-cased with Turkish rules and cut to
    /// 300 characters, the ItemKey column width. Example: "  vida \t m4 " becomes "VİDA M4". Null
    /// or blank input gives an empty key, which callers treat as no key.
    /// </summary>
    internal static string NormKey(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var words = s.Trim().Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
        var one = string.Join(" ", words).ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        return one.Length > 300 ? one[..300] : one;
    }

    /// <summary>
    /// Mutates the lines of the given invoice in place, using one connection for all lines. Each
    /// source is tried only while no positive id has been found, and src records the source that
    /// produced it.
    /// </summary>
    private async Task MatchLinesAsync(ParsedInvoice inv)
    {
        using var conn = _factory.Create();
        var tax = (inv.SupplierTaxNo ?? "").Trim();
        foreach (var l in inv.Lines)
        {
            try
            {
                // Clears any earlier match first, so a line that matches nothing or throws ends up
                // unmatched instead of keeping stale values.
                l.MatchedCatalogItemId = null; l.MatchedCatalogItemName = null; l.MatchSource = null; l.MatchedUnitPrice = null;
                var key = NormKey(l.ItemName);
                int? id = null; string? src = null;
                if (key.Length > 0)
                {
                    // The join drops rules whose catalog item no longer exists. A rule for this
                    // supplier's tax number wins over one stored with a blank tax number, and the
                    // newest Id wins among equals. This source does not check IsActive.
                    id = await conn.ExecuteScalarAsync<int?>(
                            "\nSELECT TOP 1 m.CatalogItemId FROM dbo.EfaturaItemMaps m JOIN dbo.CatalogItems c ON c.Id = m.CatalogItemId\nWHERE m.ItemKey = @K AND m.SupplierTaxNo IN (@T, '') ORDER BY CASE WHEN m.SupplierTaxNo = @T THEN 0 ELSE 1 END, m.Id DESC;",
                            new { K = key, T = tax })
                        .ConfigureAwait(false);
                    if (id is > 0) src = "Kural";
                }
                if (id is null or <= 0)
                {
                    // The code lookup considers only active catalog items and takes the lowest Id
                    // when several share a code.
                    if (!string.IsNullOrWhiteSpace(l.SellerItemCode))
                    {
                        id = await conn.ExecuteScalarAsync<int?>(
                                "SELECT TOP 1 Id FROM dbo.CatalogItems WHERE Code = @C AND IsActive = 1 ORDER BY Id;",
                                new { C = l.SellerItemCode!.Trim() })
                            .ConfigureAwait(false);
                        if (id is > 0) src = "Kod";
                    }
                }
                if (id is null or <= 0)
                {
                    if (key.Length > 0)
                    {
                        // Compares the trimmed, upper-cased catalog name under a Turkish
                        // case-insensitive collation against the normalized key. Only active items
                        // are considered, lowest Id first.
                        id = await conn.ExecuteScalarAsync<int?>(
                                "SELECT TOP 1 Id FROM dbo.CatalogItems WHERE UPPER(LTRIM(RTRIM(Name))) COLLATE Turkish_CI_AS = @K AND IsActive = 1 ORDER BY Id;",
                                new { K = key })
                            .ConfigureAwait(false);
                        if (id is > 0) src = "Ad";
                    }
                }
                if (id is > 0)
                {
                    // If the row is gone by now, the default tuple gives a null name and a price
                    // of 0.
                    var row = await conn.QueryFirstOrDefaultAsync<(string Name, decimal UnitPrice)>(
                            "SELECT Name, UnitPrice FROM dbo.CatalogItems WHERE Id = @Id;",
                            new { Id = id })
                        .ConfigureAwait(false);
                    l.MatchedCatalogItemId = id;
                    l.MatchedCatalogItemName = row.Name;
                    // A price of zero or less is reported as no price.
                    l.MatchedUnitPrice = row.UnitPrice > 0 ? row.UnitPrice : null;
                    l.MatchSource = src;
                }
            }
            catch (Exception ex)
            {
                // A failure on one line is logged at debug level, leaves that line unmatched, and
                // the loop moves on.
                _logger.LogDebug(ex, "Satır eşleme atlandı {Name}", l.ItemName);
            }
        }
    }

    /// <summary>Öğrenme: kullanıcı bir satırı aktardığında eşleme kaydedilir, sonraki faturalarda tedarikçinin bu ürünü otomatik tanınır.</summary>
    public async Task SaveItemMapAsync(string? supplierTaxNo, string itemName, string? sellerItemCode, int catalogItemId)
    {
        // Does nothing for a blank item name or a non-positive catalog id, so no empty-key rule is
        // ever written.
        var key = NormKey(itemName);
        if (key.Length == 0 || catalogItemId <= 0) return;
        await EnsureSchemaAsync().ConfigureAwait(false);
        using var conn = _factory.Create();
        // An upsert on supplier and key: an existing rule is pointed at the new item and its
        // seller code replaced. A null tax number is stored as an empty string, which
        // MatchLinesAsync treats as a rule for any supplier. A blank seller code is stored as
        // NULL.
        await conn.ExecuteAsync("""
MERGE dbo.EfaturaItemMaps AS t USING (SELECT @T AS SupplierTaxNo, @K AS ItemKey) AS s ON t.SupplierTaxNo = s.SupplierTaxNo AND t.ItemKey = s.ItemKey
WHEN MATCHED THEN UPDATE SET CatalogItemId = @C, SellerItemCode = @Code, UpdatedAt = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT (SupplierTaxNo, ItemKey, SellerItemCode, CatalogItemId) VALUES (@T, @K, @Code, @C);
""", new { T = (supplierTaxNo ?? "").Trim(), K = key, Code = string.IsNullOrWhiteSpace(sellerItemCode) ? null : sellerItemCode!.Trim(), C = catalogItemId }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the client's list object itself, with flags added. An empty list comes back without
    /// touching the database.
    /// </summary>
    public async Task<IReadOnlyList<EfaturaInboxItem>> ListInboxAsync(DateTime start, DateTime end, bool onlyNew)
    {
        await EnsureSchemaAsync().ConfigureAwait(false);
        var items = await _client.GetIncomingAsync(start, end, onlyNew).ConfigureAwait(false);
        if (items.Count == 0) return items;
        // Blank UUIDs are left out; Dapper expands the array into an IN list.
        var uuids = items.Select(i => i.Uuid).Where(u => !string.IsNullOrEmpty(u)).ToArray();
        using var conn = _factory.Create();
        var imp = await conn.QueryAsync<ImportedRow>(
                "SELECT Uuid, ImportedAt FROM dbo.EfaturaDocuments WHERE Uuid IN @U AND ImportedAt IS NOT NULL;",
                new { U = uuids })
            .ConfigureAwait(false);
        // Only rows with ImportedAt set are loaded. A document left open by a partial import
        // therefore still shows as not imported.
        var map = imp.ToDictionary(r => r.Uuid, r => r.ImportedAt);
        foreach (var it in items)
            if (map.TryGetValue(it.Uuid, out var ia))
            {
                it.Imported = true;
                it.ImportedAt = ia;
            }
        return items;
    }

    /// <summary>
    /// Returns null when the client finds no invoice, before any schema work. Otherwise the
    /// returned invoice carries the match results that ImportAsync later reads from its lines.
    /// </summary>
    public async Task<ParsedInvoice?> OpenAsync(string uuid)
    {
        var inv = await _client.GetInvoiceAsync(uuid).ConfigureAwait(false);
        if (inv == null) return null;
        await EnsureSchemaAsync().ConfigureAwait(false);
        await MatchLinesAsync(inv).ConfigureAwait(false);
        return inv;
    }

    /// <summary>
    /// Stock schema is ensured as well, because the duplicate check and ReceiveAsync use stock
    /// movements.
    /// </summary>
    public async Task<EfaturaImportResult> ImportAsync(ParsedInvoice invoice, IReadOnlyList<EfaturaImportLineDecision> decisions, int? userId)
    {
        var result = new EfaturaImportResult();
        if (invoice == null || string.IsNullOrWhiteSpace(invoice.Uuid))
        {
            result.Error = "Geçersiz fatura.";
            return result;
        }

        await EnsureSchemaAsync().ConfigureAwait(false);
        await _stock.EnsureSchemaAsync().ConfigureAwait(false);
        using var conn = _factory.Create();

        // There are three cases. No row means a document row is inserted with a null ImportedAt. A
        // row with ImportedAt returns success with a warning and moves no stock. A row without
        // ImportedAt is a partial earlier import, and each line is checked against existing
        // movements.
        var existing = await conn.QueryFirstOrDefaultAsync<DocRow>("SELECT Id, ImportedAt FROM dbo.EfaturaDocuments WHERE Uuid = @U;", new { U = invoice.Uuid }).ConfigureAwait(false);
        if (existing == null)
        {
            await conn.ExecuteAsync("""
INSERT INTO dbo.EfaturaDocuments (Uuid, AppType, InvoiceNo, SupplierName, SupplierTaxNo, IssueDate, PayableAmount, TaxTotal, CreatedAt)
VALUES (@Uuid, @AppType, @InvoiceNo, @SupplierName, @SupplierTaxNo, @IssueDate, @PayableAmount, @TaxTotal, SYSUTCDATETIME());
""", new
            {
                Uuid = invoice.Uuid,
                AppType = invoice.AppType,
                InvoiceNo = invoice.InvoiceNo,
                SupplierName = invoice.SupplierName,
                SupplierTaxNo = invoice.SupplierTaxNo,
                IssueDate = invoice.IssueDate.Date,
                PayableAmount = invoice.PayableAmount,
                TaxTotal = invoice.Lines.Sum(l => l.VatAmount)
            }).ConfigureAwait(false);
        }
        else if (existing.ImportedAt != null)
        {
            result.Success = true;
            result.Warnings.Add($"Bu fatura zaten {existing.ImportedAt.Value.ToLocalTime():dd.MM.yyyy HH:mm} tarihinde aktarılmış — stok yeniden girilmedi.");
            return result;
        }

        // Only lines marked for import are kept. A duplicate LineId throws here, outside the
        // per-line try, so the whole call fails after the document row may already exist.
        var byLine = decisions.Where(d => d.Import).ToDictionary(d => d.LineId);

        foreach (var line in invoice.Lines)
        {
            if (!byLine.TryGetValue(line.LineId, out var dec)) continue;
            try
            {
                // Resolution order: the user's decision, then the id matched in OpenAsync, then
                // seller code, then normalized name. The code and name lookups here also accept
                // inactive items, and the name lookup prefers active ones.
                var catalogId = dec.CatalogItemId ?? 0;
                CatalogItem? item = null;

                if (catalogId <= 0 && line.MatchedCatalogItemId is > 0) catalogId = line.MatchedCatalogItemId.Value;
                if (catalogId <= 0 && !string.IsNullOrWhiteSpace(line.SellerItemCode))
                    catalogId = await conn.ExecuteScalarAsync<int?>("SELECT TOP 1 Id FROM dbo.CatalogItems WHERE Code = @C ORDER BY Id;", new
                    {
                        C = line.SellerItemCode!.Trim()
                    }).ConfigureAwait(false) ??
                 0;
                if (catalogId <= 0 && !string.IsNullOrWhiteSpace(line.ItemName))
                    catalogId = await conn.ExecuteScalarAsync<int?>("SELECT TOP 1 Id FROM dbo.CatalogItems WHERE UPPER(LTRIM(RTRIM(Name))) COLLATE Turkish_CI_AS = @K ORDER BY CASE WHEN IsActive = 1 THEN 0 ELSE 1 END, Id;", new
                    {
                        K = NormKey(line.ItemName)
                    }).ConfigureAwait(false) ??
                 0;
                // Yarım kalmış önceki aktarımda stoğa girmiş satır yeniden girilmez.
                if (existing != null && catalogId > 0 && await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM dbo.StockMovements WHERE RefType = N'Efatura' AND RefUuid = @U AND CatalogItemId = @C;",
                        new { U = invoice.Uuid, C = catalogId }).ConfigureAwait(false) > 0)
                    continue;

                // When no id was resolved, or GetByIdAsync returns null, item stays null and a new
                // catalog item is created below.
                if (catalogId > 0)
                    item = await _catalog.GetByIdAsync(catalogId).ConfigureAwait(false);

                // The name comes from the override if given, else the trimmed invoice name, else
                // the seller code, else the literal "Ürün".
                string? name = string.IsNullOrWhiteSpace(dec.OverrideName) ? line.ItemName?.Trim() : dec.OverrideName!.Trim();
                if (string.IsNullOrWhiteSpace(name)) name = line.SellerItemCode ?? "Ürün";
                if (item == null)
                {
                    // Cost is the VAT-inclusive unit price. Without a sales price in the decision,
                    // the new item sells at cost.
                    decimal cost = line.UnitPriceInclVat;
                    var newItem = new CatalogItem
                    {
                        Kind = Core.Entities.ServiceItemKind.Part,
                        Name = name,
                        Code = line.SellerItemCode,
                        Cost = cost,
                        UnitPrice = dec.SalesPrice ?? cost,
                        Unit = line.UnitLabel,
                        IsActive = true
                    };
                    newItem.Id = await _catalog.SaveAsync(newItem).ConfigureAwait(false);
                    catalogId = newItem.Id;
                    result.CreatedCount++;
                }
                else
                {
                    // Cost always takes the latest invoice price. The sales price changes only
                    // from the decision, or is filled from cost when it is zero or less. The code
                    // is filled only when blank, and an inactive item is reactivated.
                    item.Cost = line.UnitPriceInclVat;
                    if (dec.SalesPrice.HasValue) item.UnitPrice = dec.SalesPrice.Value;
                    else if (item.UnitPrice <= 0) item.UnitPrice = line.UnitPriceInclVat;
                    if (string.IsNullOrWhiteSpace(item.Code)) item.Code = line.SellerItemCode;
                    if (!item.IsActive) item.IsActive = true;
                    await _catalog.SaveAsync(item).ConfigureAwait(false);
                    result.UpdatedCount++;
                }

                // The rule is keyed on the invoice's own item name, not on the override, so the
                // next invoice with the same text matches. A failure to save it is logged and does
                // not fail the line.
                try { await SaveItemMapAsync(invoice.SupplierTaxNo, line.ItemName, line.SellerItemCode, catalogId).ConfigureAwait(false); }
                catch (Exception mex)
                {
                    _logger.LogDebug(mex, "Eşleme kuralı kaydedilemedi {Name}", line.ItemName);
                }

                // RefType "Efatura" plus the invoice UUID is the pair the duplicate check above
                // queries. Lines received here are therefore skipped on a retry.
                await _stock.ReceiveAsync(catalogId,
                    line.Quantity,
                    line.UnitPriceInclVat,
                    "Efatura",
                    invoice.Uuid,
                    userId,
                    "Fatura " + invoice.InvoiceNo + " · " + invoice.SupplierName).ConfigureAwait(false);
                // Adds the raw quantities of every received line, whatever their units.
                result.TotalStockIn += line.Quantity;
            }
            catch (Exception ex)
            {
                // The exception message becomes a warning and the loop continues with the next
                // line.
                _logger.LogWarning(ex, "Satır içe-aktarım hatası (Line {Line}, {Name})", line.LineId, line.ItemName);
                result.Warnings.Add($"Satır {line.LineId} ({line.ItemName}): {ex.Message}");
            }
        }

        // ListInboxAsync keys on ImportedAt, so while this stays null the invoice keeps appearing
        // as not imported.
        if (result.Warnings.Count == 0) // satır hatası varsa belge açık kalır, başarısız satırlar yeniden aktarılabilir
            await conn.ExecuteAsync("UPDATE dbo.EfaturaDocuments SET ImportedAt = SYSUTCDATETIME(), ImportedByUserId = @U WHERE Uuid = @Uuid;", new
        {
            U = userId,
            Uuid = invoice.Uuid
        }).ConfigureAwait(false);
        // Runs even when some lines failed or none were imported. A failure is logged at debug
        // level and does not change the result.
        try
        {
            await _client.MarkAccountedAsync(invoice.Uuid).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MarkAccounted atlandı {Uuid}", invoice.Uuid);
        }

        // Example: 3 lines with 1 received and 2 failed gives true with 2 warnings, while all 3
        // failing gives false. Lines skipped as already received count toward neither total.
        result.Success = result.CreatedCount + result.UpdatedCount > 0 || result.Warnings.Count == 0;
        return result;
    }

    /// <summary>
    /// Dapper target for the UUID and import-time query in ListInboxAsync.
    /// </summary>
    private sealed class ImportedRow
    {
        public string Uuid { get; set; } = string.Empty;
        public DateTime? ImportedAt { get; set; }
    }

    /// <summary>
    /// Dapper target for the lookup in ImportAsync; a null ImportedAt marks a document whose import
    /// has not completed.
    /// </summary>
    private sealed class DocRow
    {
        public int Id { get; set; }
        public DateTime? ImportedAt { get; set; }
    }
}
