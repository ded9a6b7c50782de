/*
 * Reads, searches, saves and soft-deletes customers through Dapper, opening one connection from
 * the factory per call. Every read starts from the SelectBase query, which adds ticket and payment
 * aggregates to each customer row. SearchAsync and ListAsync with a term of two or more characters
 * both run SearchCoreAsync, which appends the SearchWhere filter. ListAsync with no usable term
 * lists active customers without filtering. SaveAsync inserts when Id is zero or less and updates
 * otherwise, and DeactivateAsync only clears IsActive.
 */
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Services;
using Dapper;

namespace ZalbeTix.Data.Services;

/// <summary>Müşteri arama/kaydet/sil. Arama tüm alanlara tolere eden aramadır.</summary>
public sealed class CustomerService : ICustomerService
{
    private readonly IDbConnectionFactory _factory;

    /// <summary>Müşteri listesi/arama için tek sorgu: güncel ticket sayısı, son ticket tarihi/plakası,
    /// işlem gören cirosu ve net bakiyesi. Bakiye = işlem gören tüm ticket toplamları − aktif ödemeler.
    /// (Bakiye ödeme üzerinden; fatura toggle'a bağlı değil.)</summary>
    private const string SelectBase = @"
SELECT c.*,
       ISNULL(s.TicketCount, 0) AS TicketCount,
       lp.LastPlate,
       s.LastTicketAt,
       ISNULL(s.InvoicedCount, 0)   AS InvoicedCount,
       ISNULL(s.UninvoicedCount, 0) AS UninvoicedCount,
       ISNULL(s.BilledTotal, 0) - ISNULL(pd.Paid, 0) AS Balance
FROM dbo.Customers c
OUTER APPLY (
    SELECT COUNT(*) AS TicketCount,
           SUM(CASE WHEN t.Status <> 5 THEN t.Total ELSE 0 END) AS BilledTotal,
           MAX(t.CreatedAt) AS LastTicketAt,
           SUM(CASE WHEN t.Status <> 5 AND t.InvoiceUuid IS NOT NULL THEN 1 ELSE 0 END) AS InvoicedCount,
           SUM(CASE WHEN t.Status <> 5 AND t.InvoiceUuid IS NULL AND t.Total > 0 THEN 1 ELSE 0 END) AS UninvoicedCount
    FROM dbo.ServiceTickets t WHERE t.CustomerId = c.Id AND t.IsActive = 1
) s
OUTER APPLY (
    SELECT TOP (1) t.Plate AS LastPlate
    FROM dbo.ServiceTickets t WHERE t.CustomerId = c.Id AND t.IsActive = 1
    ORDER BY t.Id DESC
) lp
OUTER APPLY (
    SELECT SUM(p.Amount) AS Paid
    FROM dbo.ServiceTicketPayments p
    INNER JOIN dbo.ServiceTickets tt ON tt.Id = p.ServiceTicketId
    WHERE tt.CustomerId = c.Id AND tt.IsActive = 1 AND tt.Status <> 5 AND p.IsVoid = 0
) pd";

    private const string SearchWhere = @"
WHERE c.IsActive = 1 AND (
      c.Name LIKE N'%' + @T + N'%'
   OR c.CompanyTitle LIKE N'%' + @T + N'%'
   OR c.TaxNo LIKE N'%' + @T + N'%'
   OR c.TaxOffice LIKE N'%' + @T + N'%'
   OR c.Email LIKE N'%' + @T + N'%'
   OR c.Address LIKE N'%' + @T + N'%'
   OR c.City LIKE N'%' + @T + N'%'
   OR c.District LIKE N'%' + @T + N'%'
   OR c.Note LIKE N'%' + @T + N'%'
   OR c.Phone LIKE N'%' + @T + N'%'
   OR c.AltPhone LIKE N'%' + @T + N'%'
   OR (@P <> N'' AND (c.PhoneCore LIKE N'%' + @P + N'%' OR c.AltPhone LIKE N'%' + @P + N'%'))
   OR (@Plate <> N'' AND EXISTS (SELECT 1 FROM dbo.ServiceTickets st
                                 WHERE st.CustomerId = c.Id AND st.IsActive = 1 AND st.PlateNorm LIKE N'%' + @Plate + N'%'))
   OR EXISTS (SELECT 1 FROM dbo.ServiceTickets st2
              WHERE st2.CustomerId = c.Id AND st2.IsActive = 1
                AND (st2.Brand + N' ' + ISNULL(st2.Model, N'')) LIKE N'%' + @T + N'%')
)";

