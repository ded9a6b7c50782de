/*
 * Keeps supplier cards and their ledger of invoices, payments and returns in SQL Server through
 * Dapper, and works out each supplier's balance from that ledger at query time. A shared SELECT
 * attaches to every supplier an OUTER APPLY that sums its non-void transactions: kind 1 is summed
 * as invoices, and kinds 2 and 3 as paid, so Balance is invoices minus payments and returns. Each
 * method opens its own connection from the factory and disposes it; the factory is the only state
 * held. FindOrCreateAsync builds on SaveAsync and GetByIdAsync, and invoice duplicates are
 * screened by document UUID among non-void rows.
 */
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Dapper;

namespace ZalbeTix.Data.Services;

public sealed class SupplierService : ISupplierService
{
    private readonly IDbConnectionFactory _factory;

    public SupplierService(IDbConnectionFactory factory) => _factory = factory;

    /// <summary>Tedarikçileri hesap özetiyle birlikte listeler.</summary>
    private const string SelectBase = @"
SELECT s.*,
       ISNULL(x.InvoiceCount, 0) AS InvoiceCount,
       ISNULL(x.InvoiceTotal, 0) AS InvoiceTotal,
       ISNULL(x.PaidTotal, 0)    AS PaidTotal,
       ISNULL(x.InvoiceTotal, 0) - ISNULL(x.PaidTotal, 0) AS Balance,
       x.LastInvoiceAt
FROM dbo.Suppliers s
OUTER APPLY (
    SELECT SUM(CASE WHEN t.Kind = 1 THEN 1 ELSE 0 END) AS InvoiceCount,
           SUM(CASE WHEN t.Kind = 1 THEN t.Amount ELSE 0 END) AS InvoiceTotal,
           SUM(CASE WHEN t.Kind IN (2,3) THEN t.Amount ELSE 0 END) AS PaidTotal,
           MAX(CASE WHEN t.Kind = 1 THEN t.DocDate END) AS LastInvoiceAt
    FROM dbo.SupplierTransactions t WHERE t.SupplierId = s.Id AND t.IsVoid = 0
) x";

