/*
 * Reads and extends a catalogue of vehicle brands and models in SQL Server through Dapper, with
 * one connection per method. The list methods return brands, models for a brand Id, or model names
 * for a brand name. EnsureBrandAsync adds a free-typed brand that isn't catalogued yet.
 * EnsureModelAsync resolves or creates the brand through it, then adds the model under that
 * brand's Id if it is missing.
 */
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Dapper;

namespace ZalbeTix.Data.Services;

/// <summary>Marka/model kataloğu.</summary>
public sealed class VehicleCatalogService : IVehicleCatalogService
{
    private readonly IDbConnectionFactory _factory;
    public VehicleCatalogService(IDbConnectionFactory factory) => _factory = factory;

    public async Task<IReadOnlyList<VehicleBrand>> GetBrandsAsync()
    {
        using var conn = _factory.Create();
        // Brands sort by SortOrder, then name, so brands with SortOrder below 500 list ahead of
        // those added by EnsureBrandAsync.
        return (await conn.QueryAsync<VehicleBrand>("SELECT Id, Name, SortOrder FROM dbo.VehicleBrands ORDER BY SortOrder, Name;").ConfigureAwait(false)).ToList();
    }

    public async Task<IReadOnlyList<VehicleModel>> GetModelsAsync(int brandId)
    {
        using var conn = _factory.Create();
        return (await conn.QueryAsync<VehicleModel>(
            "SELECT Id, BrandId, Name FROM dbo.VehicleModels WHERE BrandId = @B ORDER BY Name;", new { B = brandId }).ConfigureAwait(false)).ToList();
    }

    /// <summary>Marka adından model adları (ada göre sıralı).</summary>
    public async Task<IReadOnlyList<string>> GetModelNamesAsync(string brandName)
    {
        // A blank brand name returns an empty list without a query; otherwise the trimmed name is
        // matched exactly against brand names.
        if (string.IsNullOrWhiteSpace(brandName)) return Array.Empty<string>();
        using var conn = _factory.Create();
        return (await conn.QueryAsync<string>("""
            SELECT m.Name FROM dbo.VehicleModels m
            INNER JOIN dbo.VehicleBrands b ON b.Id = m.BrandId
            WHERE b.Name = @N ORDER BY m.Name;
            """, new { N = brandName.Trim() }).ConfigureAwait(false)).ToList();
    }

    /// <summary>Marka yoksa kataloğa ekler, Id'sini döner (serbest girişli markalar katalogda yoksa).</summary>
    public async Task<int> EnsureBrandAsync(string name)
    {
        // Blank input returns 0 without writing, and EnsureModelAsync treats 0 as no brand.
        if (string.IsNullOrWhiteSpace(name)) return 0;
        using var conn = _factory.Create();
        // A single batch looks up the trimmed name and inserts only when it is absent, returning
        // either the existing Id or the new identity from SCOPE_IDENTITY; new brands get SortOrder
        // 500.
        return await conn.ExecuteScalarAsync<int>("""
            DECLARE @Id INT = (SELECT TOP 1 Id FROM dbo.VehicleBrands WHERE Name = @N);
            IF @Id IS NULL
            BEGIN
                INSERT INTO dbo.VehicleBrands (Name, SortOrder) VALUES (@N, 500);
                SET @Id = SCOPE_IDENTITY();
            END
            SELECT @Id;
            """, new { N = name.Trim() }).ConfigureAwait(false);
    }

    public async Task EnsureModelAsync(string brandName, string modelName)
    {
        if (string.IsNullOrWhiteSpace(brandName) || string.IsNullOrWhiteSpace(modelName)) return;
        var brandId = await EnsureBrandAsync(brandName).ConfigureAwait(false);
        // A brand Id of 0 or below means no brand was resolved, so no model is added.
        if (brandId <= 0) return;
        using var conn = _factory.Create();
        // The trimmed model is inserted only if that brand doesn't already have it, so repeated
        // calls add it once.
        await conn.ExecuteAsync("""
            IF NOT EXISTS (SELECT 1 FROM dbo.VehicleModels WHERE BrandId = @B AND Name = @N)
                INSERT INTO dbo.VehicleModels (BrandId, Name) VALUES (@B, @N);
            """, new { B = brandId, N = modelName.Trim() }).ConfigureAwait(false);
    }
}