    public CustomerService(IDbConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// Has no IsActive filter, so a deactivated customer is still returned by id, with its
    /// aggregates; an unknown id yields null.
    /// </summary>
    public async Task<Customer?> GetByIdAsync(int id)
    {
        using var conn = _factory.Create();
        return await conn.QueryFirstOrDefaultAsync<Customer>(
            SelectBase + " WHERE c.Id = @Id;", new { Id = id }).ConfigureAwait(false);
    }

    /// <summary>
    /// The default limit of 20 suits lookups, whereas ListAsync defaults to 500.
    /// </summary>
    public async Task<IReadOnlyList<Customer>> SearchAsync(string term, int maxResults = 20)
       => await SearchCoreAsync(term, maxResults, onlyDebtors: false).ConfigureAwait(false);

    private async Task<IReadOnlyList<Customer>> SearchCoreAsync(string term, int maxResults, bool onlyDebtors)
    {
        // This guard runs before any connection is opened. A term such as "ab " trims to "ab" and
        // is searched, while "a" returns an empty array without a query.
        if (string.IsNullOrWhiteSpace(term) || term.Trim().Length < 2)
            return Array.Empty<Customer>();

        var t = term.Trim();
        // The one trimmed term is sent in three forms, plain, plate-normalized and phone-core, so
        // each column is compared in a matching shape.
        var norm = PlateNormalizer.Normalize(t);
        var phoneDigits = PlateNormalizer.PhoneCore(t);

        using var conn = _factory.Create();
        var sql = SelectBase + SearchWhere;
        // For debtors the whole query is wrapped so the computed Balance column can be filtered.
        // The 0.005 threshold drops rounding leftovers. For example, ticket totals of 300 (status
        // not 5) minus 100 of non-void payments gives a Balance of 200, which qualifies; a Balance
        // of 0.004 does not.
        if (onlyDebtors)
            sql = "SELECT * FROM (" + sql + ") q WHERE q.Balance > 0.005 ORDER BY q.Balance DESC, q.Name";
        else
            sql += " ORDER BY c.Name";
        // SQL Server's OFFSET/FETCH needs an ORDER BY, which is why both branches above add one
        // before this paging clause.
        sql += " OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;";

        var rows = await conn.QueryAsync<Customer>(sql, new { T = t, P = phoneDigits, Plate = norm, Top = maxResults }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Boş/kısa terim → aktif müşterilerin <c>top</c> kadarını sıralayarak getirir
    /// (müşteri listesi görünümü için; borçlular bakiyeye göre azalan, diğerleri ada göre).
    /// 2+ harf terim ile arama davranışı.
    /// </summary>
    public async Task<IReadOnlyList<Customer>> ListAsync(string? term = null, int top = 500, bool onlyDebtors = false)
    {
        // A term shorter than two characters falls through to the unfiltered listing rather than
        // returning nothing, unlike SearchAsync.
        if (!string.IsNullOrWhiteSpace(term) && term.Trim().Length >= 2)
            return await SearchCoreAsync(term, top, onlyDebtors).ConfigureAwait(false);

        using var conn = _factory.Create();
        // Uses the same Balance rule and ordering as SearchCoreAsync, with only the
        // active-customer filter in place of SearchWhere.
        string sql = onlyDebtors
            ? "SELECT * FROM (" + SelectBase + " WHERE c.IsActive = 1) q WHERE q.Balance > 0.005 ORDER BY q.Balance DESC, q.Name OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;"
            : SelectBase + " WHERE c.IsActive = 1 ORDER BY c.Name OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;";
        var rows = await conn.QueryAsync<Customer>(sql, new { Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<int> SaveAsync(Customer c)
    {
        // Only Name is required; the other fields may be null.
        if (string.IsNullOrWhiteSpace(c.Name))
            throw new ArgumentException("Müşteri adı zorunlu.", nameof(c));

        // PhoneCore is derived from the untrimmed Phone and also written back onto the caller's
        // object, so later searches by @P can find this customer.
        c.PhoneCore = PlateNormalizer.PhoneCore(c.Phone);
        var p = new
        {
            c.Id,
            Name = c.Name.Trim(),
            Phone = Trim(c.Phone),
            c.PhoneCore,
            AltPhone = Trim(c.AltPhone),
            Email = Trim(c.Email),
            Address = Trim(c.Address),
            City = Trim(c.City),
            District = Trim(c.District),
            CompanyTitle = Trim(c.CompanyTitle),
            TaxNo = Trim(c.TaxNo),
            TaxOffice = Trim(c.TaxOffice),
            Note = Trim(c.Note),
            IsActive = c.IsActive
        };

        using var conn = _factory.Create();
        // The Id decides the path: greater than zero updates the existing row, anything else
        // inserts.
        if (c.Id > 0)
        {
            await conn.ExecuteAsync(@"
UPDATE dbo.Customers SET Name=@Name, Phone=@Phone, PhoneCore=@PhoneCore, AltPhone=@AltPhone, Email=@Email, Address=@Address,
    City=@City, District=@District, CompanyTitle=@CompanyTitle, TaxNo=@TaxNo, TaxOffice=@TaxOffice, Note=@Note, IsActive=@IsActive, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@Id;", p).ConfigureAwait(false);
            return c.Id;
        }

        // OUTPUT INSERTED.Id returns the new identity in the same statement, and it is then stored
        // on c so the caller's object holds it.
        var id = await conn.ExecuteScalarAsync<int>(@"
INSERT INTO dbo.Customers (Name, Phone, PhoneCore, AltPhone, Email, Address, City, District, CompanyTitle, TaxNo, TaxOffice, Note, IsActive, CreatedAt)
OUTPUT INSERTED.Id
VALUES (@Name, @Phone, @PhoneCore, @AltPhone, @Email, @Address, @City, @District, @CompanyTitle, @TaxNo, @TaxOffice, @Note, @IsActive, SYSUTCDATETIME());", p).ConfigureAwait(false);
        c.Id = id;
        return id;
    }

    /// <summary>
    /// Rows are never deleted. Search and list queries hide inactive customers, but GetByIdAsync
    /// still finds them.
    /// </summary>
    public async Task DeactivateAsync(int id)
    {
        using var conn = _factory.Create();
        await conn.ExecuteAsync("UPDATE dbo.Customers SET IsActive = 0, UpdatedAt = SYSUTCDATETIME() WHERE Id = @Id;", new { Id = id }).ConfigureAwait(false);
    }

    /// <summary>
    /// Blank or whitespace-only strings are stored as NULL instead of empty strings.
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
