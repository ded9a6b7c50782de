/*
 * Lists, reads, saves and toggles rows in dbo.CatalogItems through Dapper, one connection per
 * call. SaveAsync normalises input and chooses update or insert by Id. SetActiveAsync flips the
 * IsActive flag, which ListAsync filters on unless includeInactive is set.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.Data.Services;

public sealed class CatalogService : ICatalogService
{
    private readonly IDbConnectionFactory _factory;
    public CatalogService(IDbConnectionFactory factory) { _factory = factory; }

    public async Task<IReadOnlyList<CatalogItem>> ListAsync(string? term = null, ServiceItemKind? kind = null,
        bool includeInactive = false, int top = 1000)
    {
        using IDbConnection conn = _factory.Create();
        // Starting with 1=1 lets each optional filter be appended with AND whichever base clause
        // was chosen.
        var where = includeInactive ? " WHERE 1=1" : " WHERE IsActive = 1";
        if (kind is not null) where += " AND Kind = @Kind";
        // Term is matched as a substring of Name or Code; the parameter is trimmed, so " ab "
        // searches for ab.
        if (!string.IsNullOrWhiteSpace(term)) where += " AND (Name LIKE N'%' + @T + N'%' OR Code LIKE N'%' + @T + N'%')";

        // Only the WHERE text is spliced in; values travel as parameters. Rows are ordered by
        // Kind, SortOrder, Name and capped at top.
        var rows = await conn.QueryAsync<CatalogItem>(
            $"SELECT * FROM dbo.CatalogItems{where} ORDER BY Kind, SortOrder, Name OFFSET 0 ROWS FETCH NEXT @Top ROWS ONLY;",
            new { T = (term ?? string.Empty).Trim(), Kind = kind.HasValue ? (byte)kind.Value : (byte)0, Top = top }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<CatalogItem?> GetByIdAsync(int id)
    {
        using IDbConnection conn = _factory.Create();
        return await conn.QueryFirstOrDefaultAsync<CatalogItem>(
            "SELECT * FROM dbo.CatalogItems WHERE Id = @Id;", new { Id = id }).ConfigureAwait(false);
    }

    public async Task<int> SaveAsync(CatalogItem i)
    {
        if (string.IsNullOrWhiteSpace(i.Name)) throw new System.ArgumentException("Ad zorunlu.", nameof(i));
        using IDbConnection conn = _factory.Create();
        // Blank Code is stored as NULL and blank Unit as Adet; Name is trimmed after the non-blank
        // check above.
        var p = new
        {
            i.Id,
            Kind = (byte)i.Kind,
            Name = i.Name.Trim(),
            Code = string.IsNullOrWhiteSpace(i.Code) ? null : i.Code.Trim(),
            i.UnitPrice,
            i.Cost,
            Unit = string.IsNullOrWhiteSpace(i.Unit) ? "Adet" : i.Unit.Trim(),
            i.IsActive,
            i.SortOrder
        };

        // A positive Id means an existing row is updated and the same Id returned; CreatedAt is
        // left as it was.
        if (i.Id > 0)
        {
            await conn.ExecuteAsync(@"
UPDATE dbo.CatalogItems SET Kind=@Kind, Name=@Name, Code=@Code, UnitPrice=@UnitPrice, Cost=@Cost, Unit=@Unit,
    IsActive=@IsActive, SortOrder=@SortOrder, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;", p).ConfigureAwait(false);
            return i.Id;
        }

        var newId = await conn.ExecuteScalarAsync<int>(@"
INSERT INTO dbo.CatalogItems (Kind, Name, Code, UnitPrice, Cost, Unit, IsActive, SortOrder, CreatedAt)
OUTPUT INSERTED.Id VALUES (@Kind, @Name, @Code, @UnitPrice, @Cost, @Unit, @IsActive, @SortOrder, SYSUTCDATETIME());",
            p).ConfigureAwait(false);
        // The id from OUTPUT INSERTED.Id is written back into the passed item, so saving it again
        // updates instead of inserting.
        i.Id = newId;
        return i.Id;
    }

    public async Task SetActiveAsync(int id, bool isActive)
    {
        using IDbConnection conn = _factory.Create();
        await conn.ExecuteAsync("UPDATE dbo.CatalogItems SET IsActive = @A, UpdatedAt = SYSUTCDATETIME() WHERE Id = @Id;",
            new { Id = id, A = isActive }).ConfigureAwait(false);
    }
}