    /// <summary>
    /// Lists only active suppliers, matching a non-blank term as a substring of six columns; Top
    /// caps the row count. With onlyWithDebt it keeps balances above 0.005, so rounding residue
    /// counts as zero, and sorts the largest debt first; otherwise it sorts by name.
    /// </summary>
    public async Task<IReadOnlyList<Supplier>> ListAsync(string? term = null, int top = 500, bool onlyWithDebt = false)
    {
        using var conn = _factory.Create();
        var where = "WHERE s.IsActive = 1";
        if (!string.IsNullOrWhiteSpace(term))
            where += " AND (s.Name LIKE @T OR s.TaxNo LIKE @T OR s.Phone LIKE @T OR s.Email LIKE @T OR s.Note LIKE @T OR s.Address LIKE @T)";
        // SelectBase is wrapped in the derived table q so that the computed Balance alias can be
        // filtered and sorted, which a WHERE at the same level could not reference.
        var sqlList = onlyWithDebt
            ? $"SELECT TOP (@Top) * FROM ({SelectBase} {where}) q WHERE q.Balance > 0.005 ORDER BY q.Balance DESC;"
            : $"SELECT TOP (@Top) * FROM ({SelectBase} {where}) q ORDER BY q.Name;";
        // T is always sent; for a term like "  abc " it becomes "%abc%", and for a blank term it
        // is "%%" and goes unused.
        var rows = await conn.QueryAsync<Supplier>(sqlList, new { T = "%" + (term ?? "").Trim() + "%", Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<Supplier?> GetByIdAsync(int id)
    {
        using var conn = _factory.Create();
        // There is no IsActive filter here, so deactivated suppliers are still returned; an
        // unknown id gives null.
        return await conn.QueryFirstOrDefaultAsync<Supplier>(SelectBase + " WHERE s.Id = @Id;", new { Id = id }).ConfigureAwait(false);
    }

    /// <summary>
    /// Blank or whitespace input becomes null, so optional columns store NULL rather than empty
    /// text; FindOrCreateAsync relies on this when it tests taxNo for null.
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// An Id above zero updates that row and returns the same Id, even if no row matched; otherwise
    /// it inserts and writes the new identity back into s.Id.
    /// </summary>
    public async Task<int> SaveAsync(Supplier s)
    {
        if (string.IsNullOrWhiteSpace(s.Name)) throw new ArgumentException("Tedarikçi adı zorunlu.", nameof(s));
        var p = new { s.Id, Name = s.Name.Trim(), TaxNo = Trim(s.TaxNo), TaxOffice = Trim(s.TaxOffice), Phone = Trim(s.Phone), Email = Trim(s.Email), Address = Trim(s.Address), Note = Trim(s.Note), s.IsActive };
        using var conn = _factory.Create();
        if (s.Id > 0)
        {
            await conn.ExecuteAsync(@"
UPDATE dbo.Suppliers SET Name=@Name, TaxNo=@TaxNo, TaxOffice=@TaxOffice, Phone=@Phone, Email=@Email, Address=@Address, Note=@Note, IsActive=@IsActive, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@Id;", p).ConfigureAwait(false);
            return s.Id;
        }
        // OUTPUT INSERTED.Id returns the new identity from the same statement.
        s.Id = await conn.ExecuteScalarAsync<int>(@"
INSERT INTO dbo.Suppliers (Name, TaxNo, TaxOffice, Phone, Email, Address, Note, IsActive, CreatedAt)
OUTPUT INSERTED.Id
VALUES (@Name, @TaxNo, @TaxOffice, @Phone, @Email, @Address, @Note, @IsActive, SYSUTCDATETIME());", p).ConfigureAwait(false);
        return s.Id;
    }

    /// <summary>
    /// Soft delete: the row and its ledger remain, and the supplier drops out of ListAsync,
    /// FindOrCreateAsync and the debt summary, though GetByIdAsync still finds it.
    /// </summary>
    public async Task DeactivateAsync(int id)
    {
        using var conn = _factory.Create();
        await conn.ExecuteAsync("UPDATE dbo.Suppliers SET IsActive = 0, UpdatedAt = SYSUTCDATETIME() WHERE Id = @Id;", new { Id = id }).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up active suppliers by tax number first, then by exact name. A blank name falls back
    /// to the tax number, or to the fixed default name when both are blank, so a supplier with
    /// neither value is matched by that default name.
    /// </summary>
    public async Task<Supplier?> FindOrCreateAsync(string? taxNo, string? name)
    {
        taxNo = Trim(taxNo);
        name = !string.IsNullOrWhiteSpace(name) ? name.Trim() : (taxNo ?? "Tedarikçi");
        using var conn = _factory.Create();
        Supplier? found = null;
        if (taxNo != null)
            found = await conn.QueryFirstOrDefaultAsync<Supplier>(SelectBase + " WHERE s.TaxNo = @T AND s.IsActive = 1;", new { T = taxNo }).ConfigureAwait(false);
        found ??= await conn.QueryFirstOrDefaultAsync<Supplier>(SelectBase + " WHERE s.Name = @N AND s.IsActive = 1;", new { N = name }).ConfigureAwait(false);
        if (found != null)
        {
            // Önceki faturada vergi no yoktu, sonraki faturada geldiyse karta yaz.
            if (taxNo != null && string.IsNullOrWhiteSpace(found.TaxNo))
            {
                await conn.ExecuteAsync("UPDATE dbo.Suppliers SET TaxNo = @T, UpdatedAt = SYSUTCDATETIME() WHERE Id = @Id;", new { T = taxNo, found.Id }).ConfigureAwait(false);
                found.TaxNo = taxNo;
            }
            return found;
        }
        var yeni = new Supplier { Name = name, TaxNo = taxNo };
        yeni.Id = await SaveAsync(yeni).ConfigureAwait(false);
        // Reads the row back through SelectBase so the result carries the computed totals, all
        // zero for a new supplier, and falls back to the in-memory object if the read returns
        // nothing.
        return await GetByIdAsync(yeni.Id).ConfigureAwait(false) ?? yeni;
    }

    /// <summary>
    /// Void rows are included here. The newest document date comes first, with Id breaking ties,
    /// and the LEFT JOIN keeps rows that have no user.
    /// </summary>
    public async Task<IReadOnlyList<SupplierTransaction>> GetTransactionsAsync(int supplierId, int top = 500)
    {
        using var conn = _factory.Create();
        var rows = await conn.QueryAsync<SupplierTransaction>(@"
SELECT TOP (@Top) t.*, u.Name AS CreatedByUserName
FROM dbo.SupplierTransactions t
LEFT JOIN dbo.Users u ON u.Id = t.CreatedByUserId
WHERE t.SupplierId = @S
ORDER BY t.DocDate DESC, t.Id DESC;", new { S = supplierId, Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Returns false without inserting when a non-void row already has the same UUID; a blank UUID
    /// skips the check, so invoices without one are never treated as duplicates. The document date
    /// is stored without its time.
    /// </summary>
    public async Task<bool> AddInvoiceAsync(int supplierId, decimal amount, string? docNo, string? docUuid, DateTime docDate, string? note, int? userId)
    {
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.", nameof(amount));
        using var conn = _factory.Create();
        docUuid = Trim(docUuid);
        if (docUuid != null)
        {
            var zaten = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM dbo.SupplierTransactions WHERE DocUuid = @U AND IsVoid = 0;", new { U = docUuid }).ConfigureAwait(false);
            if (zaten > 0) return false; // aynı fatura daha önce kaydedilmiş
        }
        await conn.ExecuteAsync(@"
INSERT INTO dbo.SupplierTransactions (SupplierId, Kind, Amount, Method, DocNo, DocUuid, DocDate, Note, IsVoid, CreatedAt, CreatedByUserId)
VALUES (@S, 1, @A, NULL, @N, @U, @D, @Note, 0, SYSUTCDATETIME(), @User);",
            new { S = supplierId, A = amount, N = Trim(docNo), U = docUuid, D = docDate.Date, Note = Trim(note), User = userId }).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Stored as kind 2, with the method cast to a byte. The date defaults to today's local date,
    /// and the new transaction Id is returned.
    /// </summary>
    public async Task<int> AddPaymentAsync(int supplierId, decimal amount, PaymentMethod method, string? note, int? userId, DateTime? date = null)
    {
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.", nameof(amount));
        using var conn = _factory.Create();
        return await conn.ExecuteScalarAsync<int>(@"
INSERT INTO dbo.SupplierTransactions (SupplierId, Kind, Amount, Method, DocNo, DocUuid, DocDate, Note, IsVoid, CreatedAt, CreatedByUserId)
OUTPUT INSERTED.Id
VALUES (@S, 2, @A, @M, NULL, NULL, @D, @Note, 0, SYSUTCDATETIME(), @User);",
            new { S = supplierId, A = amount, M = (byte)method, D = (date ?? DateTime.Today).Date, Note = Trim(note), User = userId }).ConfigureAwait(false);
    }

    /// <summary>
    /// Stored as kind 3, so a return lowers the balance just as a payment does.
    /// </summary>
    public async Task<int> AddReturnAsync(int supplierId, decimal amount, string? docNo, string? note, int? userId, DateTime? date = null)
    {
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.", nameof(amount));
        using var conn = _factory.Create();
        return await conn.ExecuteScalarAsync<int>(@"
INSERT INTO dbo.SupplierTransactions (SupplierId, Kind, Amount, Method, DocNo, DocUuid, DocDate, Note, IsVoid, CreatedAt, CreatedByUserId)
OUTPUT INSERTED.Id
VALUES (@S, 3, @A, NULL, @N, NULL, @D, @Note, 0, SYSUTCDATETIME(), @User);",
            new { S = supplierId, A = amount, N = Trim(docNo), D = (date ?? DateTime.Today).Date, Note = Trim(note), User = userId }).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the row void instead of deleting it, so it leaves the balances and the UUID duplicate
    /// checks, which lets that invoice UUID be recorded again. The note gets a suffix and is cut to
    /// 400 characters, and each repeat call appends the suffix again.
    /// </summary>
    public async Task VoidTransactionAsync(int txId, int? userId)
    {
        using var conn = _factory.Create();
        await conn.ExecuteAsync("UPDATE dbo.SupplierTransactions SET IsVoid = 1, Note = LEFT(ISNULL(Note,'') + N' [iptal]', 400) WHERE Id = @Id;", new { Id = txId }).ConfigureAwait(false);
    }

    public async Task<IReadOnlySet<string>> GetRecordedDocUuidsAsync(IEnumerable<string?> uuids)
    {
        var liste = uuids.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct().ToList();
        if (liste.Count == 0) return new HashSet<string>();
        using var conn = _factory.Create();
        var sonuc = await conn.QueryAsync<string>(
            "SELECT DocUuid FROM dbo.SupplierTransactions WHERE DocUuid IN @U AND IsVoid = 0;", new { U = liste }).ConfigureAwait(false);
        return sonuc.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts the active suppliers whose balance is above 0.005 and totals those balances; ISNULL
    /// makes the total 0 when no supplier qualifies.
    /// </summary>
    public async Task<(int Count, decimal Toplam)> GetDebtSummaryAsync()
    {
        using var conn = _factory.Create();
        return await conn.QueryFirstAsync<(int, decimal)>(
            @"
SELECT COUNT(*), ISNULL(SUM(q.Balance), 0) FROM (" + SelectBase + " WHERE s.IsActive = 1) q WHERE q.Balance > 0.005;").ConfigureAwait(false);
    }
}
