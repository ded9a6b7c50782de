/*
 * Brings a local SQL Server database up to the shape the application expects each time it starts,
 * and seeds the baseline rows. EnsureSchemaAsync first probes the server with a trivial query,
 * retrying while it is not yet reachable. It then opens one connection and passes it through the
 * per-area Ensure methods in a fixed order, followed by SeedAsync and StampVersionAsync. Each
 * Ensure method sends T-SQL batches that create a table only when OBJECT_ID finds none and add a
 * column only when COL_LENGTH finds none, so repeated runs leave existing tables and rows as they
 * are. Failures are logged, copied into LastError and reported as a false result instead of being
 * thrown.
 */
using System.Reflection;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Security;
using ZalbeTix.Core.Services;
using Dapper;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.Data.Services;

/// <summary>
/// Yerel SQL Server kurulumlarındaki şemayı uygulama açılışında garanti eder: eksik tablolar ve
/// sütunlar mevcut veriye dokunmadan (idempotent CREATE/ALTER IF NOT EXISTS) oluşturulur,
/// ardından roller, izinler, ilk kullanıcı ve varsayılan ayarlar eklenir.
/// </summary>
public sealed class LocalSchemaUpgrader
{
    /// <summary>
    /// Supplies both the probe connection and the working connection; its IsConfigured flag is
    /// checked before anything else is attempted.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly ILogger<LocalSchemaUpgrader> _logger;

    /// <summary>
    /// Cleared at the start of each EnsureSchemaAsync call and given a readable message whenever
    /// that call returns false, so it only ever describes the most recent run.
    /// </summary>
    public string? LastError { get; private set; }

    public LocalSchemaUpgrader(IDbConnectionFactory factory, ILogger<LocalSchemaUpgrader> logger)
    {
        _factory = factory; _logger = logger;
    }

    /// <summary>
    /// Returns true only when every Ensure step, the seed and the version stamp have all completed.
    /// The steps run without a surrounding transaction, so a failure leaves the earlier steps
    /// applied. Because each step checks before creating, the next call simply continues from
    /// wherever the database stands.
    /// </summary>
    public async Task<bool> EnsureSchemaAsync()
    {
        LastError = null;
        // Without a configured connection there is nothing to probe, so the method returns false
        // at once instead of entering the retry loop.
        if (!_factory.IsConfigured) { LastError = "SQL bağlantısı ayarlanmamış."; return false; }

        // SQL Server servisi Windows açılışında bazen uygulamadan biraz sonra hazır olur.
        // Geç açılsa bile şemanın oturması için 15 deneme × 2sn bekle.
        for (int attempt = 1; attempt <= 15; attempt++)
        {
            try
            {
                using var probe = _factory.Create();
                // A trivial query is enough to show that the server accepts a connection and a
                // command; its result is ignored.
                await probe.ExecuteScalarAsync<int>("SELECT 1;").ConfigureAwait(false);
                // Leaving the loop here is the only way to reach the schema steps; otherwise the
                // loop ends through the return in the last catch.
                break;
            }
            catch (Exception ex) when (attempt < 15)
            {
                // The filter sends failures of attempts 1 to 14 here, and each is followed by a 2
                // second pause. The wait before giving up is therefore at most 14 × 2 = 28
                // seconds, plus the time the attempts themselves take.
                _logger.LogDebug(ex, "SQL Server henüz hazır değil (deneme {A}/15) — 2sn bekle.", attempt);
                await Task.Delay(2000).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the 15th failure falls past the filter to this handler, which ends the call
                // with false and skips every schema step.
                _logger.LogWarning(ex, "SQL Server 30sn+ hazır olmadı — şema yaması atlandı.");
                LastError = "SQL Server'a ulaşılamadı: " + ex.Message;
                return false;
            }
        }

        try
        {
            // This single connection is shared by all the steps below, which run one after another
            // on it.
            using var conn = _factory.Create();
            // Güvenlik/rol tabloları diğer şemaların FK'lerinin temelidir; önce bunlar kurulur.
            await EnsureAuthSchemaAsync(conn).ConfigureAwait(false);
            // Customers must exist before ServiceTickets and CustomerFollowUps, whose foreign keys
            // reference it.
            await EnsureCustomerSchemaAsync(conn).ConfigureAwait(false);
            // The vehicle step also seeds its own reference data inside the call, unlike roles and
            // settings, which wait for SeedAsync.
            await EnsureVehicleSchemaAsync(conn).ConfigureAwait(false);
            await EnsureCatalogSchemaAsync(conn).ConfigureAwait(false);
            await EnsureSupplierSchemaAsync(conn).ConfigureAwait(false);
            // Service tickets reference both Customers and Users by foreign key, so this call has
            // to follow the auth and customer steps.
            await EnsureServiceSchemaAsync(conn).ConfigureAwait(false);
            // AppSettings is created here, ahead of SeedAsync and StampVersionAsync, which both
            // write into it.
            await EnsureSettingsSchemaAsync(conn).ConfigureAwait(false);
            await EnsureQuoteSchemaAsync(conn).ConfigureAwait(false);
            // Follow-ups reference Customers by foreign key, so this step has to come after the
            // customer step.
            await EnsureFollowUpSchemaAsync(conn).ConfigureAwait(false);

            // Seeding needs Roles, Permissions, Users and AppSettings to exist, so it runs only
            // after every table step.
            await SeedAsync(conn).ConfigureAwait(false);
            // Stamped last, so the stored version and time reflect a run that got through every
            // earlier step.
            await StampVersionAsync(conn).ConfigureAwait(false);
            _logger.LogInformation("LocalSchemaUpgrader: şema garanti edildi.");
            return true;
        }
        catch (Exception ex)
        {
            // Any SQL or connection error from a step lands here, and the remaining steps are
            // skipped for this run.
            _logger.LogError(ex, "LocalSchemaUpgrader: şema oluşturulamadı.");
            LastError = "Şema güncellenemedi: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Creates the roles, permissions, role–permission link and users tables. Deleting a role
    /// removes its RolePermissions rows through ON DELETE CASCADE. The Users foreign key has no
    /// cascade, so a role that still has users cannot be deleted. Role names and permission codes
    /// are kept unique by their indexes, which SeedAsync relies on when it looks rows up by name or
    /// code.
    /// </summary>
    private static async Task EnsureAuthSchemaAsync(System.Data.IDbConnection conn)
    {
        // All four tables are in one batch. RolePermissions and Users come after Roles and
        // Permissions in the text because their foreign keys need the referenced tables to exist
        // when they are created.
        await conn.ExecuteAsync(@"
IF OBJECT_ID(N'dbo.Roles', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Roles (
        Id        INT IDENTITY(1,1) PRIMARY KEY,
        Name      NVARCHAR(50)  NOT NULL,
        IsAdmin   BIT           NOT NULL CONSTRAINT DF_Roles_IsAdmin DEFAULT(0),
        IsSystem  BIT           NOT NULL CONSTRAINT DF_Roles_IsSystem DEFAULT(0),
        CreatedAt DATETIME2     NOT NULL CONSTRAINT DF_Roles_CreatedAt DEFAULT SYSUTCDATETIME()
    );
    CREATE UNIQUE INDEX UX_Roles_Name ON dbo.Roles(Name);
END;

IF OBJECT_ID(N'dbo.Permissions', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Permissions (
        Id   INT IDENTITY(1,1) PRIMARY KEY,
        Code NVARCHAR(50)  NOT NULL,
        Name NVARCHAR(150) NOT NULL
    );
    CREATE UNIQUE INDEX UX_Permissions_Code ON dbo.Permissions(Code);
END;

IF OBJECT_ID(N'dbo.RolePermissions', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RolePermissions (
        RoleId       INT NOT NULL,
        PermissionId INT NOT NULL,
        CONSTRAINT PK_RolePermissions PRIMARY KEY (RoleId, PermissionId),
        CONSTRAINT FK_RolePermissions_Role FOREIGN KEY (RoleId) REFERENCES dbo.Roles(Id) ON DELETE CASCADE,
        CONSTRAINT FK_RolePermissions_Perm FOREIGN KEY (PermissionId) REFERENCES dbo.Permissions(Id) ON DELETE CASCADE
    );
END;

IF OBJECT_ID(N'dbo.Users', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Users (
        Id          INT IDENTITY(1,1) PRIMARY KEY,
        Name        NVARCHAR(100) NOT NULL,
        PinHash     NVARCHAR(128) NOT NULL,
        PinSalt     NVARCHAR(64)  NOT NULL,
        RoleId      INT           NOT NULL,
        Phone       NVARCHAR(30)  NULL,
        IsActive    BIT           NOT NULL CONSTRAINT DF_Users_IsActive DEFAULT(1),
        LastLoginAt DATETIME2     NULL,
        CreatedAt   DATETIME2     NOT NULL CONSTRAINT DF_Users_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt   DATETIME2     NULL,
        CONSTRAINT FK_Users_Role FOREIGN KEY (RoleId) REFERENCES dbo.Roles(Id)
    );
    CREATE INDEX IX_Users_Role ON dbo.Users(RoleId);
END;").ConfigureAwait(false);
    }

    // ---------- Müşteriler ----------
    private static async Task EnsureCustomerSchemaAsync(System.Data.IDbConnection conn)
    {
        // Customers gets a unique PublicId, filled by NEWID(), next to its integer key, and
        // PhoneCore is indexed separately from Phone. City and District sit outside the create
        // block, so they are added both to a fresh table and to an existing table that lacks them.
        await conn.ExecuteAsync(@"
IF OBJECT_ID(N'dbo.Customers', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Customers (
        Id           INT IDENTITY(1,1) PRIMARY KEY,
        PublicId     UNIQUEIDENTIFIER NOT NULL CONSTRAINT DF_Customers_PublicId DEFAULT NEWID(),
        Name         NVARCHAR(150) NOT NULL,
        Phone        NVARCHAR(30)  NULL,
        PhoneCore    NVARCHAR(20)  NULL,
        AltPhone     NVARCHAR(30)  NULL,
        Email        NVARCHAR(150) NULL,
        Address      NVARCHAR(500) NULL,
        CompanyTitle NVARCHAR(200) NULL,
        TaxNo        NVARCHAR(11)  NULL,
        TaxOffice    NVARCHAR(100) NULL,
        Note         NVARCHAR(MAX) NULL,
        IsActive     BIT           NOT NULL CONSTRAINT DF_Customers_IsActive DEFAULT(1),
        CreatedAt    DATETIME2     NOT NULL CONSTRAINT DF_Customers_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt    DATETIME2     NULL
    );
    CREATE UNIQUE INDEX UX_Customers_PublicId ON dbo.Customers(PublicId);
    CREATE INDEX IX_Customers_Name ON dbo.Customers(Name);
    CREATE INDEX IX_Customers_PhoneCore ON dbo.Customers(PhoneCore);
END;

IF COL_LENGTH(N'dbo.Customers', N'City') IS NULL
    ALTER TABLE dbo.Customers ADD City NVARCHAR(60) NULL;
IF COL_LENGTH(N'dbo.Customers', N'District') IS NULL
    ALTER TABLE dbo.Customers ADD District NVARCHAR(60) NULL;").ConfigureAwait(false);
    }

    // ---------- Tedarikçiler & tedarikçi hesap hareketleri ----------
    private static async Task EnsureSupplierSchemaAsync(System.Data.IDbConnection conn)
    {
        // The DocUuid unique index is filtered to non-null, non-void rows. Any number of rows may
        // leave DocUuid empty, and once a row is voided the same document id can be entered again,
        // while two live rows with one id are rejected.
        await conn.ExecuteAsync(@"
IF OBJECT_ID(N'dbo.Suppliers', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Suppliers (
        Id        INT IDENTITY(1,1) PRIMARY KEY,
        Name      NVARCHAR(200) NOT NULL,
        TaxNo     NVARCHAR(11)  NULL,
        TaxOffice NVARCHAR(100) NULL,
        Phone     NVARCHAR(30)  NULL,
        Email     NVARCHAR(150) NULL,
        Address   NVARCHAR(500) NULL,
        Note      NVARCHAR(MAX) NULL,
        IsActive  BIT NOT NULL CONSTRAINT DF_Suppliers_IsActive DEFAULT(1),
        CreatedAt DATETIME2 NOT NULL CONSTRAINT DF_Suppliers_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt DATETIME2 NULL
    );
    CREATE INDEX IX_Suppliers_Name ON dbo.Suppliers(Name);
    CREATE INDEX IX_Suppliers_TaxNo ON dbo.Suppliers(TaxNo);
END;
IF OBJECT_ID(N'dbo.SupplierTransactions', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.SupplierTransactions (
        Id              INT IDENTITY(1,1) PRIMARY KEY,
        SupplierId      INT NOT NULL CONSTRAINT FK_SupplierTx_Supplier FOREIGN KEY REFERENCES dbo.Suppliers(Id),
        Kind            TINYINT NOT NULL,                 -- 1 fatura (borç) · 2 ödeme · 3 iade
        Amount          DECIMAL(18,2) NOT NULL,
        Method          TINYINT NULL,                     -- ödeme yöntemi (PaymentMethod)
        DocNo           NVARCHAR(60) NULL,
        DocUuid         NVARCHAR(64) NULL,                -- e-Fatura ETTN (tekil)
        DocDate         DATE NOT NULL,
        Note            NVARCHAR(400) NULL,
        IsVoid          BIT NOT NULL CONSTRAINT DF_SupplierTx_IsVoid DEFAULT(0),
        CreatedAt       DATETIME2 NOT NULL CONSTRAINT DF_SupplierTx_CreatedAt DEFAULT SYSUTCDATETIME(),
        CreatedByUserId INT NULL
    );
    CREATE INDEX IX_SupplierTx_Supplier ON dbo.SupplierTransactions(SupplierId, DocDate);
    CREATE UNIQUE INDEX UX_SupplierTx_DocUuid ON dbo.SupplierTransactions(DocUuid) WHERE DocUuid IS NOT NULL AND IsVoid = 0;
END;").ConfigureAwait(false);
    }

    /// <summary>
    /// Creates brands and models, then fills them from VehicleSeed.Brands only when the brands
    /// table has no rows at all. Because the check only looks for an empty table, removing every
    /// brand makes the next start seed the full list again. Deleting a brand cascades to its
    /// models.
    /// </summary>
    private static async Task EnsureVehicleSchemaAsync(System.Data.IDbConnection conn)
    {
        await conn.ExecuteAsync(@"
IF OBJECT_ID(N'dbo.VehicleBrands', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.VehicleBrands (
        Id        INT IDENTITY(1,1) PRIMARY KEY,
        Name      NVARCHAR(60) NOT NULL,
        SortOrder INT NOT NULL CONSTRAINT DF_VehicleBrands_SortOrder DEFAULT(100),
        CreatedAt DATETIME2 NOT NULL CONSTRAINT DF_VehicleBrands_CreatedAt DEFAULT SYSUTCDATETIME()
    );
    CREATE UNIQUE INDEX UX_VehicleBrands_Name ON dbo.VehicleBrands(Name);
END;
IF OBJECT_ID(N'dbo.VehicleModels', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.VehicleModels (
        Id        INT IDENTITY(1,1) PRIMARY KEY,
        BrandId   INT NOT NULL CONSTRAINT FK_VehicleModels_Brand FOREIGN KEY REFERENCES dbo.VehicleBrands(Id) ON DELETE CASCADE,
        Name      NVARCHAR(80) NOT NULL,
        CreatedAt DATETIME2 NOT NULL CONSTRAINT DF_VehicleModels_CreatedAt DEFAULT SYSUTCDATETIME()
    );
    CREATE UNIQUE INDEX UX_VehicleModels_BrandName ON dbo.VehicleModels(BrandId, Name);
END;").ConfigureAwait(false);
        // Seed yalnız TAMAMEN boşsa (kullanıcının eklediğini ezmez)
        if (await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM dbo.VehicleBrands;").ConfigureAwait(false) > 0)
            return;
        // Seeded brands get SortOrder 1, 2, 3 … in the order VehicleSeed.Brands yields them.
        // Brands inserted later without a value take the column default of 100.
        int sort = 0;
        foreach (var (brand, models) in VehicleSeed.Brands)
        {
            // OUTPUT INSERTED.Id hands back the identity of the new brand, so its models can be
            // linked without a second lookup.
            var brandId = await conn.ExecuteScalarAsync<int>(
                "INSERT INTO dbo.VehicleBrands (Name, SortOrder) OUTPUT INSERTED.Id VALUES (@N, @S);",
                new { N = brand, S = ++sort }).ConfigureAwait(false);
            // UX_VehicleModels_BrandName makes model names unique within one brand. A repeated
            // name for one brand in the seed data would make this insert throw and end the whole
            // run with false.
            foreach (var m in models)
                await conn.ExecuteAsync(
                    "INSERT INTO dbo.VehicleModels (BrandId, Name) VALUES (@B, @N);",
                    new { B = brandId, N = m }).ConfigureAwait(false);
        }
    }

    // ---------- Katalog ----------
    private static async Task EnsureCatalogSchemaAsync(System.Data.IDbConnection conn)
    {
        // Only the create step exists for this table, so an already present CatalogItems table is
        // left exactly as it is.
        await conn.ExecuteAsync(@"
IF OBJECT_ID(N'dbo.CatalogItems', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.CatalogItems (
        Id        INT IDENTITY(1,1) PRIMARY KEY,
        Kind      TINYINT       NOT NULL CONSTRAINT DF_CatalogItems_Kind DEFAULT(0),
        Name      NVARCHAR(200) NOT NULL,
        Code      NVARCHAR(50)  NULL,
        UnitPrice DECIMAL(18,2) NOT NULL CONSTRAINT DF_CatalogItems_UnitPrice DEFAULT(0),
        Cost      DECIMAL(18,2) NOT NULL CONSTRAINT DF_CatalogItems_Cost DEFAULT(0),
        Unit      NVARCHAR(20)  NOT NULL CONSTRAINT DF_CatalogItems_Unit DEFAULT(N'Adet'),
        IsActive  BIT           NOT NULL CONSTRAINT DF_CatalogItems_IsActive DEFAULT(1),
        SortOrder INT           NOT NULL CONSTRAINT DF_CatalogItems_SortOrder DEFAULT(0),
        CreatedAt DATETIME2     NOT NULL CONSTRAINT DF_CatalogItems_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt DATETIME2     NULL
    );
    CREATE INDEX IX_CatalogItems_Name ON dbo.CatalogItems(Name);
    CREATE INDEX IX_CatalogItems_Code ON dbo.CatalogItems(Code);
END;").ConfigureAwait(false);
    }

    // ---------- Servis fişi (araç × servis fişi × satır) ----------
    private static async Task EnsureServiceSchemaAsync(System.Data.IDbConnection conn)
    {
        // Creates tickets together with their item and payment lines. PlateNorm is a persisted
        // computed column that drops spaces, hyphens and dots and upper-cases the rest, so '34
        // ab-12' becomes '34AB12' and plates that differ only in those characters share one
        // indexed value. ServiceNo is unique but not an identity, so it has to be supplied on
        // insert. Deleting a ticket cascades to its items and payments.
        await conn.ExecuteAsync(@"
IF OBJECT_ID(N'dbo.ServiceTickets', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ServiceTickets (
        Id              INT IDENTITY(1,1) PRIMARY KEY,
        PublicId        UNIQUEIDENTIFIER NOT NULL CONSTRAINT DF_ServiceTickets_PublicId DEFAULT NEWID(),
        ServiceNo       INT            NOT NULL,
        CustomerId      INT            NULL,
        Plate           NVARCHAR(32)   NOT NULL CONSTRAINT DF_ServiceTickets_Plate DEFAULT(N''),
        Brand           NVARCHAR(60)   NULL,
        Model           NVARCHAR(60)   NULL,
        ModelYear       INT            NULL,
        Km              INT            NULL,
        Vin             NVARCHAR(40)   NULL,
        EngineNo        NVARCHAR(40)   NULL,
        FuelType        NVARCHAR(20)   NULL,
        Color           NVARCHAR(30)   NULL,
        Complaint       NVARCHAR(MAX)  NULL,
        Diagnosis       NVARCHAR(MAX)  NULL,
        Status          TINYINT        NOT NULL CONSTRAINT DF_ServiceTickets_Status DEFAULT(0),
        AssignedUserId  INT            NULL,
        PromisedAt      DATETIME2      NULL,
        DeliveredAt     DATETIME2      NULL,
        Note            NVARCHAR(MAX)  NULL,
        Subtotal        DECIMAL(18,2)  NOT NULL CONSTRAINT DF_ServiceTickets_Subtotal DEFAULT(0),
        DiscountAmount  DECIMAL(18,2)  NOT NULL CONSTRAINT DF_ServiceTickets_Discount DEFAULT(0),
        VatIncluded     BIT            NOT NULL CONSTRAINT DF_ServiceTickets_VatIncluded DEFAULT(0),
        VatRate         DECIMAL(5,2)   NOT NULL CONSTRAINT DF_ServiceTickets_VatRate DEFAULT(20),
        VatAmount       DECIMAL(18,2)  NOT NULL CONSTRAINT DF_ServiceTickets_VatAmount DEFAULT(0),
        Total           DECIMAL(18,2)  NOT NULL CONSTRAINT DF_ServiceTickets_Total DEFAULT(0),
        IsActive        BIT            NOT NULL CONSTRAINT DF_ServiceTickets_IsActive DEFAULT(1),
        CreatedByUserId INT            NULL,
        CreatedAt       DATETIME2      NOT NULL CONSTRAINT DF_ServiceTickets_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt       DATETIME2      NULL,
        PlateNorm       AS UPPER(REPLACE(REPLACE(REPLACE(ISNULL(Plate,N''),N' ',N''),N'-',N''),N'.',N'')) PERSISTED,
        RowVersion      ROWVERSION,
        CONSTRAINT FK_ServiceTickets_Customer FOREIGN KEY (CustomerId) REFERENCES dbo.Customers(Id),
        CONSTRAINT FK_ServiceTickets_AssignedUser FOREIGN KEY (AssignedUserId) REFERENCES dbo.Users(Id)
    );
    CREATE UNIQUE INDEX UX_ServiceTickets_ServiceNo ON dbo.ServiceTickets(ServiceNo);
    CREATE UNIQUE INDEX UX_ServiceTickets_PublicId  ON dbo.ServiceTickets(PublicId);
    CREATE INDEX IX_ServiceTickets_PlateNorm ON dbo.ServiceTickets(PlateNorm) INCLUDE (Status, IsActive);
    CREATE INDEX IX_ServiceTickets_Status    ON dbo.ServiceTickets(Status, IsActive, Id);
    CREATE INDEX IX_ServiceTickets_Customer  ON dbo.ServiceTickets(CustomerId);
    CREATE INDEX IX_ServiceTickets_CreatedAt ON dbo.ServiceTickets(CreatedAt);
END;

IF OBJECT_ID(N'dbo.ServiceTicketItems', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ServiceTicketItems (
        Id              INT IDENTITY(1,1) PRIMARY KEY,
        ServiceTicketId INT            NOT NULL,
        CatalogItemId   INT            NULL,
        Kind            TINYINT        NOT NULL CONSTRAINT DF_ServiceTicketItems_Kind DEFAULT(0),
        Description     NVARCHAR(200)  NOT NULL CONSTRAINT DF_ServiceTicketItems_Desc DEFAULT(N''),
        Quantity        DECIMAL(18,3)  NOT NULL CONSTRAINT DF_ServiceTicketItems_Qty DEFAULT(1),
        UnitPrice       DECIMAL(18,2)  NOT NULL CONSTRAINT DF_ServiceTicketItems_UnitPrice DEFAULT(0),
        LineTotal       DECIMAL(18,2)  NOT NULL CONSTRAINT DF_ServiceTicketItems_LineTotal DEFAULT(0),
        Cost            DECIMAL(18,2)  NOT NULL CONSTRAINT DF_ServiceTicketItems_Cost DEFAULT(0),
        SortOrder       INT            NOT NULL CONSTRAINT DF_ServiceTicketItems_Sort DEFAULT(0),
        CreatedByUserId INT            NULL,
        CreatedAt       DATETIME2      NOT NULL CONSTRAINT DF_ServiceTicketItems_CreatedAt DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_ServiceTicketItems_Ticket FOREIGN KEY (ServiceTicketId)
            REFERENCES dbo.ServiceTickets(Id) ON DELETE CASCADE
    );
    CREATE INDEX IX_ServiceTicketItems_Ticket ON dbo.ServiceTicketItems(ServiceTicketId, SortOrder);
    CREATE INDEX IX_ServiceTicketItems_Desc   ON dbo.ServiceTicketItems(Description);
END;

IF OBJECT_ID(N'dbo.ServiceTicketPayments', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ServiceTicketPayments (
        Id              INT IDENTITY(1,1) PRIMARY KEY,
        ServiceTicketId INT            NOT NULL,
        Amount          DECIMAL(18,2)  NOT NULL,
        Method          TINYINT        NOT NULL CONSTRAINT DF_ServiceTicketPayments_Method DEFAULT(0),
        Note            NVARCHAR(200)  NULL,
        IsVoid          BIT            NOT NULL CONSTRAINT DF_ServiceTicketPayments_IsVoid DEFAULT(0),
        VoidedByUserId  INT            NULL,
        VoidedAt        DATETIME2      NULL,
        CreatedByUserId INT            NULL,
        CreatedAt       DATETIME2      NOT NULL CONSTRAINT DF_ServiceTicketPayments_CreatedAt DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_ServiceTicketPayments_Ticket FOREIGN KEY (ServiceTicketId)
            REFERENCES dbo.ServiceTickets(Id) ON DELETE CASCADE
    );
    CREATE INDEX IX_ServiceTicketPayments_Ticket ON dbo.ServiceTicketPayments(ServiceTicketId, IsVoid);
END;").ConfigureAwait(false);
        // Each column here is added only if missing, so an older table gains whatever it lacks and
        // a fresh one skips every branch. Diagnosis is already in the create statement, so only
        // older tables take that branch. ReturnedGross is added NOT NULL with a default, which
        // fills existing rows with 0. IssuedInvoices has an unfiltered unique Uuid, so a cancelled
        // document keeps its id taken, and its ticket and supplier ids carry no foreign keys.
        await conn.ExecuteAsync(@"
IF COL_LENGTH(N'dbo.ServiceTickets', N'Diagnosis') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD Diagnosis NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'FollowUpAt') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD FollowUpAt DATETIME2 NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'InvoiceUuid') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD InvoiceUuid NVARCHAR(64) NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'InvoiceNo') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD InvoiceNo NVARCHAR(40) NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'InvoiceType') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD InvoiceType TINYINT NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'InvoicedAt') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD InvoicedAt DATETIME2 NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'InvoiceCancelledAt') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD InvoiceCancelledAt DATETIME2 NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'InvoiceCancelReason') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD InvoiceCancelReason NVARCHAR(200) NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'ReturnInvoiceUuid') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD ReturnInvoiceUuid NVARCHAR(64) NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'ReturnInvoiceNo') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD ReturnInvoiceNo NVARCHAR(40) NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'ReturnInvoicedAt') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD ReturnInvoicedAt DATETIME2 NULL;
IF COL_LENGTH(N'dbo.ServiceTickets', N'ReturnedGross') IS NULL
    ALTER TABLE dbo.ServiceTickets ADD ReturnedGross DECIMAL(18,2) NOT NULL CONSTRAINT DF_ServiceTickets_ReturnedGross DEFAULT(0);
-- Kesilen belgeler defteri (satış / müşteriye iade / tedarikçiye iade; iptal durumu)
IF OBJECT_ID(N'dbo.IssuedInvoices', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.IssuedInvoices (
        Id                INT IDENTITY(1,1) PRIMARY KEY,
        Kind              TINYINT        NOT NULL,            -- 1 satış · 2 müşteriye iade · 3 tedarikçiye iade
        ServiceTicketId   INT            NULL,
        SupplierId        INT            NULL,
        CounterpartyName  NVARCHAR(256)  NOT NULL CONSTRAINT DF_IssuedInvoices_Cp DEFAULT(N''),
        CounterpartyTaxNo NVARCHAR(16)   NULL,
        Uuid              NVARCHAR(64)   NOT NULL,
        InvoiceNo         NVARCHAR(40)   NULL,
        InvoiceType       TINYINT        NOT NULL CONSTRAINT DF_IssuedInvoices_Type DEFAULT(3),   -- 1 e-Fatura · 3 e-Arşiv
        Net               DECIMAL(18,2)  NOT NULL CONSTRAINT DF_IssuedInvoices_Net DEFAULT(0),
        Vat               DECIMAL(18,2)  NOT NULL CONSTRAINT DF_IssuedInvoices_Vat DEFAULT(0),
        Gross             DECIMAL(18,2)  NOT NULL CONSTRAINT DF_IssuedInvoices_Gross DEFAULT(0),
        RefUuid           NVARCHAR(64)   NULL,                -- iade: orijinal belge
        RefInvoiceNo      NVARCHAR(40)   NULL,
        Status            TINYINT        NOT NULL CONSTRAINT DF_IssuedInvoices_Status DEFAULT(1),  -- 1 kesildi · 2 iptal · 3 taslak
        IssuedAt          DATETIME2      NOT NULL CONSTRAINT DF_IssuedInvoices_IssuedAt DEFAULT SYSUTCDATETIME(),
        CancelledAt       DATETIME2      NULL,
        CancelReason      NVARCHAR(200)  NULL,
        Note              NVARCHAR(400)  NULL,
        CreatedByUserId   INT            NULL
    );
    CREATE UNIQUE INDEX UX_IssuedInvoices_Uuid ON dbo.IssuedInvoices(Uuid);
    CREATE INDEX IX_IssuedInvoices_Ticket ON dbo.IssuedInvoices(ServiceTicketId);
    CREATE INDEX IX_IssuedInvoices_IssuedAt ON dbo.IssuedInvoices(IssuedAt DESC);
END;").ConfigureAwait(false);
    }

    /// <summary>
    /// Stores settings as key/value text, with the key as primary key. The key column is bracketed
    /// because KEY is a reserved word in T-SQL, and every value, numbers and flags included, is
    /// written here as a string.
    /// </summary>
    private static async Task EnsureSettingsSchemaAsync(System.Data.IDbConnection conn)
    {
        await conn.ExecuteAsync(@"
IF OBJECT_ID(N'dbo.AppSettings', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.AppSettings (
        [Key]     NVARCHAR(100) NOT NULL PRIMARY KEY,
        [Value]   NVARCHAR(MAX) NULL,
        UpdatedAt DATETIME2     NOT NULL CONSTRAINT DF_AppSettings_UpdatedAt DEFAULT SYSUTCDATETIME()
    );
END;").ConfigureAwait(false);
    }

    /// <summary>
    /// QuoteNo is a unique string that is supplied on insert rather than generated by the database.
    /// Deleting a quote cascades to its items. CustomerId and ServiceTicketId have no foreign keys,
    /// and the name and phone snapshot columns are separate copies stored on the quote row.
    /// </summary>
    private static async Task EnsureQuoteSchemaAsync(System.Data.IDbConnection conn)
    {
        await conn.ExecuteAsync(@"
IF OBJECT_ID(N'dbo.Quotes', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Quotes (
        Id                    INT IDENTITY(1,1) PRIMARY KEY,
        QuoteNo               NVARCHAR(20)  NOT NULL,
        Kind                  TINYINT       NOT NULL CONSTRAINT DF_Quotes_Kind DEFAULT(1),
        CustomerId            INT           NULL,
        CustomerNameSnapshot  NVARCHAR(200) NULL,
        CustomerPhoneSnapshot NVARCHAR(40)  NULL,
        Plate                 NVARCHAR(32)  NULL,
        Brand                 NVARCHAR(60)  NULL,
        Model                 NVARCHAR(60)  NULL,
        Title                 NVARCHAR(200) NULL,
        Note                  NVARCHAR(MAX) NULL,
        ValidUntil            DATETIME2     NULL,
        Status                TINYINT       NOT NULL CONSTRAINT DF_Quotes_Status DEFAULT(0),
        Subtotal              DECIMAL(18,2) NOT NULL CONSTRAINT DF_Quotes_Subtotal DEFAULT(0),
        DiscountAmount        DECIMAL(18,2) NOT NULL CONSTRAINT DF_Quotes_Discount DEFAULT(0),
        VatIncluded           BIT           NOT NULL CONSTRAINT DF_Quotes_VatIncluded DEFAULT(0),
        VatRate               DECIMAL(5,2)  NOT NULL CONSTRAINT DF_Quotes_VatRate DEFAULT(20),
        VatAmount             DECIMAL(18,2) NOT NULL CONSTRAINT DF_Quotes_VatAmount DEFAULT(0),
        Total                 DECIMAL(18,2) NOT NULL CONSTRAINT DF_Quotes_Total DEFAULT(0),
        ServiceTicketId       INT           NULL,
        SentAt                DATETIME2     NULL,
        DecidedAt             DATETIME2     NULL,
        IsActive              BIT           NOT NULL CONSTRAINT DF_Quotes_IsActive DEFAULT(1),
        CreatedByUserId       INT           NULL,
        CreatedAt             DATETIME2     NOT NULL CONSTRAINT DF_Quotes_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt             DATETIME2     NULL
    );
    CREATE UNIQUE INDEX UX_Quotes_No ON dbo.Quotes(QuoteNo);
    CREATE INDEX IX_Quotes_Customer ON dbo.Quotes(CustomerId);
    CREATE INDEX IX_Quotes_Status ON dbo.Quotes(Kind, Status);
END;
IF OBJECT_ID(N'dbo.QuoteItems', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.QuoteItems (
        Id            INT IDENTITY(1,1) PRIMARY KEY,
        QuoteId       INT           NOT NULL CONSTRAINT FK_QuoteItems_Quote FOREIGN KEY REFERENCES dbo.Quotes(Id) ON DELETE CASCADE,
        CatalogItemId INT           NULL,
        Kind          TINYINT       NOT NULL CONSTRAINT DF_QuoteItems_Kind DEFAULT(0),
        Description   NVARCHAR(300) NOT NULL,
        Quantity      DECIMAL(18,3) NOT NULL CONSTRAINT DF_QuoteItems_Qty DEFAULT(1),
        UnitPrice     DECIMAL(18,2) NOT NULL CONSTRAINT DF_QuoteItems_Price DEFAULT(0),
        LineTotal     DECIMAL(18,2) NOT NULL CONSTRAINT DF_QuoteItems_LineTotal DEFAULT(0),
        Cost          DECIMAL(18,2) NOT NULL CONSTRAINT DF_QuoteItems_Cost DEFAULT(0),
        SortOrder     INT           NOT NULL CONSTRAINT DF_QuoteItems_Sort DEFAULT(0)
    );
    CREATE INDEX IX_QuoteItems_Quote ON dbo.QuoteItems(QuoteId);
END;").ConfigureAwait(false);
    }

    /// <summary>
    /// A follow-up must point at an existing customer through its foreign key, while its ticket and
    /// quote ids are not checked. Its due index is ordered by Status, then DueAt. SmsMessages has
    /// no foreign keys at all, so its rows are neither removed nor blocked when the ids they
    /// mention change.
    /// </summary>
    private static async Task EnsureFollowUpSchemaAsync(System.Data.IDbConnection conn)
    {
        await conn.ExecuteAsync(@"
IF OBJECT_ID(N'dbo.CustomerFollowUps', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.CustomerFollowUps (
        Id              INT IDENTITY(1,1) PRIMARY KEY,
        CustomerId      INT           NOT NULL CONSTRAINT FK_FollowUps_Customer FOREIGN KEY REFERENCES dbo.Customers(Id),
        ServiceTicketId INT           NULL,
        QuoteId         INT           NULL,
        Kind            TINYINT       NOT NULL CONSTRAINT DF_FollowUps_Kind DEFAULT(0),
        Title           NVARCHAR(200) NOT NULL,
        Note            NVARCHAR(MAX) NULL,
        DueAt           DATETIME2     NOT NULL,
        Status          TINYINT       NOT NULL CONSTRAINT DF_FollowUps_Status DEFAULT(0),
        SendSms         BIT           NOT NULL CONSTRAINT DF_FollowUps_SendSms DEFAULT(1),
        SmsText         NVARCHAR(1000) NULL,
        SmsSentAt       DATETIME2     NULL,
        SmsResult       NVARCHAR(400) NULL,
        DoneAt          DATETIME2     NULL,
        CreatedByUserId INT           NULL,
        CreatedAt       DATETIME2     NOT NULL CONSTRAINT DF_FollowUps_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt       DATETIME2     NULL
    );
    CREATE INDEX IX_FollowUps_Due ON dbo.CustomerFollowUps(Status, DueAt);
    CREATE INDEX IX_FollowUps_Customer ON dbo.CustomerFollowUps(CustomerId);
    CREATE INDEX IX_FollowUps_Ticket ON dbo.CustomerFollowUps(ServiceTicketId);
END;
IF OBJECT_ID(N'dbo.SmsMessages', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.SmsMessages (
        Id              INT IDENTITY(1,1) PRIMARY KEY,
        CustomerId      INT            NULL,
        FollowUpId      INT            NULL,
        ServiceTicketId INT            NULL,
        QuoteId         INT            NULL,
        Phone           NVARCHAR(20)   NOT NULL,
        [Text]          NVARCHAR(1000) NOT NULL,
        Provider        NVARCHAR(30)   NOT NULL,
        Status          TINYINT        NOT NULL,
        ProviderRef     NVARCHAR(100)  NULL,
        Error           NVARCHAR(400)  NULL,
        CreatedByUserId INT            NULL,
        CreatedAt       DATETIME2      NOT NULL CONSTRAINT DF_Sms_CreatedAt DEFAULT SYSUTCDATETIME()
    );
    CREATE INDEX IX_Sms_Customer ON dbo.SmsMessages(CustomerId);
    CREATE INDEX IX_Sms_Created ON dbo.SmsMessages(CreatedAt DESC);
END;").ConfigureAwait(false);
    }

    // Uygulama sürümünü ve yükseltme zamanını ayarlara yazar
    private static async Task StampVersionAsync(System.Data.IDbConnection conn)
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        // Each MERGE works as an upsert on one key: an existing row gets the new value and a fresh
        // UpdatedAt, and a missing row is inserted with UpdatedAt taken from its default. The time
        // is written in UTC in the round-trip "O" format.
        await conn.ExecuteAsync(@"
MERGE dbo.AppSettings AS t USING (SELECT N'Schema.AppVersion' AS K) AS s ON t.[Key] = s.K
WHEN MATCHED THEN UPDATE SET [Value] = @V, UpdatedAt = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT ([Key], [Value]) VALUES (N'Schema.AppVersion', @V);
MERGE dbo.AppSettings AS t USING (SELECT N'Schema.UpgradedAt' AS K) AS s ON t.[Key] = s.K
WHEN MATCHED THEN UPDATE SET [Value] = @D, UpdatedAt = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT ([Key], [Value]) VALUES (N'Schema.UpgradedAt', @D);",
            new { V = version, D = DateTime.UtcNow.ToString("O") }).ConfigureAwait(false);
    }

    /// <summary>
    /// Seeds permissions, three roles, default role grants, a first user when none exists, service
    /// VAT defaults and SMS defaults, in that order. Every step checks before writing, so it can
    /// run on each start; permissions differ in that their names are refreshed every time. It is
    /// the only instance helper because it writes to the logger.
    /// </summary>
    private async Task SeedAsync(System.Data.IDbConnection conn)
    {
        // Every code from PermissionCodes.All is upserted by code, so a changed name is updated in
        // place. Codes no longer listed are left in the table.
        foreach (var (code, name) in PermissionCodes.All)
        {
            await conn.ExecuteAsync(@"
MERGE dbo.Permissions AS t USING (SELECT @Code AS Code) AS s ON t.Code = s.Code
WHEN MATCHED THEN UPDATE SET Name = @Name
WHEN NOT MATCHED THEN INSERT (Code, Name) VALUES (@Code, @Name);", new { Code = code, Name = name }).ConfigureAwait(false);
        }

        // Roles are matched by name only, so an existing role keeps whatever flags it already has.
        // The grant batch that follows gives default permissions to a role only while it holds
        // none, so a role stripped of every permission receives the defaults again at the next
        // start. Listed codes that are absent from Permissions simply contribute no row.
        await conn.ExecuteAsync(@"
IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Name = N'Yönetici')
    INSERT INTO dbo.Roles (Name, IsAdmin, IsSystem) VALUES (N'Yönetici', 1, 1);
IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Name = N'Danışman')
    INSERT INTO dbo.Roles (Name, IsAdmin, IsSystem) VALUES (N'Danışman', 0, 0);
IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Name = N'Usta')
    INSERT INTO dbo.Roles (Name, IsAdmin, IsSystem) VALUES (N'Usta', 0, 0);").ConfigureAwait(false);

        // 'Danışman' / 'Usta' rollerinin varsayılan izinleri (rolün hiç izni yoksa)
        await conn.ExecuteAsync(@"
DECLARE @R INT = (SELECT Id FROM dbo.Roles WHERE Name = N'Danışman');
IF @R IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.RolePermissions WHERE RoleId = @R)
    INSERT INTO dbo.RolePermissions (RoleId, PermissionId)
    SELECT @R, p.Id FROM dbo.Permissions p
    WHERE p.Code IN (N'TakePayment', N'ManageCustomers', N'ManageCatalog', N'ViewReports');
DECLARE @U INT = (SELECT Id FROM dbo.Roles WHERE Name = N'Usta');
IF @U IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.RolePermissions WHERE RoleId = @U)
    INSERT INTO dbo.RolePermissions (RoleId, PermissionId)
    SELECT @U, p.Id FROM dbo.Permissions p WHERE p.Code IN (N'ManageCustomers');").ConfigureAwait(false);

        // İlk kurulum: kullanıcı yoksa '1234' PIN'li Yönetici
        if (await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM dbo.Users;").ConfigureAwait(false) == 0)
        {
            // This branch runs only when Users has no rows at all, inactive users included.
            // PinHasher.Hash returns a hash and its salt, which go into the two separate columns.
            var (hash, salt) = PinHasher.Hash("1234");
            // INSERT…SELECT takes the role id by name. That role was ensured just above, so
            // exactly one user row is produced.
            await conn.ExecuteAsync(@"
INSERT INTO dbo.Users (Name, PinHash, PinSalt, RoleId, IsActive)
SELECT N'Yönetici', @Hash, @Salt, Id, 1 FROM dbo.Roles WHERE Name = N'Yönetici';",
                new { Hash = hash, Salt = salt }).ConfigureAwait(false);
            _logger.LogWarning("İlk kurulum: 'Yönetici' kullanıcısı PIN 1234 ile oluşturuldu — ilk girişte PIN'i değiştirin.");
        }

        // Servis varsayılanları (KDV %20, KDV dahil) ve KDV dahil fiyatlandırmaya tek seferlik geçiş
        await conn.ExecuteAsync(@"
IF NOT EXISTS (SELECT 1 FROM dbo.AppSettings WHERE [Key] = N'Service.DefaultVatRate')
    INSERT INTO dbo.AppSettings ([Key], [Value]) VALUES (N'Service.DefaultVatRate', N'20');
IF NOT EXISTS (SELECT 1 FROM dbo.AppSettings WHERE [Key] = N'Service.VatIncludedByDefault')
    INSERT INTO dbo.AppSettings ([Key], [Value]) VALUES (N'Service.VatIncludedByDefault', N'True');
-- 28.10.2026 KDV DAHİL fiyatlandırmaya geçiş: bir kez KDV varsayılanını AÇIK yap (sonra kullanıcı değiştirebilir)
IF NOT EXISTS (SELECT 1 FROM dbo.AppSettings WHERE [Key] = N'Pricing.VatInclusiveMigrated')
BEGIN
    UPDATE dbo.AppSettings SET [Value] = N'True' WHERE [Key] = N'Service.VatIncludedByDefault';
    INSERT INTO dbo.AppSettings ([Key], [Value]) VALUES (N'Pricing.VatInclusiveMigrated', N'2026-10-28');
END").ConfigureAwait(false);

        // SMS varsayılanları – bir kez kur (kullanıcının değiştirdiği ileride EZİLMEZ)
        var smsDefaults = new (string Key, string Value)[]
        {
            ("Sms.Enabled",              "False"),
            ("Sms.Provider",             "test"),
            ("Sms.ReminderTemplate",     "Sayın {musteri}, {plaka} plakalı aracınızın periyodik bakım zamanı yaklaştı. Randevu için bizi arayabilirsiniz. {isletme}"),
            ("Sms.CompletedTemplate",    "Sayın {musteri}, {plaka} plakalı aracınızın servis işlemi tamamlandı, teslim alabilirsiniz. {isletme}"),
            ("Sms.QuoteTemplate",        "Sayın {musteri}, {arac} için {teklifno} nolu teklifimiz hazır. Toplam: {tutar} TL. Bilgi için bizi arayabilirsiniz. {isletme}"),
            ("Sms.FollowUpMonths",       "6"),
            ("Sms.DeliveredFollowUpMode","auto"),
            ("Sms.AskOnCompleted",       "True"),
            ("Sms.SendHourFrom",         "9"),
            ("Sms.SendHourTo",           "20"),
        };
        // Each SMS key is inserted only when absent and is never overwritten afterwards. The VAT
        // batch above works differently: while its marker key is missing it sets
        // VatIncludedByDefault to 'True', even over a stored 'False', and then inserts the marker
        // so later runs skip it. The brace tokens in the templates are stored verbatim.
        foreach (var setting in smsDefaults)
        {
            await conn.ExecuteAsync(
                "IF NOT EXISTS (SELECT 1 FROM dbo.AppSettings WHERE [Key] = @K) INSERT INTO dbo.AppSettings ([Key], [Value]) VALUES (@K, @V);",
                new { K = setting.Key, V = setting.Value }).ConfigureAwait(false);
        }
    }
}
